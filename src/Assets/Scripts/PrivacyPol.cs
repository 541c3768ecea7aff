/*
 * Opens and closes a policy panel from UI click handlers.
 */
using UnityEngine;

public class PrivacyPol : MonoBehaviour
{
    public GameObject myPanel;

    public void ClickPolicy()
    {
        Debug.Log("Clicked policy");

        myPanel.SetActive(true);

        // The panel is activated first because this lookup finds only active objects.
        myPanel.GetComponentInChildren<UIScrollView>().ResetPosition();
        myPanel.GetComponentInChildren<UIScrollBar>().ForceUpdate();
    }

    public void ClickedHidePanel()
    {
        myPanel.SetActive(false);
    }
}
