/*
 * End-to-end xUnit facts drive the desktop program through its real jobs: disclaimer and login,
 * the device grid, selection, the new-test wizard, start and stop, evaluation and export, options,
 * users, manual layout, code download, video and small panels. Each fact opens an App in a using
 * block, so it is disposed when the fact ends, even on a failed assert. Inside, it calls component
 * methods by scene path and "Type.Method" name, sets control values, and sends keys. It then
 * checks the printed hierarchy, the log, the saved .dat files and the result files. Device state
 * and file writes come later than the call that causes them, so those checks wait through Until or
 * ShowUntil instead of asserting at once.
 */
using System.IO;
using System.Linq;
using Xunit;

// One test a job of the desktop program, each in a fresh start with its own data folder.
public class DesktopJobs
{
    /// <summary>
    /// Root scene path whose components are called by "Type.Method"; Options and Users are built on
    /// it, so renaming a level in the scene means editing all three.
    /// </summary>
    const string Core = "/CoreDesktop";
    const string Options = "/CoreDesktop/optionsScreen";
    const string Users = "/CoreDesktop/optionsScreen/usersTab";

    [Fact]
    public void DisclaimerLoginMainMenuAndBack()
    {
        using (var app = new App())
        {
            // Lets the program bring up its first screen before it is inspected.
            app.Wait(0.3);
            Assert.True(App.Active(app.Show(Core + "/zeroScreen"), "zeroScreen"));
            app.Call(Core, "CoreDesktop.ClickedFirstScreen");
            Assert.True(App.Active(app.Show(Core + "/loginScreen"), "loginScreen"));
            app.Set(Core + "/loginScreen/login", "UIInput.value", "Admin");
            app.Call(Core, "UsersManagementDesktop.ClickedLogin");
            // Logging in as Admin with an empty password field must reach the main menu.
            Assert.True(App.Active(app.Show(App.Menu), "mainMenuScreen"));
            // The login screen must also be hidden, not just covered by the menu.
            Assert.False(App.Active(app.Show(Core + "/loginScreen"), "loginScreen"));
            // Two clusters are expected with the default device list; the label is awaited because
            // it changes after the menu appears.
            app.ShowUntil(App.Menu + "/connectionLabel", "Connected: 2");
            app.Call(Core, "CoreDesktop.BackToLogin");
            var login = app.Show(Core + "/loginScreen");
            Assert.True(App.Active(login, "loginScreen"));
            // Returning to login must leave the login field empty, as this printed form of a
            // UIInput shows.
            Assert.Contains("login {UIInput} value=\"\"", login);
        }
    }

    [Fact]
    public void ClusterGridShowsDevicesAndFollowsChanges()
    {
        using (var app = new App())
        {
            app.Login();
            // In the default list, the first cluster's first device is free and without a
            // cartridge, its second device has one, and a third device slot is Offline.
            Assert.Contains("text=\"Available\"", app.Show(app.Gadget(0, 0) + "/txt"));
            Assert.False(App.Active(app.Show(app.Gadget(0, 0)), "cartridgeSign"));
            Assert.True(App.Active(app.Show(app.Gadget(0, 1)), "cartridgeSign"));
            app.ShowUntil(app.Gadget(1, 1) + "/txt", "text=\"Available\"");
            Assert.Contains("text=\"Offline\"", app.Show(app.Gadget(0, 2) + "/txt"));
            // The device list is cut just before the "cluster TMXB" block, so only the first
            // cluster stays; the waits below show the running program picks up the new
            // devices.txt.
            File.WriteAllText(Path.Combine(app.Dir, "devices.txt"), App.Devices.Substring(0, App.Devices.IndexOf("cluster TMXB")));
            // Gadget(1, ...) is the second cluster's column, so losing TMXB turns it Offline and
            // the count drops to 1.
            app.ShowUntil(app.Gadget(1, 0) + "/txt", "text=\"Offline\"");
            app.ShowUntil(App.Menu + "/connectionLabel", "Connected: 1");
            // A cluster without a serial number is listed first and cannot be enumerated: TMXA stays under its own serial.
            var noSerial = "cluster\ndevice 0 00A1B2C3D4E50009 MX000109 305 310 64 ready\n";
            // The serial-less cluster is put in front of TMXA, so it is the first one enumerated.
            File.WriteAllText(Path.Combine(app.Dir, "devices.txt"), noSerial + App.Devices.Substring(0, App.Devices.IndexOf("cluster TMXB")));
            app.ShowUntil(App.Menu + "/connectionLabel", "Connected: 2");
            // After a second, TMXA's second device still shows its cartridge, so TMXA's gadgets
            // did not move to the new cluster.
            app.Wait(1);
            Assert.True(App.Active(app.Show(app.Gadget(0, 1)), "cartridgeSign"));
        }
    }

