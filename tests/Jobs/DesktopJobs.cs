using System.IO;
using Xunit;

// One test a job of the desktop program (JOBS.md D1-D17), each in a fresh start with its own data folder.
public class DesktopJobs
{
    const string Core = "/CoreDesktop";

    [Fact]
    public void D1_DisclaimerLoginMainMenuAndBack()
    {
        using (var app = new App())
        {
            app.Wait(0.3);
            Assert.True(App.Active(app.Show(Core + "/zeroScreen"), "zeroScreen"));
            app.Call(Core, "CoreDesktop.ClickedFirstScreen");
            Assert.True(App.Active(app.Show(Core + "/loginScreen"), "loginScreen"));
            app.Set(Core + "/loginScreen/login", "UIInput.value", "Admin");
            app.Call(Core, "UsersManagementDesktop.ClickedLogin");
            Assert.True(App.Active(app.Show(App.Menu), "mainMenuScreen"));
            Assert.False(App.Active(app.Show(Core + "/loginScreen"), "loginScreen"));
            app.ShowUntil(App.Menu + "/connectionLabel", "Connected: 2");
            app.Call(Core, "CoreDesktop.BackToLogin");
            var login = app.Show(Core + "/loginScreen");
            Assert.True(App.Active(login, "loginScreen"));
            Assert.Contains("login {UIInput} value=\"\"", login);
        }
    }

    [Fact]
    public void D2_ClusterGridShowsDevicesAndFollowsChanges()
    {
        using (var app = new App())
        {
            app.Login();
            Assert.Contains("text=\"Available\"", app.Show(app.Gadget(0, 0) + "/txt"));
            Assert.False(App.Active(app.Show(app.Gadget(0, 0)), "cartridgeSign"));
            Assert.True(App.Active(app.Show(app.Gadget(0, 1)), "cartridgeSign"));
            app.ShowUntil(app.Gadget(1, 1) + "/txt", "text=\"Available\"");
            Assert.Contains("text=\"Offline\"", app.Show(app.Gadget(0, 2) + "/txt"));
            File.WriteAllText(Path.Combine(app.Dir, "devices.txt"), App.Devices.Substring(0, App.Devices.IndexOf("cluster TMXB")));
            app.ShowUntil(app.Gadget(1, 0) + "/txt", "text=\"Offline\"");
            app.ShowUntil(App.Menu + "/connectionLabel", "Connected: 1");
        }
    }
}
