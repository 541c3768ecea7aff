/*
 * Shows a static tutorial image and, when started, swaps it for a video that is parked off-screen
 * briefly and then grows into place. Awake records the video element's original position and
 * scale, and ResetAnimElements and the scale-up coroutine restore that scale.
 * ClickedStartAnimation fades the static image, blanks the render texture and starts the
 * coroutine. ClickedStopAnimation, or the end-of-video handler outside autoplay, stops playback
 * and shows the static image again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;

public class TutorialAnimationController : MonoBehaviour
{
	public GameObject animElement;
	public GameObject staticElement;

	internal bool isAutoplay = false;
	Vector3 animLocalScale;
	Vector3 animLocalPos;
	bool isInited;
    
	public void Awake()
	{
		// The guard keeps the first captured transform, so a later call after the element was
		// moved or scaled cannot replace the values that get restored.
		if (!isInited)
		{
			isInited = true;
			animLocalScale = animElement.transform.localScale;
			animLocalPos = animElement.transform.localPosition;
		}
	}

    public void ResetAnimElements()
    {
		animElement.SetActive(false);
		animElement.transform.localPosition = animLocalPos;
		animElement.transform.localScale = animLocalScale;
		// Stopping coroutines keeps a running scale-up from changing the restored scale on later
		// frames.
		StopAllCoroutines();
    }

	public void ShowStatic()
    {
		staticElement.SetActive(true);
		staticElement.GetComponent<TweenAlpha>().PlayForward();
		staticElement.GetComponent<TweenAlpha>().ResetToBeginning();
	}
	public void HideStatic()
    {
		staticElement.SetActive(false);
    }

	public void ClickedStartAnimation(bool _isAutoplay = true)
    {
		Debug.Log("Clicked start animation");
		isAutoplay = _isAutoplay;
		if (staticElement.activeInHierarchy)
		{
			staticElement.GetComponent<TweenAlpha>().duration = 0.3f;
			staticElement.GetComponent<TweenAlpha>().PlayReverse();
			staticElement.GetComponent<TweenAlpha>().ResetToBeginning();
		}
		animElement.SetActive(true);
		ModifyRenderTexture();

		StartCoroutine(ModifyVideoAlfa(staticElement.activeInHierarchy));
	}

    /// <summary>
    /// Overwrites the video's render texture with a white image built on the CPU, so the texture's
    /// earlier contents are replaced before playback starts.
    /// </summary>
    private void ModifyRenderTexture()
    {
		int x = 1;
		RenderTexture rTex = animElement.GetComponent<VideoPlayer>().targetTexture;

		Texture2D tex = new Texture2D(rTex.width, rTex.height);
		RenderTexture.active = rTex;
		tex.ReadPixels(new Rect(0, 0, rTex.width, rTex.height), 0, 0);
		for (int i = 0; i < rTex.width; i++)
			for (int j = 0; j < rTex.height; j++)
				tex.SetPixel(x + i, j, Color.white);
		tex.Apply();

		Graphics.Blit(tex, rTex);
		Destroy(tex);
		RenderTexture.active = null;
	}

    private IEnumerator ModifyVideoAlfa(bool isShownStatic)
	{
		var vPlayer = animElement.GetComponent<VideoPlayer>();
		vPlayer.Play();
		// Removing before adding keeps one subscription when playback is started again without a
		// stop in between.
		vPlayer.loopPointReached -= OnAnimationEnd;
		vPlayer.loopPointReached += OnAnimationEnd;
		Vector3 oldpos = animElement.transform.localPosition;
		oldpos.z = -16;
		// The player runs with the element far off-screen for six waits of 0.1 s real time, about
		// 0.6 s, before it is moved back.
		int maxCounter = 6;
		if (isShownStatic) maxCounter = 6;
		animElement.transform.localPosition = new Vector3(0, 5000, -16);
		int counter = 0;
		while (counter < maxCounter)
        {
			counter++;
			yield return new WaitForSecondsRealtime(0.1f);
		}
		animElement.transform.localPosition = oldpos;
		animElement.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
		// Each frame covers 20% of the remaining distance; from 0.01 toward a scale of 1, one step
		// gives about 0.21. The loop ends within 0.02, and the next line snaps to the exact value.
		while (Vector3.Distance(animElement.transform.localScale, animLocalScale) > 0.02f)
        {
			Vector3 newScale = Vector3.Lerp(animElement.transform.localScale, animLocalScale, 0.2f);
			animElement.transform.localScale = newScale;
			yield return new WaitForEndOfFrame();
		}
		animElement.transform.localScale = animLocalScale;

		yield return null;
	}

	private void OnAnimationEnd(VideoPlayer vp)
    {
        // In autoplay mode the player is left running as it is.
        if (!isAutoplay)
        {
			ClickedStopAnimation();
        }
    }

    public void ClickedStopAnimation()
    {
		Debug.Log("ClickedStopAnimation()");
		animElement.GetComponent<VideoPlayer>().Stop();
		animElement.GetComponent<VideoPlayer>().loopPointReached -= OnAnimationEnd;
		animElement.SetActive(false);
		ShowStatic();
    }

    public void OnEnable()
    {
        if (!CoreDesktop.Self.isBluetooth)
        {
			ShowStatic();
        }
	}

	internal void PrepareElement()
    {
		animElement.GetComponent<VideoPlayer>().Prepare();
    }
}