    [Fact]
    public void SelectionSingleMultiAndCubes()
    {
        using (var app = new App())
        {
            app.Login();
            // Waits until the second cluster is up, or clicking Gadget(1, 0) below would hit an
            // Offline device.
            app.ShowUntil(app.Gadget(1, 0) + "/txt", "Available");
            // Starts from an empty selection, so one plain click selects exactly one device.
            app.Call(Core + "/clusterSelectorTool", "ClusterSelectorTool.DeselectAll");
            app.Call(app.Gadget(0, 0), "GadgetElement.Clicked");
            var menu = app.Show(App.Menu + " 1");
            Assert.True(App.Active(menu, "singleView"));
            Assert.Contains("deviceName {UILabel} text=\"MX000101\"", menu);
            // Selecting one device sends a ping to TMXA device 0, which the log records.
            app.Until(() => app.Log.Contains("TMXA/0 ping"), "the device lit");
            // Holding LeftControl around the click adds to the selection instead of replacing it,
            // which switches the menu from singleView to multiView.
            app.Do("key LeftControl hold");
            app.Call(app.Gadget(1, 0), "GadgetElement.Clicked");
            app.Do("key LeftControl release");
            menu = app.Show(App.Menu + " 1");
            Assert.True(App.Active(menu, "multiView"));
            Assert.False(App.Active(menu, "singleView"));
            app.Call(Core + "/clusterSelectorTool", "ClusterSelectorTool.SelectAllCubes");
            // After SelectAllCubes, Gadget(1, 0) is marked selected and Gadget(0, 0) is not,
            // although both were selected just before.
            Assert.True(App.Active(app.Show(app.Gadget(1, 0)), "bg_selected"));
            Assert.False(App.Active(app.Show(app.Gadget(0, 0)), "bg_selected"));
        }
    }

    [Fact]
    public void WizardSetsReadyThenStartAllStarts()
    {
        // NoTutorial keeps the tutorial slides out of the wizard, so the code step leads straight
        // to the name step.
        using (var app = new App(options: App.NoTutorial))
        {
            app.Login();
            app.Call(app.Gadget(0, 0), "GadgetElement.Clicked");
            app.Call(Core, "CoreDesktop.ShowNewTest");
            app.Set(App.Wizard + "/code/inputField", "UIInput.value", "0011");
            app.Call(App.Wizard + "/code", "WizardInputCodeController.Clicked");
            app.Wait(0.15);
            // Return pressed before any sample name is given must not reach the confirm slide.
            app.Do("key Return");
            app.Wait(0.15);
            Assert.False(App.Active(app.Show(App.Wizard + " 1"), "confirm"));
            app.Call(App.Wizard + "/name", "WizardInputNameController.Clicked");
            // Submitting the name step empty leaves a message about the sample name in debugText.
            Assert.Contains("sample name", app.Show(Core + "/newProfileScreen/debugText"));
            app.Set(App.Wizard + "/name/inputField", "UIInput.value", "S1");
            app.Call(App.Wizard + "/name", "WizardInputNameController.Clicked");
            app.Wait(0.15);
            var confirm = app.Show(App.Wizard + "/confirm");
            // Code 0011 gives COVID-19 on channel 1 and 40 on the timer.
            Assert.Contains("channel1 {UILabel} text=\"COVID-19\"", confirm);
            Assert.Contains("timer {UILabel} text=\"40\"", confirm);
            app.Do("key Return");
            // Return on the confirm slide only marks the device Ready; nothing starts until
            // StartAll.
            app.ShowUntil(app.Gadget(0, 0) + "/txt", "text=\"Ready\"");
            Assert.DoesNotContain("TMXA/0 started", app.Log);
            app.Call(Core + "/clusterStartStop", "ClusterStartStop.ClickedStartAll");
            // The timer's 40 is 40 × 60 = 2400 s, and 80 points gives one point every 2400 / 80 =
            // 30 s.
            app.Until(() => app.Log.Contains("TMXA/0 started, 2400 s = 80 points"), "start");
            // StartAll starts only the device that the wizard prepared, not TMXA's second device.
            Assert.DoesNotContain("TMXA/1 started", app.Log);
        }
    }

