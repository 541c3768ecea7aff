using System.IO;
using System.Linq;
using Xunit;

// Branches of the desktop jobs the job tests do not take: a device error (D7), autoload off (D12).
public class ErrorPaths
{
    [Fact]
    public void DeviceErrorWritesErrorLogAndSendsMail()
    {
        var devices = App.Devices.Replace("ch 1 flat 1100", "ch 1 flat 1100\nfail 10 77");
        using (var app = new App(devices, options: App.NoTutorial))
        {
            app.Login();
            app.NewTest(0, 0, "0011", "E7");
            app.Call("/CoreDesktop/clusterStartStop", "ClusterStartStop.ClickedStartAll");
            app.ShowUntil(app.Gadget(0, 0) + "/txt", "Error");
            app.Until(() => app.Log.Contains("Error mail"), "the error mail");
            var log = Directory.GetFiles(Path.Combine(app.Data, "logs")).Single();
            Assert.Contains("uLastError = 4D", File.ReadAllText(log));
        }
    }

    [Fact]
    public void CodeTableAutoloadOffDownloadsNothing()
    {
        using (var server = new CodeServer("{\"version\":\"99\"}"))
        using (var app = new App(options: "{\"isAutoloadSuspended\": true}", env: "TELVOMEX_CODES_URL=" + server.Url))
        {
            app.Login();
            app.Wait(1);
            Assert.Equal(0, server.Requests);
            Assert.False(File.Exists(Path.Combine(app.Data, "codes.dat")));
        }
    }
}
