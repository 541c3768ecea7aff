/*
 * Fills the phone main menu from CoreDesktop and MainDataStorage. Init closes the archive and
 * refreshes the connection line and the new-results mark. ShowArchive builds one row per completed
 * test and stores the test's list index in the row's DifferentData. ClickedArchiveElement reads
 * that index back, clears the test's showMarker, saves, refreshes the mark and hands the test to
 * CoreDesktop.ShowDetails. The mark stays visible while any completed test still has showMarker
 * set.
 */
using UnityEngine;

// The main menu: the connection status, the archive of completed tests (phone) with its "new" mark, debug text.
public class MainMenuDesktop : MonoBehaviour
{
    public UILabel connectionLabel;
    public GameObject connectedSign;
    public GameObject archivePanel;
    public UIGrid archiveGrid;
    public GameObject archiveElement;
    public GameObject archiveMark;
    public UILabel debugLabel;
    public GameObject NoGPS;
    public GameObject newBattery;

    public void Init()
    {
        archivePanel.SetActive(false);
        DisplayConnectionStatus();
        RecalculateArchiveMarkButton();
    }

    public void DisplayConnectionStatus()
    {
        CoreDesktop cd = CoreDesktop.Self;
        connectedSign.SetActive(cd.isConnected);
        connectionLabel.text = cd.isConnected
            ? Localization.Get("connected") + ": " + cd.curConnectedClusters
            : Localization.Get("not connected");
    }

    // One row per archived test (template archiveElement: UILabel + DifferentData with the index).
    public void ShowArchive()
    {
        archivePanel.SetActive(true);
        // Old rows are destroyed first, so reopening the archive does not duplicate them.
        NGUITools.DestroyChildren(archiveGrid.transform);
        var tests = MainDataStorage.self.progress.completedTests;
        for (int i = 0; i < tests.Count; i++)
        {
            GameObject row = NGUITools.AddChild(archiveGrid.gameObject, archiveElement);
            // Zero-padded names (7 becomes "007") keep name order equal to list order for up to
            // 1000 rows.
            row.name = i.ToString("000");
            row.SetActive(true);
            // The row keeps the index it had when built; the click handler indexes completedTests
            // with it directly.
            row.GetComponent<DifferentData>().var1 = i;
            // A "* " prefix marks tests whose showMarker is still set.
            row.GetComponent<UILabel>().text = (tests[i].showMarker ? "* " : "") + tests[i].cartridgeID + "  "
                + TelvomexUtils.UnixTimestampToDateTime(tests[i].timeDateUnix);
        }
        archiveGrid.Reposition();
    }

    public void ClickedArchiveElement(DifferentData row)
    {
        CompletedTests test = MainDataStorage.self.progress.completedTests[row.var1];
        if (test.showMarker)
        {
            test.showMarker = false;
            MainDataStorage.self.SaveGameProgress();
            RecalculateArchiveMarkButton();
        }
        archivePanel.SetActive(false);
        CoreDesktop.Self.ShowDetails(test);
    }

    public void RecalculateArchiveMarkButton()
    {
        bool marked = false;
        foreach (CompletedTests test in MainDataStorage.self.progress.completedTests)
            marked |= test.showMarker;
        archiveMark.SetActive(marked);
    }

    public void DisplayDebugInfo(string text)
    {
        if (debugLabel != null)
            debugLabel.text = text;
    }

    public void ClickedDisconnect()
    {
        // Does nothing when transBlue is unassigned.
        if (CoreDesktop.Self.transBlue != null)
            CoreDesktop.Self.transBlue.ClickedDisconnect();
    }
}
