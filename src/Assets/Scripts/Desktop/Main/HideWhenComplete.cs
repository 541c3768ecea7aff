using UnityEngine;

// Deactivates a screen when the tween on this object has finished hiding it; skip marks a tween that opens it.
public class HideWhenComplete : MonoBehaviour
{
    public bool skip;
    public GameObject screen;

    private bool wasPlaying;

    void Update()
    {
        UITweener tween = GetComponent<UITweener>();
        bool playing = tween != null && tween.enabled;
        if (wasPlaying && !playing)
        {
            if (skip)
                skip = false;
            else
                (screen != null ? screen : gameObject).SetActive(false);
        }
        wasPlaying = playing;
    }
}
