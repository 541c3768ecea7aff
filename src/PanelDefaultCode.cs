/*
 * Lets the user replace the stored default code. The panel is filled from saved settings, and on
 * apply the typed code is checked by a parser that is created on first use. A valid code is
 * written back and saved. Clicks arrive through the static OptionsClicker event, which the
 * component subscribes to only while enabled, and both apply and close end by re-initialising the
 * desktop options screen.
 */
using UnityEngine;

public class PanelDefaultCode : MonoBehaviour
{
    [SerializeField] private GameObject panel;
    [SerializeField] private UIInput uiText;
    [SerializeField] private UILabel debugText;
    private WizardCodeParser wcp;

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
        uiText.value = MainDataStorage.self.basicParamsData.default_code;
        // The parser is built and initialised once, on first show, so an apply click depends on
        // ShowPanel having run first.
        if(wcp == null)
        {
            wcp = new WizardCodeParser();
            wcp.Init();
        }
    }

    public void ClickedButton(OptionsClicker.ClickType type)
    {
        if (type == OptionsClicker.ClickType.Save_new_key)//apply
        {
            WizardSelectedPreset presetObject = new WizardSelectedPreset();
            // Only the success flag matters here; the parsed preset is not used.
            if (wcp.ParseCode(uiText.value, out presetObject))
            {
                MainDataStorage.self.basicParamsData.default_code = uiText.value;
                MainDataStorage.self.basicParamsData.isDefaultKey = true;
                MainDataStorage.self.SaveDataVersion();
                CoreDesktop.Self.GetComponent<OptionsDesktop>().Init();
            }
            else
            {
                WrongCode();
            }
        }
        
        if(type == OptionsClicker.ClickType.Close_panel)
        {
            CoreDesktop.Self.GetComponent<OptionsDesktop>().Init();
        }
    }

    private void WrongCode()
    {
        // The error label is re-enabled because it may have been hidden, and its alpha tween is
        // then restarted for each wrong code.
        debugText.gameObject.SetActive(true);
        debugText.GetComponent<TweenAlpha>().PlayForward();
        debugText.GetComponent<TweenAlpha>().ResetToBeginning();
    }

    internal void Close()
    {
        panel.SetActive(false);
    }
}
