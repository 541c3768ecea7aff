/*
 * Takes an assay code typed into the field, scanned by QRScanner or preset as a default, and
 * parses it with the given WizardCodeParser. A valid code hands its preset to NewtestDesktop and
 * moves to the next step, and an invalid one shows an error. Show must run before any scan or
 * click, because it supplies the parser used by both.
 */
using UnityEngine;

public class WizardInputCodeController : MonoBehaviour,IWizardInputCodeController
{
    [SerializeField] UIInput inputField;

    WizardCodeParser wizParser;

    bool isAddedEvent;
    public void Show(WizardCodeParser _parser, bool isShownBefore)
    {
        Debug.Log("Wizard code parser inited.");
        wizParser = _parser;

        // Subscribes to scan events only once, so showing the slide again does not add a second
        // handler.
        if (!isAddedEvent)
        {
            isAddedEvent = true;
            QRScanner.ScanCompleted += onScanCompleted;
        }
        if (!isShownBefore)
        {
            inputField.value = "";
			// Gives the field focus only outside Bluetooth mode.
			if(!CoreDesktop.Self.isBluetooth) inputField.isSelected = true;

			// With a default key configured, fills in the default code and submits it at once,
			// skipping manual entry.
			if (MainDataStorage.self.basicParamsData.isDefaultKey)
			{
				inputField.value = MainDataStorage.self.basicParamsData.default_code;
				Clicked();
			}
		}
    }
    public void onScanCompleted(string s)
    {
        inputField.value = s;
        // Keeps the raw scan unless the parser returns a non-empty short code, which then replaces
        // it before parsing.
        string shortCode = wizParser.GetShortCode(s);
        if (shortCode != "")
        {
            inputField.value = shortCode;
        }
        Clicked();
    }

    public void Clicked()
	{
        // This instance is replaced by the out argument of ParseCode.
        WizardSelectedPreset wSelPres = new WizardSelectedPreset();
        if (wizParser.ParseCode(inputField.value, out wSelPres))
        {
            CoreDesktop.Self.GetComponent<NewtestDesktop>().SetNewPreset(wSelPres);
            CoreDesktop.Self.GetComponent<NewtestDesktop>().ClickedNext(true);                
        } else
        {
            WrongCode();
        }       
    }

    internal void WrongCode()
    {
        CoreDesktop.Self.GetComponent<NewtestDesktop>().ShowDebug(Localization.Get("error wrong code") + "\nWhatsApp: +351 900 000 000");
    }
}

/// <summary>
/// Lets callers show the code slide without depending on the MonoBehaviour.
/// </summary>
public interface IWizardInputCodeController
{
    void Show(WizardCodeParser _parser, bool isShownBefore);
}
