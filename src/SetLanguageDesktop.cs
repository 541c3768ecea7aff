/*
 * Builds the language list once from Localization.knownLanguages, skipping Portuguese, and lays it
 * out in an NGUI grid inside a scroll view. Each call repositions the grid and scroll view right
 * away, then again 0.05 seconds later through ResPos.
 */
using UnityEngine;

public class SetLanguageDesktop : MonoBehaviour
{

    public UIGrid grid;
    public UIScrollView scroll;
    public LangSelector elem;
    public UIScrollBar myScrollbar;
    private bool isInited = false;

    public void Init()
    {
        int n = 0;
        // The guard keeps repeated Init calls from adding the language entries a second time.
        if (!isInited)
        {
            isInited = true;
            foreach (string lang in Localization.knownLanguages)
            {
                if (lang == "Portuguese") continue;
                GameObject go = NGUITools.AddChild(grid.gameObject, elem.gameObject);
                go.SetActive(true);
                go.GetComponent<LangSelector>().Init(lang);
                n++;
                // Items are named by their position, starting at 1.
                go.name = n.ToString();
            }
        }


        grid.Reposition();
        grid.enabled = true;

        Invoke("ResPos", 0.05f);
        scroll.ResetPosition();

    }

    public void ClickedClose()
    {
        CoreDesktop.Self.GetComponent<OptionsDesktop>().Init();
    }

    /// <summary>
    /// Called by name from Invoke, so renaming it breaks the delayed layout pass. It also forces
    /// the scrollbar to match the new content size.
    /// </summary>
    public void ResPos()//костыль из-за того что эта шло-нинужная загагуына отказывается реагировать мгновенно
    {
        grid.Reposition();
        grid.enabled = true;
        scroll.ResetPosition();
        myScrollbar.ForceUpdate();
    }
}
