// Stand-in for NGUI: UITweener and TweenAlpha, TweenScale, TweenPosition, TweenWidth (values move over real time).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays each tween once, from its from value to its to value along a straight line, over duration
/// seconds of Time.deltaTime while the component is enabled. NGUI's UITweener also has an animation
/// curve, a start delay and Loop and PingPong styles, and none of these exist here.
/// </summary>
public abstract class UITweener : MonoBehaviour
{
    public float duration = 1f;
    public List<EventDelegate> onFinished = new List<EventDelegate>();
    private float mFactor;
    private float mDirection = 1f;

    // An enabled tween plays: the factor runs to 1 (forward) or 0 (reverse), then the tween disables itself.
    private void Update()
    {
        mFactor += duration > 0f ? mDirection * Time.deltaTime / duration : mDirection;
        bool done = mDirection > 0f ? mFactor >= 1f : mFactor <= 0f;
        mFactor = Mathf.Clamp01(mFactor);
        Sample(mFactor);
        if (done)
        {
            enabled = false;
            EventDelegate.Execute(onFinished);
        }
    }

    public void Play(bool forward)
    {
        mDirection = forward ? 1f : -1f;
        enabled = true;
        Sample(mFactor);
    }

    public void PlayForward()
    {
        Play(true);
    }

    public void PlayReverse()
    {
        Play(false);
    }

    public void ResetToBeginning()
    {
        mFactor = mDirection > 0f ? 0f : 1f;
        Sample(mFactor);
    }

    public void Finish()
    {
        if (!enabled) return;
        mFactor = mDirection > 0f ? 1f : 0f;
        Sample(mFactor);
        enabled = false;
    }

    protected abstract void Sample(float factor);
}

public class TweenAlpha : UITweener
{
    public float from = 1f;
    public float to = 1f;

    protected override void Sample(float factor)
    {
        UIWidget w = GetComponentInChildren<UIWidget>();
        if (w != null) w.alpha = Mathf.Lerp(from, to, factor);
    }
}

public class TweenScale : UITweener
{
    public Vector3 from = Vector3.one;
    public Vector3 to = Vector3.one;

    protected override void Sample(float factor)
    {
        transform.localScale = Vector3.Lerp(from, to, factor);
    }
}

public class TweenPosition : UITweener
{
    public Vector3 from;
    public Vector3 to;

    protected override void Sample(float factor)
    {
        transform.localPosition = Vector3.Lerp(from, to, factor);
    }
}

public class TweenWidth : UITweener
{
    public int from = 100;
    public int to = 100;

    protected override void Sample(float factor)
    {
        UIWidget w = GetComponent<UIWidget>();
        if (w != null) w.width = Mathf.RoundToInt(Mathf.Lerp(from, to, factor));
    }
}
