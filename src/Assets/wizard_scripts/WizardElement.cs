/*
 * Holds one wizard slide's inspector flags and tracks whether it has been shown since Init. Show
 * plays the slide's fade-in and reports whether it had been shown before, and NeedPause uses such
 * a value to pause only on a first visit.
 */
using UnityEngine;

public class WizardElement : MonoBehaviour, IWizardElement
{
    [SerializeField] bool isPausable;
    [SerializeField] bool isSkipToThis;
    [SerializeField] bool isSkipDisabled;
    [SerializeField] bool isFinal;
    [SerializeField] bool isCodeParser;
    [SerializeField] bool isText;
    [SerializeField] bool isAcceptParams;
    [SerializeField] bool isMovie;
    [SerializeField] bool isEnterNext;
    [SerializeField] bool isSwabUtm;
    [SerializeField][Space] string customHeader;

    /// <summary>
    /// Cleared by Init and set by Show.
    /// </summary>
    bool isShown;

    public bool IsSkipToThis => isSkipToThis;
    public bool IsSkipDisabled => isSkipDisabled;
    public string GetCustomHeader => customHeader;
    public bool IsFinal => isFinal;
    public bool IsCodeParser => isCodeParser;
    public bool IsInputText => isText;
    public bool IsAcceptParams => isAcceptParams;
    public bool IsMovie => isMovie;
    public bool IsEnterNext => isEnterNext;
    public bool IsSwabUtm => isSwabUtm;

    public void Init()
    {
        isShown = false;
    }

    /// <summary>
    /// Returns the flag as it was before this call: false on the first Show after Init and true
    /// afterwards.
    /// </summary>
    public bool Show()
    {
        bool good = isShown;
        isShown = true;
        var tA = GetComponent<TweenAlpha>();
        tA.PlayForward();
        tA.ResetToBeginning();
        return good;
    }

    public void Leave()
    {
        Debug.Log("Leaving slide");
    }

    /// <summary>
    /// True only for a pausable slide that has not been shown before; for example, isPausable with
    /// isShownBefore false gives true.
    /// </summary>
    public bool NeedPause(bool isShownBefore)
    {
        if (isPausable&&!isShownBefore) return true;
        return false;
    }
}
