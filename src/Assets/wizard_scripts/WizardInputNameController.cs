/*
 * Reads a sample name for a new test and passes it to NewtestDesktop, showing a localized prompt
 * when the field is empty.
 */
using UnityEngine;

public class WizardInputNameController : MonoBehaviour, IWizardInputNameController
{
    [SerializeField] UIInput inputField;

    public void Show(bool isShownBefore)
    {
        // Clears and focuses the field only on the slide's first visit, keeping earlier input on
        // return visits.
        if (!isShownBefore)
        {
            inputField.value = "";
            inputField.isSelected = true;
        }
    }

    public void Clicked()
    {
        // Only an exactly empty string is rejected; a name of spaces passes.
        if (inputField.value == "" )
        {
            DisplayError();
            return;
        }
        CoreDesktop.Self.GetComponent<NewtestDesktop>().SetAssayId(inputField.value);
    }

    private void DisplayError()
    {
        CoreDesktop.Self.GetComponent<NewtestDesktop>().ShowDebug(Localization.Get("Please type sample name"));
    }
}

public interface IWizardInputNameController
{
    void Show(bool isShownBefore);
}
