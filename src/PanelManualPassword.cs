/*
 * Unlocks manual mode when the typed text matches a fixed string. On a match the manual flag is
 * set and saved; otherwise an error label is faded in. Like the default-code panel, it listens for
 * OptionsClicker clicks only while enabled, and both apply and close return control to the options
 * screen's Init.
 */
using UnityEngine;

public class PanelManualPassword : MonoBehaviour
{
    [SerializeField] private GameObject panel;
    [SerializeField] private UIInput uiText;
    [SerializeField] private UILabel debugText;
    

    private void OnEnable()
    {
        OptionsClicker.onClickAction += ClickedButton;
    }
    private void OnDisable()
    {
        OptionsClicker.onClickAction -= ClickedButton;
    }

    public void ShowPanel()
    {
        panel.SetActive(true);
        // Opening the panel clears any earlier entry and hides an earlier error message.
        uiText.value = ""; 

        debugText.gameObject.SetActive(false);
    }

    private readonly string pass = "23112022";

    public void ClickedButton(OptionsClicker.ClickType type)
    {
        if (type == OptionsClicker.ClickType.Apply_manual_mode)
        {
            // An exact, case-sensitive string comparison, so surrounding spaces cause a mismatch.
            if(uiText.value == pass)
            {
                MainDataStorage.self.basicParamsData.isManual = true;
                MainDataStorage.self.SaveDataVersion();
                CoreDesktop.Self.GetComponent<OptionsDesktop>().Init();
            }
            else
            {
                WrongCode();
            } 
        }
        if (type == OptionsClicker.ClickType.Close_panel)
        {
            CoreDesktop.Self.GetComponent<OptionsDesktop>().Init();
        }
    }

    private void WrongCode()
    {
        debugText.gameObject.SetActive(true);
        debugText.GetComponent<TweenAlpha>().PlayForward();
        debugText.GetComponent<TweenAlpha>().ResetToBeginning();
    }


    internal void Close()
    {
        panel.SetActive(false);
    }
}
