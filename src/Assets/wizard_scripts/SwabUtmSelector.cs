/*
 * Runs a three-way toggle for the swab, utm and mokrota icons and their buttons, animating them
 * with NGUI tweens. Init clears the selection, and each ClickedElement call moves to a new state
 * through SetState. SetState centres the chosen icon, scales it up, widens its button and fades
 * the other icons. With no selection, all icons return to full alpha, the buttons narrow and the
 * white field shows. TweenA and TweenPos start each move from the object's current alpha or
 * position, so a change made mid-animation continues smoothly.
 */
using UnityEngine;

public class SwabUtmSelector : MonoBehaviour
{
    /// <summary>
    /// none is the state with nothing selected; SetState treats it apart from the three real
    /// choices.
    /// </summary>
    public enum WizardSelectableElements { swab, utm, mokrota, none };

    [SerializeField] GameObject swabIcon;
    [SerializeField] GameObject utmIcon;
    [SerializeField] GameObject mokrotaIcon;
    [SerializeField] GameObject whiteField;
    [SerializeField] GameObject swabBtn;
    [SerializeField] GameObject utmBtn;
    [SerializeField] GameObject mokrotaBtn;

    /// <summary>
    /// The three slots the icons move between; with none selected swab goes left, utm centre and
    /// mokrota right.
    /// </summary>
    [SerializeField] Vector3 leftPosition = new Vector3(-180, 300, 0);
    [SerializeField] Vector3 rightPosition = new Vector3(180, 300, 0);
    [SerializeField] Vector3 centerPosition = new Vector3(0, 300, 0);

    /// <summary>
    /// Alpha that the two non-selected icons fade to while one is chosen.
    /// </summary>
    float unselectedElementAlpha = 0.15f;

    private WizardSelectableElements wizElement;
    public WizardSelectableElements GetCurrentElement { get => wizElement; }

    public void Init()
    {
        // Starts with nothing selected, which also lays out all icons and shows the white field.
        SetState(WizardSelectableElements.none);
    }

    /// <summary>
    /// Clicking the already selected element clears the selection, so two clicks on swab go swab
    /// then none; a click on another element switches straight to it.
    /// </summary>
    public void ClickedElement(WizardSelectableElements clickedState)
    {
        if (wizElement == clickedState)
        {
            SetState(WizardSelectableElements.none);
        } else
        {
            SetState(clickedState);
        }
    }