    [Fact]
    public void StopAllWithConfirmationSavesCancelledTest()
    {
        // env hands TELVOMEX_POINT_SECONDS=0.5 to the program for this run.
        using (var app = new App(options: App.NoTutorial, env: "TELVOMEX_POINT_SECONDS=0.5"))
        {
            app.Login();
            // Gadget(1, 0) maps to TMXB/0 and Gadget(0, 0) to TMXA/0, as the stop lines in the log
            // show.
            app.NewTest(1, 0, "0011", "S5c");
            app.NewTest(0, 0, "0011", "S5");
            app.Call(Core + "/clusterStartStop", "ClusterStartStop.ClickedStartAll");
            app.ShowUntil(app.Gadget(0, 0) + "/txt", "In progress");
            app.ShowUntil(app.Gadget(1, 0) + "/txt", "In progress");
            app.Call(Core + "/clusterStartStop", "ClusterStartStop.ClickedStopAll");
            // ClickedStopAll only asks for confirmation: no result file exists until
            // ClickedConfirmStop.
            Assert.Empty(app.ResultFiles());
            app.Call(Core + "/clusterStartStop", "ClusterStartStop.ClickedConfirmStop");
            app.Until(() => app.Log.Contains("TMXA/0 stopped at point") && app.Log.Contains("TMXB/0 stopped at point"), "stop");
            app.ShowUntil(app.Gadget(1, 0) + "/txt", "text=\"Ready\"");
            // Each stopped device writes one result file marked CANCELLED, two in all.
            Assert.All(app.ResultFiles(), f => Assert.Contains("STATUS: CANCELLED", File.ReadAllText(f)));
            Assert.Equal(2, app.ResultFiles().Length);
        }
    }

    [Fact]
    public void MeasuredCurveIsEvaluatedAndCharted()
    {
        using (var app = new App(options: App.NoTutorial))
        {
            app.Login();
            // FinishedTest runs a whole measurement on TMXA device 0 and returns its CSV path.
            app.FinishedTest(0, 0, "S6");
            app.Call(Core + "/clusterSelectorTool", "ClusterSelectorTool.DeselectAll");
            app.Call(app.Gadget(0, 0), "GadgetElement.Clicked");
            Assert.True(App.Active(app.Show(App.Menu + "/charts"), "charts"));
            Assert.Contains("text=\"100%\"", app.Show(App.Menu + "/percentLabel"));
            Assert.Contains("> 80", app.Call(App.Menu + "/charts/red", "LineRenderer.get_positionCount"));
            // gp.dat holds the evaluated sample under the device id A1B2C3D4E50001, which is TMXA
            // device 0 in the layout below.
            var test = Newtonsoft.Json.Linq.JObject.Parse(app.Read("gp.dat"))["gadgetDict"]["A1B2C3D4E50001"]["sample"];
            // Channel 0 must come out Positive with a threshold time, and channel 3 Negative.
            Assert.Equal((int)TelvoMex.SampleState.Positive, (int)test["States"][0]);
            Assert.Equal((int)TelvoMex.SampleState.Negative, (int)test["States"][3]);
            Assert.NotNull((string)test["ThresholdTimes"][0]);
            // a flat test selected first with a device without a test: the chart scale still reaches its threshold
            app.FinishedTest(1, 1, "S6b");
            app.Call(Core + "/clusterSelectorTool", "ClusterSelectorTool.DeselectAll");
            app.Call(app.Gadget(1, 1), "GadgetElement.Clicked");
            app.Do("key LeftControl hold");
            app.Call(app.Gadget(1, 0), "GadgetElement.Clicked");
            app.Do("key LeftControl release");
            // With both selected, the shared chart maximum shows 120.
            Assert.Contains("text=\"120\"", app.Show(App.Menu + "/multiMax"));
        }
    }

