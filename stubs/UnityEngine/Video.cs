// Stand-in for UnityEngine.Video: VideoPlayer plays by the clock (no decoding), VideoClip.
namespace UnityEngine.Video
{
    public sealed class VideoClip : Object
    {
        /// <summary>
        /// These are settable with fixed defaults here. In Unity they are read-only values taken
        /// from the clip asset.
        /// </summary>
        public double length { get; set; } = 10;
        public uint width { get; set; } = 1280;
        public uint height { get; set; } = 720;
    }

    // Prepare completes at the next frame; while playing, time advances by Time.deltaTime up to the clip length.
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;

        Texture own;
        bool preparing;

        public VideoClip clip { get; set; }
        public string url { get; set; }
        public bool isLooping { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public double time { get; set; }
        /// <summary>
        /// A url source reports a fixed 10 seconds here, whereas Unity takes the length from the
        /// media.
        /// </summary>
        public double length { get { return clip != null ? clip.length : string.IsNullOrEmpty(url) ? 0 : 10; } }
        public Texture texture { get { return isPrepared ? (Texture)targetTexture ?? own : null; } }

        public void Prepare()
        {
            if (!isPrepared) preparing = true;
        }

        public void Play()
        {
            Prepare();
            isPlaying = true;
        }

        public void Pause() { isPlaying = false; }

        public void Stop()
        {
            isPlaying = preparing = isPrepared = false;
            time = 0;
        }

        void Update()
        {
            if (preparing)
            {
                preparing = false;
                isPrepared = true;
                own = new RenderTexture((int)(clip?.width ?? 1280), (int)(clip?.height ?? 720), 0);
                prepareCompleted?.Invoke(this);
            }
            if (!isPlaying || !isPrepared) return;
            time += Time.deltaTime;
            if (length <= 0 || time < length) return;
            if (isLooping) time %= length;
            else
            {
                time = 0;
                isPlaying = false;
            }
            loopPointReached?.Invoke(this);
        }
    }
}
