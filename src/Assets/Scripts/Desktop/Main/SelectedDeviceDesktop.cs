/*
 * Drives the selected-device panel in single or multi view. SetData binds a GadgetElement and
 * fills the labels from its current test and device status. Over Bluetooth it asks once per bound
 * device for the warning reason, then runs the thermo and firmware checks and sets up the legends.
 * It redraws the charts through UpdateWorkingData. current is the state these methods share: Hide,
 * ShowMulti and ClearGraphs reset it, and UpdateWorkingData and NeedUpdate do nothing without it.
 * isDisplayError is sticky; within this class only Init clears it.
 */
using TelvoMex;
using UnityEngine;

// The panel of the selected device(s): one device with its chart, or the charts of several.
public class SelectedDeviceDesktop : MonoBehaviour
{
    public GameObject panel;
    public GameObject singleView;
    public GameObject multiView;

    public UILabel deviceName;
    public UILabel statusLabel;
    public UILabel sampleLabel;
    public UILabel percentLabel;
    public UILabel batteryLabel;
    public UILabel errorLabel;

    public ChartsManager charts;
    public TimeControl timeControl;
    public NewLegendController legends;
    public GameObject updatingSign;
    public GameObject debugGraphs;
    public UIGrid minigrid;

    public GameObject firmware_warning;
    public GameObject termoSign;
    public UILabel termoLabel;
    public UISprite batteryBorder;
    public GameObject multiMobileContainer;
    public UIGrid toplevel_grid;
    public MultiChartsDesktop mcharts;

    public MultiChartsDesktop Mcharts
    {
        get { return mcharts; }
    }

    internal bool isDisplayError;
    internal bool isWhatsNext;
    internal bool currentTermo;
    internal bool currentFirmware;

    private GadgetElement current;
    /// <summary>
    /// uid whose warning reason has been requested, so each warning is queried once per binding.
    /// </summary>
    private string reasonAskedFor;

    public void Init()
    {
        isDisplayError = false;
        Hide();
    }

    public void Show()
    {
        panel.SetActive(true);
    }

    public void Hide()
    {
        current = null;
        panel.SetActive(false);
    }

    public void ShowSingle()
    {
        panel.SetActive(true);
        singleView.SetActive(true);
        multiView.SetActive(false);
    }

    public void ShowMulti()
    {
        current = null;
        panel.SetActive(true);
        singleView.SetActive(false);
        multiView.SetActive(true);
    }

    public void SetData(GadgetElement el, bool displayError)
    {
        if (el == null)
            return;
        // Binding a different element clears the record, so the new device's warning can be asked
        // for.
        if (current != el)
            reasonAskedFor = null;
        current = el;
        if (displayError)
            isDisplayError = true;

        CompletedTests test = el.CurTest;
        deviceName.text = CoreDesktop.Self.GetManuf(el.uid);
        statusLabel.text = el.txt.text;
        sampleLabel.text = test != null ? test.cartridgeID : "";
        // Progress comes in tenths of a percent: 455 shows as "45.5%".
        percentLabel.text = (el.deviceStatus.uPercentComplete / 10.0f).ToString() + "%";
        batteryLabel.text = el.deviceStatus.uPercentBatteryCharge + "%";

        // The error line shows while the sticky flag is set or the device reports Error.
        bool isError = isDisplayError || el.deviceStatus.status == DeviceStatus.Error;
        errorLabel.gameObject.SetActive(isError);
        if (isError)
            errorLabel.text = Localization.Get("Error") + " " + Localization.Get(Errors.GetTag(el.deviceStatus.uLastError));
        if (CoreDesktop.Self.isBluetooth && el.deviceStatus.status == DeviceStatus.Warning && reasonAskedFor != el.uid)
        {
            reasonAskedFor = el.uid;
            CoreDesktop.Self.GetWarningBT(el.nAddress);
        }

        new ThermoChecker().Check(this, el);
        new FirmwareChecker().Check(this, el);

        int type;
        // A uid missing from dictOfType counts as a type other than 1.
        legends.SetupLegends(el, CoreDesktop.Self.dictOfType.TryGetValue(el.uid, out type) && type == 1);
        UpdateWorkingData();
    }

    public void UpdateWorkingData()
    {
        if (current == null)
            return;
        CompletedTests test = current.CurTest;
        // Charts are hidden while an error is displayed, or when there is no test, sample or
        // points, or cntPoints is 0.
        bool hasPoints = !isDisplayError && test != null && test.sample != null && test.sample.Points != null
                         && test.sample.Points.Length > 0 && test.cntPoints > 0;
        charts.gameObject.SetActive(hasPoints);
        if (!hasPoints)
            return;
        // The result of SetData is passed straight to FinalizeData.
        charts.FinalizeData(charts.SetData(current));
        if (timeControl != null)
            timeControl.SetTime(test.cntPoints);
    }

    public void NeedUpdate()
    {
        if (updatingSign != null)
            updatingSign.SetActive(true);
        // Rebinds the same element with displayError false, which leaves an error flag that is
        // already set in place.
        if (current != null)
            SetData(current, false);
    }

    public void HideUpdatingSign()
    {
        if (updatingSign != null)
            updatingSign.SetActive(false);
    }

    public void GotReasonBT(string reason)
    {
        // Shows the warning text even when no error is displayed, replacing whatever the label
        // held.
        errorLabel.gameObject.SetActive(true);
        errorLabel.text = Localization.Get("Warning") + " " + reason;
    }

    public void ClickedDetails()
    {
        if (current != null && current.CurTest != null)
            CoreDesktop.Self.ShowDetails(new TestCloner().CloneTest(current.CurTest));
    }

    public void HideGraphs()
    {
        charts.gameObject.SetActive(false);
    }

    public void HideDebugGraphs()
    {
        if (debugGraphs != null)
            debugGraphs.SetActive(false);
    }

    public void ClearGraphs()
    {
        // Clearing also resets the multi-device charts, not just the single chart.
        current = null;
        HideGraphs();
        mcharts.ResetElement();
    }

    public void MinigridReposition()
    {
        if (minigrid != null)
            minigrid.Reposition();
    }
}