    [Fact]
    public void FinishedTestWritesCsvLimsAndJson()
    {
        // exportToLis turns on the LIMS file, so a finished test also writes one next to the CSV
        // and JSON.
        using (var app = new App(options: "{\"isTutorialEnabled\": false, \"exportToLis\": true}"))
        {
            app.Login();
            var csv = File.ReadAllText(app.FinishedTest(0, 0, "S7"));
            Assert.Contains("SAMPLE BARCODE: S7", csv);
            Assert.Contains("COVID\t\t   Cq: ", csv);
            Assert.Contains("POSITIVE", csv);
            // Splitting at '\n' gives 91 pieces: one for each of the 80 points plus 11 others.
            Assert.Equal(80 + 11, csv.Split('\n').Length);
            // Single also asserts that exactly one result file name contains LIMS; it throws on
            // none or several.
            var lims = File.ReadAllText(app.ResultFiles().Single(f => f.Contains("LIMS")));
            Assert.Contains("S7,MX000101,", lims);
            Assert.Contains("COVID,POSITIVE", lims);
            Assert.Contains("\"testId\": \"S7\"", File.ReadAllText(app.ResultFiles("*.json").Single()));
        }
    }

    [Fact]
    public void OptionsLanguageAndClusterColumns()
    {
        using (var app = new App(options: App.NoTutorial))
        {
            app.Login();
            app.Call(Core, "CoreDesktop.ShowOptions");
            app.Call(Core, "OptionsDesktop.ShowLangSelectorScreen");
            // Grid item 2 is Russian in the language list.
            Assert.Contains("text=\"Russian\"", app.Show(Options + "/langSelectTab/grid/2"));
            app.Call(Options + "/langSelectTab/grid/2", "LangSelector.ClickedSelectLang");
            app.Call(Core, "SetLanguageDesktop.ClickedClose");
            // After closing the language screen, the options labels are already in Russian.
            Assert.Contains("Версия базы кодов", app.Show(Options + "/db_version_label"));
            // Three clusters leave "02" shown and hide "03" and "11" in the grid.
            app.Set(Options + "/numClusters", "UIInput.value", "3");
            app.Call(Core, "OptionsDesktop.ClickedCloseSaveData");
            var grid = app.Show(App.Grid + " 1");
            Assert.True(App.Active(grid, "02"));
            Assert.False(App.Active(grid, "03"));
            Assert.False(App.Active(grid, "11"));
            // Both the cluster count and the language must be stored in dv.dat.
            var saved = app.Read("dv.dat");
            Assert.Contains("\"numClusters\": 3", saved);
            Assert.Contains("\"param_selectedLang\": \"Russian\"", saved);
            // The gadget state text follows the chosen language too.
            app.ShowUntil(app.Gadget(0, 0) + "/txt", "text=\"Доступен\"");
        }
    }

