/*
 * Checks the manual placement tab with automatic placement off, comparing the saved layout through
 * app.Layout after each action and the unplaced clusters shown in bottom grid 1. The second test
 * saves a layout and then adds a device that the layout lacks, which must show as unassigned.
 */
using System.Linq;
using Xunit;

// OptionsManualDistrib (automatic placement off): what auto, reorder, remove and clear leave in the saved layout,
// and when the cluster grid reports devices the layout does not know.
public class ManualDistributionRules
{
    const string Core = "/CoreDesktop";
    const string Tab = App.Distribution;
    /// <summary>
    /// Layout entries for both clusters as app.Layout returns them after auto: serial, cluster,
    /// position.
    /// </summary>
    static readonly string[] Both = { "A1B2C3D4E50001 TMXA 0.0", "A1B2C3D4E50002 TMXA 0.1", "A1B2C3D4E50003 TMXB 1.0", "A1B2C3D4E50004 TMXB 1.1" };

    [Fact]
    public void AutoReorderRemoveAndClearRewriteTheLayout()
    {
        using (var app = new App(options: App.NoTutorial))
        {
            app.Login();
            app.OpenManualDistribution();
            app.Call(Core, "OptionsManualDistrib.ClickedAuto");
            Assert.Equal(Both, app.Layout());
            // No child numbered with two digits in the bottom grid means every cluster was placed.
            Assert.DoesNotMatch(@"\n  \d\d \{", app.Show(Tab + "/bottomGrid 1"));
            // the first device of column A dropped below the second
            app.Set(Tab + "/topGrid/A/grid/00", "Transform.localPosition", "0,-300,0");
            app.Call(Tab + "/topGrid/A/grid", "UIGrid.Reposition");
            app.Call(Tab + "/topGrid/A/grid/00", "GadgetElement.EndDragging");
            var swapped = new[] { "A1B2C3D4E50001 TMXA 0.1", "A1B2C3D4E50002 TMXA 0.0", Both[2], Both[3] };
            // The two devices of TMXA swap positions 0.0 and 0.1.
            app.Until(() => app.Layout().SequenceEqual(swapped), "the new positions saved");
            // Removing column B drops the TMXB entries from the layout, and that cluster appears
            // below as entry 00.
            app.Call(Tab + "/topGrid/B", "ClusterColumn.ClickRemoveColumn");
            Assert.Equal(new[] { "A1B2C3D4E50001 TMXA 0.1", "A1B2C3D4E50002 TMXA 0.0" }, app.Layout());
            app.ShowUntil(Tab + "/bottomGrid 1", @"\n  00 \{");
            // Clear empties the layout; both clusters then wait below, up to entry 01.
            app.Call(Core, "OptionsManualDistrib.ClickClear");
            Assert.Empty(app.Layout());
            app.ShowUntil(Tab + "/bottomGrid 1", @"\n  01 \{");
            // a removed column's cluster comes back below into a column auto emptied, and keeps its positions
            app.Call(Core, "OptionsManualDistrib.ClickedAuto");
            app.Call(Tab + "/topGrid/B", "ClusterColumn.ClickRemoveColumn");
            app.ShowUntil(Tab + "/bottomGrid 1", @"\n  00 \{");
            app.Call(Core, "OptionsManualDistrib.ClickedAuto");
            Assert.Equal(Both, app.Layout());
        }
    }

    [Fact]
    public void DeviceMissingFromTheLayoutShowsUnassignedDetected()
    {
        using (var app = new App(options: App.NoTutorial))
        {
            app.Login();
            app.OpenManualDistribution();
            app.Call(Core, "OptionsManualDistrib.ClickedAuto");
            app.Call(Core, "OptionsDesktop.HideManualDistribution");
            app.Call(Core, "OptionsDesktop.ClickedCloseSaveData");
            app.Call(Core, "CoreDesktop.ShowMainMenu", "false");
            // Waits until the device in column 1, row 1 is available, then 1.5 s more, before
            // checking that the unassigned mark is still hidden.
            app.ShowUntil(app.Gadget(1, 1) + "/txt", "text=\"Available\"");
            app.Wait(1.5);
            Assert.False(App.Active(app.Show(App.Menu + "/unassigDetected"), "unassigDetected"));
            var devices = System.IO.Path.Combine(app.Dir, "devices.txt");
            // Inserts device 2 just before the TMXB line, so it belongs to the cluster listed
            // above, which the layout does not hold.
            System.IO.File.WriteAllText(devices, App.Devices.Replace("cluster TMXB", "device 2 00A1B2C3D4E50007 MX000107 305 310 64 ready\ncluster TMXB"));
            app.ShowUntil(App.Menu + "/unassigDetected", "(?m)^unassigDetected$");
            Assert.Contains("text=\"Unassigned\"", app.Show(app.Gadget(0, 2) + "/txt"));
            // Detecting the new device must not change the saved layout.
            Assert.Equal(Both, app.Layout());
        }
    }
}