    /// <summary>
    /// Each icon needs TweenPosition, TweenAlpha, TweenScale and UI2DSprite components, and each
    /// button a TweenWidth, or the GetComponent calls here return null and throw.
    /// </summary>
    void SetState(WizardSelectableElements newState)
    {
        wizElement = newState;
        if (wizElement == WizardSelectableElements.none)
        {
            TweenPos(swabIcon, leftPosition);
            TweenPos(utmIcon, centerPosition);
            TweenPos(mokrotaIcon, rightPosition);
            TweenA(swabIcon, 1f);
            TweenA(utmIcon, 1f);
            TweenA(mokrotaIcon, 1f);
            swabIcon.GetComponent<TweenScale>().PlayReverse();
            utmIcon.GetComponent<TweenScale>().PlayReverse();
            mokrotaIcon.GetComponent<TweenScale>().PlayReverse();
            // Forces every sprite back to 300 by 340 as soon as the selection is cleared, without
            // tweening.
            swabIcon.GetComponent<UI2DSprite>().width = 300;
            swabIcon.GetComponent<UI2DSprite>().height = 340;
            utmIcon.GetComponent<UI2DSprite>().width = 300;
            utmIcon.GetComponent<UI2DSprite>().height = 340;
            mokrotaIcon.GetComponent<UI2DSprite>().width = 300;
            mokrotaIcon.GetComponent<UI2DSprite>().height = 340;

            swabBtn.GetComponent<TweenWidth>().PlayReverse();
            utmBtn.GetComponent<TweenWidth>().PlayReverse();
            mokrotaBtn.GetComponent<TweenWidth>().PlayReverse();

            whiteField.SetActive(true);
        } else
        {
            // The white field is only visible while nothing is selected.
            whiteField.SetActive(false);

            switch (wizElement)
            {
                case WizardSelectableElements.swab:
                    utmBtn.GetComponent<TweenWidth>().PlayReverse();
                    mokrotaBtn.GetComponent<TweenWidth>().PlayReverse();

                    // ResetToBeginning after PlayForward restarts the tween from its start, so the
                    // button widens again even if the tween has already run.
                    swabBtn.GetComponent<TweenWidth>().PlayForward();
                    swabBtn.GetComponent<TweenWidth>().ResetToBeginning();
                    
                    swabIcon.GetComponent<TweenScale>().PlayForward();
                    utmIcon.GetComponent<TweenScale>().PlayReverse();
                    mokrotaIcon.GetComponent<TweenScale>().PlayReverse();

                    // Swab takes the centre and utm moves to the left slot it had freed; mokrota
                    // stays right.
                    TweenPos(swabIcon, centerPosition);
                    TweenPos(utmIcon, leftPosition);
                    TweenPos(mokrotaIcon, rightPosition);

                    TweenA(swabIcon, 1f);
                    TweenA(utmIcon, unselectedElementAlpha);
                    TweenA(mokrotaIcon, unselectedElementAlpha);
                    break;
                case WizardSelectableElements.utm:
                    swabIcon.GetComponent<TweenScale>().PlayReverse();
                    utmIcon.GetComponent<TweenScale>().PlayForward();
                    mokrotaIcon.GetComponent<TweenScale>().PlayReverse();

                    swabBtn.GetComponent<TweenWidth>().PlayReverse();
                    mokrotaBtn.GetComponent<TweenWidth>().PlayReverse();

                    utmBtn.GetComponent<TweenWidth>().PlayForward();
                    utmBtn.GetComponent<TweenWidth>().ResetToBeginning();

                    // Same layout as with nothing selected: only scale, alpha and button width
                    // change for utm.
                    TweenPos(swabIcon, leftPosition);
                    TweenPos(utmIcon, centerPosition);
                    TweenPos(mokrotaIcon, rightPosition);

                    TweenA(swabIcon, unselectedElementAlpha);
                    TweenA(utmIcon, 1f);
                    TweenA(mokrotaIcon, unselectedElementAlpha);
                    break;
                case WizardSelectableElements.mokrota:
                    swabIcon.GetComponent<TweenScale>().PlayReverse();
                    utmIcon.GetComponent<TweenScale>().PlayReverse();
                    mokrotaIcon.GetComponent<TweenScale>().PlayForward();

                    utmBtn.GetComponent<TweenWidth>().PlayReverse();
                    swabBtn.GetComponent<TweenWidth>().PlayReverse();

                    mokrotaBtn.GetComponent<TweenWidth>().PlayForward();
                    mokrotaBtn.GetComponent<TweenWidth>().ResetToBeginning();

                    TweenA(swabIcon, unselectedElementAlpha);
                    TweenA(utmIcon, unselectedElementAlpha);
                    TweenA(mokrotaIcon, 1f);

                    TweenPos(swabIcon, leftPosition);
                    // Mokrota takes the centre, so utm moves to the right slot and swab stays
                    // left.
                    TweenPos(utmIcon, rightPosition);
                    TweenPos(mokrotaIcon, centerPosition);
                    break;
            }
        }
    }

    /// <summary>
    /// Fades from the sprite's current alpha, not a fixed start value, over 0.15 seconds.
    /// </summary>
    private void TweenA(GameObject icon, float v)
    {
        TweenAlpha ta = icon.GetComponent<TweenAlpha>();
        ta.from = icon.GetComponent<UI2DSprite>().alpha;
        ta.to = v;
        ta.duration = 0.15f;
        ta.PlayForward();
        ta.ResetToBeginning();
    }

    /// <summary>
    /// Moves from the icon's current local position to pos over 0.15 seconds; the from value is
    /// read fresh on every call.
    /// </summary>
    private void TweenPos(GameObject icon, Vector3 pos)
    {
        TweenPosition tp = icon.GetComponent<TweenPosition>();
        tp.from = icon.transform.localPosition;
        tp.to = pos;
        tp.duration = 0.15f;
        tp.PlayForward();
        tp.ResetToBeginning();
    }
}