    [Fact]
    public void UserWithPasswordLogsInOthersDoNot()
    {
        using (var app = new App(options: App.NoTutorial))
        {
            app.Login();
            app.Call(Core, "CoreDesktop.ShowOptions");
            app.Call(Core, "OptionsDesktop.ShowUsers");
            app.Call(Core, "OptionsUsers.ShowAddUser");
            app.Set(Users + "/login", "UIInput.value", "nurse");
            app.Set(Users + "/password", "UIInput.value", "s3cret");
            // nurse is created without admin rights.
            app.Set(Users + "/isAdminToggle", "UIToggle.value", "false");
            app.Call(Core, "OptionsUsers.ClickedApply");
            app.Call(Core, "CoreDesktop.BackToLogin");
            app.Set(Core + "/loginScreen/login", "UIInput.value", "nurse");
            app.Set(Core + "/loginScreen/password", "UIInput.value", "wrong");
            app.Call(Core, "UsersManagementDesktop.ClickedLogin");
            // A wrong password keeps the login screen up with its errorLabel shown.
            Assert.True(App.Active(app.Show(Core + "/loginScreen"), "errorLabel"));
            app.Set(Core + "/loginScreen/password", "UIInput.value", "s3cret");
            app.Call(Core, "UsersManagementDesktop.ClickedLogin");
            Assert.False(App.Active(app.Show(Core + "/loginScreen"), "loginScreen"));
            // Only the part from "currentUser" onward is searched, so the nurse entry in the user
            // list alone cannot satisfy the check.
            Assert.Contains("\"username\": \"nurse\"", app.Read("gp.dat").Substring(app.Read("gp.dat").IndexOf("currentUser")));
            app.Call(Core, "CoreDesktop.ShowOptions");
            // A user without admin rights gets no users button in the options.
            Assert.False(App.Active(app.Show(Options + "/usersButton"), "usersButton"));

            // Admin makes nurse an admin, the password field left empty: her password stays.
            app.Call(Core, "CoreDesktop.BackToLogin");
            app.Login();
            app.Call(Core, "CoreDesktop.ShowOptions");
            app.Call(Core, "OptionsDesktop.ShowUsers");
            // Grid item 1 is modified; the later login as nurse with her old password and the
            // now-visible users button show it was her entry.
            app.Call(Users + "/grid/1", "UserPlaskController.ClickedModify");
            app.Set(Users + "/isAdminToggle", "UIToggle.value", "true");
            app.Call(Core, "OptionsUsers.ClickedApply");
            app.Call(Core, "CoreDesktop.BackToLogin");
            app.Login("nurse", "s3cret");
            Assert.False(App.Active(app.Show(Core + "/loginScreen"), "loginScreen"));
            app.Call(Core, "CoreDesktop.ShowOptions");
            Assert.True(App.Active(app.Show(Options + "/usersButton"), "usersButton"));
        }
    }

    [Fact]
    public void ManualDistributionPlacesClusterInColumn()
    {
        using (var app = new App(options: App.NoTutorial))
        {
            app.Login();
            // Opens the manual distribution screen from the options.
            app.OpenManualDistribution();
            app.Call(App.Distribution + "/bottomGrid/00", "ClusterColumn.PressedDrag");
            app.Call(App.Distribution + "/bottomGrid/00", "ClusterColumn.ReleasedDrag");
            // The lookahead matches a drop_sensor line without "[off]", so this holds only if
            // every drop sensor is off after a drag released where it began.
            Assert.DoesNotMatch(@"drop_sensor(?! .*\[off\])", app.Show(App.Distribution + "/topGrid"));
            app.Call(App.Distribution + "/bottomGrid/00", "ClusterColumn.PressedDrag");
            // Hovering top column B before the release moves cluster 00 into that column.
            app.Call(App.Distribution + "/topGrid/B", "ClusterColumn.RoveredElement");
            app.Call(App.Distribution + "/bottomGrid/00", "ClusterColumn.ReleasedDrag");
            // Layout lists each placed device with its id, cluster and place; only TMXA's two
            // devices are placed.
            Assert.Equal(new[] { "A1B2C3D4E50001 TMXA 1.0", "A1B2C3D4E50002 TMXA 1.1" }, app.Layout());
            app.Call(Core, "OptionsDesktop.HideManualDistribution");
            app.Call(Core, "OptionsDesktop.ClickedCloseSaveData");
            app.Call(Core, "CoreDesktop.ShowMainMenu", "false");
            app.ShowUntil(app.Gadget(1, 1) + "/txt", "text=\"Available\"");
            // Gadget(1, 1) now shows TMXA's cartridge device, and the empty column 0 reads
            // Unassigned.
            Assert.True(App.Active(app.Show(app.Gadget(1, 1)), "cartridgeSign"));
            Assert.Contains("text=\"Unassigned\"", app.Show(app.Gadget(0, 0) + "/txt"));
            // In multiline mode, ^ and $ require a line that is just the name.
            app.ShowUntil(App.Menu + "/unassigDetected", "(?m)^unassigDetected$");
            // a new number of clusters clears the layout once, not again when the options close
            app.Call(Core, "CoreDesktop.ShowOptions");
            app.Set(Options + "/numClusters", "UIInput.value", "2");
            app.Call(Core, "OptionsDesktop.ClickedManualDictribution");
            // Waits until the bottom grid lists a column 01 for the new cluster count.
            app.ShowUntil(App.Distribution + "/bottomGrid 1", @"\n  01 \{");
            app.Call(Core, "OptionsManualDistrib.ClickedAuto");
            app.Call(Core, "OptionsDesktop.HideManualDistribution");
            app.Call(Core, "OptionsDesktop.ClickedCloseSaveData");
            // Auto layout with 2 clusters of 2 devices gives 2 × 2 = 4 entries, and closing the
            // options must not clear it again.
            Assert.Equal(4, app.Layout().Length);
        }
    }

