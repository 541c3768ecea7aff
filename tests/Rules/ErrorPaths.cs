using System.IO;
using System.Linq;
using Xunit;

// Branches of the desktop jobs the job tests do not take: a device error, code table autoload off, a start over a former run's files.
public class ErrorPaths
{
    [Fact]
    public void DeviceErrorWritesErrorLogAndSendsMail()
    {
        // The fail line follows device 0's channel 1 line, so it is read as part of device 0 of
        // TMXA, the device the test is started on.
        var devices = App.Devices.Replace("ch 1 flat 1100", "ch 1 flat 1100\nfail 10 77");
        using (var app = new App(devices, options: "{\"isTutorialEnabled\": false, \"exportToLis\": true}"))
        {
            app.Login();
            app.NewTest(0, 0, "0011", "E7");
            app.Call("/CoreDesktop/clusterStartStop", "ClusterStartStop.ClickedStartAll");
            app.ShowUntil(app.Gadget(0, 0) + "/txt", "Error");
            app.Until(() => app.Log.Contains("Error mail"), "the error mail");
            // Single: the failed run must leave exactly one file in the logs folder; a second one
            // fails the test.
            var log = Directory.GetFiles(Path.Combine(app.Data, "logs")).Single();
            Assert.Contains("uLastError = 4D", File.ReadAllText(log));
            app.Until(() => app.ResultFiles("*.json").Length == 1, "the saved test");
            // Export to LIS is on, so a file with LIMS in its name can match the sample name too;
            // only the other file is read.
            Assert.Contains("STATUS: ERROR", File.ReadAllText(app.ResultFiles().Single(f => f.Contains("_E7_") && !f.Contains("LIMS"))));
            Assert.Contains("\"status\": \"Error\"", File.ReadAllText(app.ResultFiles("*.json").Single()));
        }
    }

    [Fact]
    public void CodeTableAutoloadOffDownloadsNothing()
    {
        // The server would answer with a code table version; with autoload suspended it must get
        // no request at all.
        using (var server = new CodeServer("{\"version\":\"99\"}"))
        using (var app = new App(options: "{\"isAutoloadSuspended\": true}", env: "TELVOMEX_CODES_URL=" + server.Url))
        {
            app.Login();
            // A second of player time gives a download the chance to start before the count is
            // checked.
            app.Wait(1);
            Assert.Equal(0, server.Requests);
            Assert.False(File.Exists(Path.Combine(app.Data, "codes.dat")));
        }
    }

    // A start over a former run's files: an unreadable progress file is kept aside, not overwritten; a device
    // found with no test of ours gets a record with the channel types of the options (TestPreparator, no preset).
    [Fact]
    public void StartOverUnreadableProgressAndUnknownTest()
    {
        // The test builds its own data folder, passed through TELVOMEX_DATA, so both files exist
        // before the process starts.
        var data = Path.Combine(Path.GetTempPath(), "tmxdata-" + Path.GetRandomFileName());
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "dv.dat"), "{\"isTutorialEnabled\": false, \"type1\": 2}");
        // Cut off in the middle of an object, so the JSON cannot be parsed.
        const string broken = "{\"users\": [{\"username\": \"nurse\", \"userpassword\": \"x\"}, {\"usern";
        File.WriteAllText(Path.Combine(data, "gp.dat"), broken);
        try
        {
            using (var app = new App(env: "TELVOMEX_DATA=" + data))
            {
                app.Login();
                Assert.Equal(broken, File.ReadAllText(Path.Combine(data, "gp.dat.bad")));
                var saved = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(data, "gp.dat")));
                // The rewritten gp.dat holds a record for device 0 of TMXA whose type1 comes from
                // dv.dat.
                Assert.Equal(2, (int)saved["gadgetDict"]["A1B2C3D4E50001"]["type1"]);
            }
        }
        finally
        {
            // App deletes only its own folder, so this one is removed here, even when an assert
            // fails.
            Directory.Delete(data, true);
        }
    }
}
