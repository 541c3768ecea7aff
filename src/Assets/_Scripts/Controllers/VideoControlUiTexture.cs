/*
 * Drives the VideoPlayer on this object and shows its frames on a UITexture, keeping the play and
 * pause buttons in step with playback. PauseVideo and PlayVideo act on the current player.
 * PlayVideoUrl sets a looping URL and prepares it. Only when preparation completes does it build a
 * render texture and material sized to the video and start playback.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;

public class VideoControlUiTexture : MonoBehaviour
{
    public Material basicMat;

    public GameObject playButton, pauseButton;

    private VideoPlayer.EventHandler onPrepared;

    public void PauseVideo() // кнопка остановить воспроизведение.
    {
        GetComponent<VideoPlayer>().Pause();
        Debug.Log("Pause()");
        pauseButton.SetActive(false);
        playButton.SetActive(true);
    }

    public void PlayVideo()
    {
        Debug.Log("Play()");
        GetComponent<VideoPlayer>().Play();
        pauseButton.SetActive(true);
        playButton.SetActive(false);
    }

    public void PlayVideoUrl(string _url, GameObject plane)
    {
        pauseButton.SetActive(true);
        playButton.SetActive(false);

        VideoPlayer vp = this.GetComponent<VideoPlayer>();
        vp.url = _url;
        vp.isLooping = true;
        // Detaching the previous handler first stops repeated calls from stacking callbacks, so
        // each preparation builds one render texture and material.
        vp.prepareCompleted -= onPrepared;
        vp.prepareCompleted += onPrepared = (source) => {
            // The source texture size is known only after preparation, so the render texture is
            // created here, with a 16-bit depth buffer.
            RenderTexture rt = new RenderTexture(source.texture.width, source.texture.height, 16);

            vp.targetTexture = rt;

            var uiTexture = GetComponent<UITexture>();

            // A per-call copy of basicMat, so setting the video texture leaves the shared material
            // unchanged.
            Material localMat = new Material(basicMat);
            localMat.SetTexture("_MainTex", rt);
            localMat.SetTexture("_EmissionMap", rt);

            uiTexture.material = localMat;
            uiTexture.width = source.texture.width;
            uiTexture.height = source.texture.height;

            vp.Play();
        };
        vp.Prepare();
    }
}