    [Fact]
    public void NewerCodeTableIsDownloadedSavedAndUsed()
    {
        // The program is pointed at the local CodeServer, whose table has version 99 and the
        // single short code 4242.
        using (var server = new CodeServer("{\"version\":\"99\",\"delivery\":\"1\",\"shortCodes\":[\"4242\"],\"longCodes\":[\"0500010304020409\"],\"temperatures\":[\"6700\"]}"))
        using (var app = new App(options: App.NoTutorial, env: "TELVOMEX_CODES_URL=" + server.Url))
        {
            app.Login();
            // The downloaded table is saved as codes.dat in the data folder.
            app.Until(() => File.Exists(Path.Combine(app.Data, "codes.dat")), "codes.dat");
            Assert.Contains("4242", app.Read("codes.dat"));
            app.NewTest(0, 0, "4242", "S12");
            // The wizard takes code 4242 from the downloaded table, since the confirm slide shows
            // its threshold of 50.
            Assert.Contains("treshhold {UILabel} text=\"50\"", app.Show(App.Wizard + "/confirm"));
        }
    }

    [Fact]
    public void SavedSampleFileReadsBack()
    {
        string csv;
        using (var app = new App(options: App.NoTutorial))
        {
            app.Login();
            csv = app.FinishedTest(0, 0, "S13");
            // The CSV is copied to the temp folder before the App is disposed, so the read below
            // does not depend on the app's own folder.
            var copy = Path.Combine(Path.GetTempPath(), Path.GetFileName(csv));
            File.Copy(csv, copy, true);
            csv = copy;
        }
        var sample = Rules.ReadSample(csv);
        File.Delete(csv);
        Assert.Equal("S13", sample.Barcode);
        // One row for each of the 80 points; the last point's raw value must fall between 8900 and
        // 9010.
        Assert.Equal(80, sample.Points.GetLength(0));
        Assert.InRange(sample.Points[79, 0].RawY, 8900, 9010);
    }

    [Fact]
    public void ScreenImagesAndPdf()
    {
        using (var app = new App(options: App.NoTutorial))
        {
            app.Login();
            app.Call(Core, "SetFolderDesktop.ClickedSet");
            // Space, after the folder is set, saves the screen as result.png under the app's temp
            // folder.
            app.Do("key Space");
            Assert.True(File.Exists(Path.Combine(app.Dir, "temp", "result.png")));
            var png = app.Call(Core + "/detailsScreen/exportPage", "ExportPage.PrepareImage");
            Assert.Contains(".png", png);
            app.Call("/Extras/PdfTest", "PdfTest.MakeScreenshot");
            // The PDF is awaited because it appears after the call returns.
            app.Until(() => app.ResultFiles("*.pdf").Length == 1, "the PDF");
        }
    }

