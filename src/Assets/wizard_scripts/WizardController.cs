/*
 * Creates a new test for a gadget and checks that a device may run one. StartTest builds the test
 * from the preset, stores it on the element and in saved progress, and then either starts it at
 * once over Bluetooth or marks the element ready. CheckPermissions requires an Injected or Ready
 * assay and more than 20 percent battery, and reports failures through onDebug.
 */
using System;
using UnityEngine;

public class WizardController : IWizardController
{
    /// <summary>
    /// Optional listener for localized error messages from CheckPermissions; with no subscriber
    /// they are dropped.
    /// </summary>
    public static Action<string> onDebug;
    public void StartTest(GadgetElement el, string newAssayId, WizardSelectedPreset preset)
    {
        Debug.Log("Creating new test!");

        var currentTest = TestPreparator.PrepareTest(el, newAssayId, preset);

        currentTest.status = CompletedTests.TestStatus.ready;

        // The test is saved only after it is linked to the element and set as current progress.
        el.CurTest = currentTest;
        MainDataStorage.self.progress.currentTest = currentTest;
        currentTest.knownTest = true;
        MainDataStorage.self.SaveGameProgress();

        CoreDesktop.Self.HideAllButMenuAndWorkingScreens();
		if (CoreDesktop.Self.isBluetooth) 
        {
			CurrentStateManager.self.CurrentState = CurrentStateManager.ScreenState.SelectedDevice;
			// ampTime is multiplied by 60 first, so a preset ampTime of 30 is passed as 1800.
			CoreDesktop.Self.StartTest(el, preset.ampTime * 60);
			CoreDesktop.Self.GetComponent<SelectedDeviceDesktop>().NeedUpdate();
		}
		else
		{
			el.isReadyToStart = true;
			CoreDesktop.Self.SetReady(el);
		}
	}

	public bool CheckPermissions(GadgetElement selectedElement)
	{
		// With a null argument, falls back to the single element selected in the cluster tool; if
		// there is none, hides screens and refuses.
		if (selectedElement == null)
		{
			selectedElement = ClusterSelectorTool.self.GetCurrentSingleSelected();
			if (selectedElement == null)
            {
				Debug.Log("selectedElement==null if new test!");
				CoreDesktop.Self.HideAllButMenuAndWorkingScreens();
				return false;
			}
		}

		if (selectedElement.deviceStatus.assayStatus == TelvoMex.AssayStatus.Injected
		|| selectedElement.deviceStatus.assayStatus == TelvoMex.AssayStatus.Ready)
		{
			// Strictly greater than 20, so a charge of exactly 20 is rejected.
			if (selectedElement.deviceStatus.uPercentBatteryCharge > 20)
			{
				return true;
			}
			else
			{
				onDebug?.Invoke(Localization.Get("ERROR: Battery power too low"));
                return false;
			}
		}
		else
		{
			onDebug?.Invoke(Localization.Get("ERROR: Cartridge is not ready!"));
			return false;
		}
	}
}
