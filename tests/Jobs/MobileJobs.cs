/*
 * Runs the app in phone mode through scripted calls on scene objects, then waits on UI text, log
 * lines and saved files. Phone starts the app with the One device text and returns once the first
 * gadget reads Available. QrPhone adds a generated QR image through an environment variable.
 * PhoneTest then drives the new-test wizard with that app and returns only after gp.dat lists the
 * finished test. Writing devices.txt in app.Dir while the app runs changes the devices it finds,
 * and ConnectsScansAndPollsStatus and BleTestPanel rely on that.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Newtonsoft.Json.Linq;
using ZXing;

// One test a job of the phone program, the details of an archived test included: host --mobile, BLE plug-in stand-in -> device stand-in.
public class MobileJobs
{
    /// <summary>
    /// Root object path that most Call targets in this class start with.
    /// </summary>
    const string Core = "/CoreDesktop";
    /// <summary>
    /// One cluster named TMXM with two devices, both injected; only device 0 gets a channel line.
    /// BleTestPanel appends a second cluster to this text.
    /// </summary>
    const string One = "cluster TMXM\ndevice 0 00A1B2C3D4E50001 MX000101 132 215 87 injected\nch 0 sigmoid 1000 9000 40 3\n"
        + "device 1 00A1B2C3D4E50002 MX000102 305 310 64 injected\n";

    /// <summary>
    /// The env strings go to the App constructor unchanged; QrPhone uses them for the webcam image
    /// path.
    /// </summary>
    static App Phone(params string[] env)
    {
        var app = new App(One, true, null, env);
        app.Wait(0.3);
        app.Call(Core, "CoreDesktop.ClickedFirstScreen");
        // Returning only once gadget (0, 0) reads Available keeps callers from clicking a device
        // that is not yet listed.
        app.ShowUntil(app.Gadget(0, 0) + "/txt", "text=\"Available\"");
        return app;
    }

    // The cluster is switched on after the scan started.
    [Fact]
    public void ConnectsScansAndPollsStatus()
    {
        // Starts with no device text, so no cluster exists until devices.txt is written below.
        using (var app = new App("", true))
        {
            app.Wait(0.3);
            app.Call(Core, "CoreDesktop.ClickedFirstScreen");
            // The one-second wait lets the scan run before the cluster appears, which is the case
            // this test covers.
            app.Wait(1);
            File.WriteAllText(Path.Combine(app.Dir, "devices.txt"), One);
            app.ShowUntil(app.Gadget(0, 0) + "/txt", "text=\"Available\"");
            Assert.Contains("Connected to Telvomex TMXM", app.Log);
            // After connecting, the NoGPS mark and the connection panel must be hidden and the
            // selected-device panel shown.
            Assert.False(App.Active(app.Show(App.Menu + "/NoGPS"), "NoGPS"));
            Assert.True(App.Active(app.Show(Core + "/stateManager/selectedDevice"), "selectedDevice"));
            Assert.False(App.Active(app.Show(Core + "/stateManager/connection"), "connection"));
        }
    }

    // A QR code of the long code 0011 stands in front of the webcam.
    static string QrImage(string dir)
    {
        // 300 by 300 pixels with a quiet zone of 2 modules.
        var writer = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 300, Margin = 2 } };
        var data = writer.Write("1200010304020407");
        var tex = new Texture2D(data.Width, data.Height);
        var colors = new Color32[data.Width * data.Height];
        for (int y = 0; y < data.Height; y++)
        {
            for (int x = 0; x < data.Width; x++)
            {
                // Pixel data holds four bytes per pixel, and the code is black and white, so the
                // first byte alone gives the grey level for all three colours.
                var b = data.Pixels[(y * data.Width + x) * 4];
                // Rows are flipped because the writer's row 0 is the top and the texture's row 0
                // is the bottom: with height 300, y = 0 lands in row 299.
                colors[(data.Height - 1 - y) * data.Width + x] = new Color32(b, b, b, 255);
            }
        }
        tex.SetPixels32(colors);
        var path = Path.Combine(dir, "qr.png");
        // The PNG path is returned so QrPhone can pass it as TELVOMEX_WEBCAM.
        File.WriteAllBytes(path, tex.EncodeToPNG());
        return path;
    }

    // The phone's new test: device selected, code read from the QR code, sample name, confirm; waits for the archive.
    static void PhoneTest(App app, string name)
    {
        // Deselecting everything first means the click that follows leaves only device (0, 0)
        // selected.
        app.Call(Core + "/clusterSelectorTool", "ClusterSelectorTool.DeselectAll");
        app.Call(app.Gadget(0, 0), "GadgetElement.Clicked");
        app.Call(Core, "CoreDesktop.ShowNewTest");
        app.Call(Core, "NewtestDesktop.ClickedQR");
        // Waits until the code read from the QR image, 0011, shows in the wizard's code field.
        app.ShowUntil(App.Wizard + "/code/inputField", "value=\"0011\"");
        app.Wait(0.3);
        app.Do("call /CoreDesktop NewtestDesktop.ClickedNext", true);
        app.Wait(0.2);
        // The name is set on the input directly, then confirmed through its controller's Clicked.
        app.Set(App.Wizard + "/name/inputField", "UIInput.value", name);
        app.Call(App.Wizard + "/name", "WizardInputNameController.Clicked");
        app.Wait(0.2);
        app.Call(Core, "NewtestDesktop.ClickedNext");
        // Waits for the start log line naming 2400 s, then up to 30 s for the gadget to read
        // Completed.
        app.Until(() => app.Log.Contains("TMXM/0 started, 2400 s"), "the start");
        app.ShowUntil(app.Gadget(0, 0) + "/txt", "Completed", 30);
        // Parses gp.dat again on each poll until completedTests holds an entry whose cartridgeID
        // equals the sample name typed in.
        app.Until(() => JObject.Parse(app.Read("gp.dat"))["completedTests"].Any(t => (string)t["cartridgeID"] == name), "the archived test");
    }

    static App QrPhone()
    {
        // A fresh temp folder per call, named with six hex digits of a new GUID, so tests running
        // side by side write separate qr.png files.
        var dir = Path.Combine(Path.GetTempPath(), "tmxqr-" + System.Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(dir);
        return Phone("TELVOMEX_WEBCAM=" + QrImage(dir));
    }

    [Fact]
    public void QrCodeStartsTestThroughQueueAndResultIsArchived()
    {
        using (var app = QrPhone())
        {
            PhoneTest(app, "P1");
            // These log lines must appear by the time PhoneTest has seen the archived test.
            Assert.Contains("TMXM/0 nvm written", app.Log);
            Assert.Contains("TMXM/0 assay status", app.Log);
            Assert.True(App.Active(app.Show(App.Menu + "/archiveMark"), "archiveMark"));
        }
    }

    [Fact]
    public void ArchivedTestDetailsAndPdf()
    {
        using (var app = QrPhone())
        {
            // Runs before PhoneTest.
            app.Call(Core, "SetFolderDesktop.ClickedSet");
            PhoneTest(app, "P11");
            app.Call(Core, "MainMenuDesktop.ShowArchive");
            // Opens entry 000 of the archive grid, the test just archived.
            app.Call(Core, "MainMenuDesktop.ClickedArchiveElement", App.Menu + "/archiveGrid/000");
            var details = app.Show(Core + "/detailsScreen");
            Assert.Contains("sampleLabel {UILabel} text=\"P11\"", details);
            Assert.Contains("deviceLabel {UILabel} text=\"MX000101\"", details);
            // The saved file is read back with Rules.ReadSample, which must find 80 points and the
            // status Finished.
            var saved = app.Value(Core, "DetailsDesktop.ClickedSaveResultsBluetooth", Path.Combine(app.Dir, "saved"));
            var sample = Rules.ReadSample(saved);
            Assert.Equal(80, sample.Points.GetLength(0));
            Assert.Equal(TelvoMex.SampleStatus.Finished, sample.Status);
            app.Call(Core, "DetailsDesktop.ClickedPDF");
            // The first PDF found must begin with the %PDF header.
            Assert.StartsWith("%PDF", File.ReadAllText(app.ResultFiles("*.pdf").First()).Substring(0, 4));
            app.Call(Core, "DetailsDesktop.ClickedEmail");
            // The email action shows up only as an OpenURL call with a mailto link in the log.
            Assert.Contains("OpenURL: mailto:", app.Log);
        }
    }

    // The phone lists more than the first device only in debug mode (a long press in the options), after a reconnection.
    [Fact]
    public void ScrollBetweenDevicesAndDeselect()
    {
        using (var app = Phone())
        {
            app.Call(Core, "CoreDesktop.ShowOptions");
            // The long press runs from StartLongDebugClick to EndLongDebugClick; the wait of up to
            // 30 s in between lasts until the debug list shows.
            app.Call(Core, "OptionsDesktop.StartLongDebugClick");
            app.Until(() => App.Active(app.Show("/CoreDesktop/optionsScreen/listOfObjectsToDebug"), "00"), "debug mode", 30);
            app.Call(Core, "OptionsDesktop.EndLongDebugClick");
            app.Call(Core, "OptionsDesktop.ClickedCloseSaveData");
            // Disconnecting makes the app reconnect, and only then does device (0, 1) appear.
            app.Call(Core, "MainMenuDesktop.ClickedDisconnect");
            app.ShowUntil(app.Gadget(0, 1) + "/txt", "Available\"", 30);
            var scroll = Core + "/mobileScrollHelper";
            // Deselects first, so the click below starts from no selection.
            app.Call(scroll, "MobileScrollHelper.MobileClickedDeselect");
            app.Call(app.Gadget(0, 0), "GadgetElement.Clicked");
            Assert.Contains("MX000101", app.Show(App.Menu + "/deviceName"));
            // Scrolling right moves both the shown name and the bg_selected mark from device (0,
            // 0) to device (0, 1).
            app.Call(scroll, "MobileScrollHelper.MobileClickedScrollRight");
            Assert.Contains("MX000102", app.Show(App.Menu + "/deviceName"));
            Assert.True(App.Active(app.Show(app.Gadget(0, 1)), "bg_selected"));
            Assert.False(App.Active(app.Show(app.Gadget(0, 0)), "bg_selected"));
            app.Call(scroll, "MobileScrollHelper.MobileClickedScrollLeft");
            Assert.Contains("MX000101", app.Show(App.Menu + "/deviceName"));
            // Deselecting removes the mark from both devices.
            app.Call(scroll, "MobileScrollHelper.MobileClickedDeselect");
            Assert.False(App.Active(app.Show(app.Gadget(0, 0)), "bg_selected"));
            Assert.False(App.Active(app.Show(app.Gadget(0, 1)), "bg_selected"));
        }
    }

    [Fact]
    public void BleTestPanel()
    {
        // Adds a cluster TMXN with one ready device, which gives the two peripherals the scan
        // waits for.
        using (var app = new App(One + "cluster TMXN\ndevice 0 00A1B2C3D4E50009 MX000109 132 215 87 ready\n", true))
        {
            var bt = "/Extras/BtTestControl";
            app.Wait(0.3);
            app.Call(bt, "BtTestControl.ClickedInit");
            app.Call(bt, "BtTestControl.ClickedScan");
            app.Until(() => app.Log.Contains("numDevices=2"), "both peripherals");
            app.Call(bt, "BtTestControl.ClickedStopScan");
            // Changes the selected device before connecting.
            app.Call(bt, "BtTestControl.ClickedChangeSelectedDevice");
            app.Call(bt, "BtTestControl.ClickedConnect");
            app.Until(() => app.Log.Contains("CONNECTED!"), "the connection");
            app.Call(bt, "BtTestControl.ClickedSubscribe");
            app.Call(bt, "BtTestControl.ClickedGetStatus");
            // Both log lines are needed: the request went out and a reply came back.
            app.Until(() => app.Log.Contains("data sent!") && app.Log.Contains("Received callback from char!  bytes.length"), "a status reply");
            app.Call(bt, "BtTestControl.ClickedDisconnect");
            app.Until(() => app.Log.Contains("Disconnected"), "the disconnection");
            // Asks for status while disconnected; nothing is asserted about it.
            app.Call(bt, "BtTestControl.ClickedGetStatus");
            // Empties the device text so the rescan below finds no peripherals when the selected
            // device is changed.
            File.WriteAllText(Path.Combine(app.Dir, "devices.txt"), "");
            app.Wait(1);
            app.Call(bt, "BtTestControl.ClickedScan");
            app.Wait(0.5);
            app.Call(bt, "BtTestControl.ClickedChangeSelectedDevice");
        }
    }
}