    [Fact]
    public void TutorialVideoAndBranding()
    {
        // No options here, so the tutorial stays on and the wizard shows its movie slide.
        using (var app = new App())
        {
            app.Login();
            var clip = Core + "/linkShareController/t_unpacking_video";
            // The clip is empty until ApplyAllData loads it.
            Assert.Equal("null", app.Value(clip, "VideoPlayer.get_clip"));
            app.Call(Core + "/linkShareController", "LinkShareController.ApplyAllData");
            Assert.Contains("VideoClip", app.Value(clip, "VideoPlayer.get_clip"));
            app.Call(app.Gadget(0, 0), "GadgetElement.Clicked");
            app.Call(Core, "CoreDesktop.ShowNewTest");
            app.Set(App.Wizard + "/code/inputField", "UIInput.value", "0011");
            app.Call(App.Wizard + "/code", "WizardInputCodeController.Clicked");
            var movie = App.Wizard + "/movie";
            app.Until(() => App.Active(app.Show(App.Wizard + " 1"), "movie"), "the tutorial slide");
            app.Until(() => app.Value(movie + "/animElement", "VideoPlayer.get_isPlaying") == "True", "the tutorial playing");
            // Stopping the animation hides the playing element, shows the still one and stops the
            // player.
            app.Call(movie, "TutorialAnimationController.ClickedStopAnimation");
            var shown = app.Show(movie);
            Assert.False(App.Active(shown, "animElement"));
            Assert.True(App.Active(shown, "staticElement"));
            Assert.Equal("False", app.Value(movie + "/animElement", "VideoPlayer.get_isPlaying"));
            var video = "/Extras/VideoControlUiTexture";
            app.Call(video, "VideoControlUiTexture.PlayVideoUrl", "file:///clip.mp4", video);
            app.Until(() => app.Value(video, "VideoPlayer.get_isPlaying") == "True", "the video playing");
            Assert.Equal("file:///clip.mp4", app.Value(video, "VideoPlayer.get_url"));
            app.Call(video, "VideoControlUiTexture.PauseVideo");
            Assert.Equal("False", app.Value(video, "VideoPlayer.get_isPlaying"));
            // While paused, the play button is shown.
            Assert.True(App.Active(app.Show(video), "playButton"));
            // back to the code slide, a nasopharyngeal code: its swab slide follows, not the first code's slides
            app.Call(Core, "NewtestDesktop.ClickedBack");
            app.Set(App.Wizard + "/code/inputField", "UIInput.value", "1201010304020408");
            app.Call(App.Wizard + "/code", "WizardInputCodeController.Clicked");
            // Entering a nasopharyngeal code after going back must lead to its swab slide.
            Assert.True(App.Active(app.Show(App.Wizard + " 1"), "swab"));
        }
    }

    [Fact]
    public void SmallPanels()
    {
        using (var app = new App(env: "TELVOMEX_GPS=48.85,2.35"))
        {
            app.Wait(0.5);
            Assert.Contains("text=\"V 1.0\"", app.Show("/Extras/DisplayVersion"));
            app.Call("/Extras/CoordinatesLocator", "CoordinatesLocator.StartGettingCoords");
            app.Until(() => app.Log.Contains("48.85"), "the coordinates");
            app.Call("/Extras/ConfirmButtonScript", "ConfirmButtonScript.ClickedButton");
            Assert.True(App.Active(app.Show("/Extras/ConfirmButtonScript"), "finalButton"));
            var mark = "/Extras/PermissionMarkController";
            // Turning the object off and on again makes Unity run the OnDisable and OnEnable of
            // its components, if they have any, before the toggle is set.
            app.Call(mark, "GameObject.SetActive", "false");
            app.Call(mark, "GameObject.SetActive", "true");
            app.Set(mark + "/togglik", "UIToggle.value", "true");
            // Setting the toggle to true hides the masker.
            Assert.False(App.Active(app.Show(mark), "masker"));
        }
    }

    [Fact]
    public void CorporateFormValidatesAndLogsIn()
    {
        // isCorporate sends the first-screen click to the corporate login instead of the normal
        // one.
        using (var app = new App(options: "{\"isCorporate\": true}"))
        {
            app.Wait(0.3);
            app.Call(Core, "CoreDesktop.ClickedFirstScreen");
            var corp = Core + "/corporateLogin";
            Assert.True(App.Active(app.Show(corp), "corporateLogin"));
            var form = Options + "/corporateSetupScreen";
            app.Set(form + "/email", "UIInput.value", "not-an-email");
            app.Set(form + "/phone", "UIInput.value", "+351900000000");
            app.Call(Core, "CorporateSetupScreen.ValidateAll");
            var marks = app.Show(form);
            // An invalid email leaves email_mark hidden, while a valid phone shows phone_mark.
            Assert.False(App.Active(marks, "email_mark"));
            Assert.True(App.Active(marks, "phone_mark"));
            app.Call(Core, "CorporateSetupScreen.ClickedSubmit");
            // Submitting with the invalid email keeps the corporate login up.
            Assert.True(App.Active(app.Show(corp), "corporateLogin"));
            app.Call(Core, "CorporateSetupScreen.ClickedDisableTrue");
            // Turning the corporate mode off writes isCorporate false to dv.dat.
            Assert.Contains("\"isCorporate\": false", app.Read("dv.dat"));
        }
    }
}
