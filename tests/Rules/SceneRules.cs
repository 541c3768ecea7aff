using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

// One logged-in desktop start shared by the rule tables below (each case leaves the scene usable).
public sealed class LoggedIn : IDisposable
{
    /// <summary>
    /// IClassFixture builds this once for the whole SceneRules class and disposes it after the last
    /// case, so one process serves all cases.
    /// </summary>
    public readonly App App = new App(options: App.NoTutorial);

    public LoggedIn()
    {
        App.Login();
    }

    // Opens the new-test wizard on the first device, selected alone (as the button needs it).
    public void NewTest()
    {
        App.ShowUntil(App.Gadget(0, 0) + "/txt", "text=\"(Available|Ready)\"");
        // Earlier cases may have left other devices selected, so all are deselected first.
        App.Call("/CoreDesktop/clusterSelectorTool", "ClusterSelectorTool.DeselectAll");
        App.Call(App.Gadget(0, 0), "GadgetElement.Clicked");
        App.Call("/CoreDesktop", "CoreDesktop.ShowNewTest");
    }

    public JObject Saved(string file)
    {
        return JObject.Parse(App.Read(file));
    }

    public void Dispose()
    {
        App.Dispose();
    }
}

public class SceneRules : IClassFixture<LoggedIn>
{
    const string Core = "/CoreDesktop";
    const string Options = "/CoreDesktop/optionsScreen";
    const string Users = "/CoreDesktop/optionsScreen/usersTab";
    readonly LoggedIn scene;
    readonly App app;

    public SceneRules(LoggedIn scene)
    {
        this.scene = scene;
        app = scene.App;
    }

    // WizardCodeParser through the code slide: a code it accepts moves on to the sample name.
    [Theory]
    [InlineData("0011", true)]                   // short code from the code table
    [InlineData("9999", false)]                  // short code not in the table
    [InlineData("1200010304020407", true)]       // long code, check digit = last digit of the sum
    [InlineData("1200010304020408", false)]      // wrong check digit
    [InlineData("12000103040204079999", true)]   // longer: the first 16 digits count
    [InlineData("120001030402040", false)]       // neither 4 nor 16 digits
    [InlineData("12A0010304020407", false)]      // not a digit
    [InlineData("1200100304020407", false)]      // check digit right, channel pair 10 not a channel
    public void CodeParser(string code, bool accepted)
    {
        scene.NewTest();
        app.Set(App.Wizard + "/code/inputField", "UIInput.value", code);
        app.Call(App.Wizard + "/code", "WizardInputCodeController.Clicked");
        var slides = app.Show(App.Wizard);
        // Only an accepted code moves on to the name slide and leaves the debug text empty.
        Assert.Equal(accepted, App.Active(slides, "name"));
        Assert.Equal(accepted, app.Show(Core + "/newProfileScreen/debugText").Contains("text=\"\""));
        // Closed after every case so that the next one starts the wizard afresh.
        app.Call(Core, "NewtestDesktop.ClickedClose");
    }

    // OptionsDesktop.ClickedCloseSaveData keeps the saved values in range.
    [Theory]
    [InlineData("ampTime", "10", 30)]
    [InlineData("ampTime", "95", 90)]
    [InlineData("ampTime", "45", 45)]
    [InlineData("numClusters", "0", 12)]
    [InlineData("numClusters", "20", 12)]
    [InlineData("numClusters", "3", 3)]
    [InlineData("treshhold", "0", 1)]
    [InlineData("ng_multiplier", "-2", 1)]
    [InlineData("ng_multiplier", "", 1)]          // left empty: the saved value stays
    public void OptionsClamps(string input, string value, int expected)
    {
        app.Call(Core, "CoreDesktop.ShowOptions");
        foreach (var f in new[] { "treshhold", "ampTime", "ng_multiplier", "numClusters" })
        {
            // The other fields get in-range values (treshhold 120, ampTime 40, numClusters 12,
            // ng_multiplier 1), so only the field under test is out of range. ampTime is held
            // within 30 to 90.
            app.Set(Options + "/" + f, "UIInput.value", f == input ? value : f == "treshhold" ? "120" : f == "ampTime" ? "40" : f == "numClusters" ? "12" : "1");
        }
        app.Call(Core, "OptionsDesktop.ClickedCloseSaveData");
        // dv.dat is read from disk, so the check is on the saved value, not on the input field.
        Assert.Equal(expected, (int)scene.Saved("dv.dat")[input]);
    }

    // NewUserController / OptionsUsers: what an added user needs, and who cannot be deleted.
    [Theory]
    [InlineData("", "pw", "empty login or password")]
    [InlineData("nurse", "", "empty login or password")]
    [InlineData("Admin", "pw", "user already exists")]
    [InlineData("doctor", "pw", null)]
    public void AddUser(string login, string password, string errorKey)
    {
        // The language is fixed so that Localization.Get gives the texts the label is compared
        // against.
        Localization.language = "English";
        app.Call(Core, "OptionsDesktop.ShowUsers");
        app.Call(Core, "OptionsUsers.ShowAddUser");
        app.Set(Users + "/login", "UIInput.value", login);
        app.Set(Users + "/password", "UIInput.value", password);
        app.Call(Core, "OptionsUsers.ClickedApply");
        var users = (JArray)scene.Saved("gp.dat")["users"];
        var error = app.Show(Users + "/errorTween");
        if (errorKey == null)
        {
            // The file stores the MD5 hash of the password, not the password.
            Assert.Contains(users, u => (string)u["username"] == login && (string)u["userpassword"] == TelvomexUtils.GetMd5Hash(password));
            Assert.Contains("text=\"\"", error);
        }
        else
        {
            Assert.Contains("text=\"" + Localization.Get(errorKey) + "\"", error);
            Assert.DoesNotContain("text=\"\"", error);
            // A refused login is never added. Admin is excluded here because it exists already,
            // and it must stay a single entry.
            Assert.DoesNotContain(users, u => (string)u["username"] == login && login != "Admin");
            Assert.Single(users, u => (string)u["username"] == "Admin");
        }
    }

    [Fact]
    public void AdminCannotBeDeleted()
    {
        app.Call(Core, "OptionsDesktop.ShowUsers");
        // Delete on the first row, Admin, must not open the confirmation panel.
        app.Call(Users + "/grid/0", "UserPlaskController.ClickedDelete");
        Assert.False(App.Active(app.Show(Users + "/panelDelete"), "panelDelete"));
    }

    // Manual mode: no code slide; the code is built from the options (threshold, time), its check digit not checked.
    [Fact]
    public void ManualModeBuildsTheCodeFromOptions()
    {
        app.Call(Core, "CoreDesktop.ShowOptions");
        app.Set(Options + "/treshhold", "UIInput.value", "77");
        app.Set(Options + "/ampTime", "UIInput.value", "35");
        app.Set(Options + "/ng_multiplier", "UIInput.value", "1");
        app.Set(Options + "/numClusters", "UIInput.value", "12");
        app.Call(Core, "OptionsDesktop.ClickedCloseSaveData");
        app.Set(Options + "/isManualMode", "UIToggle.value", "true");
        app.Call(Core, "OptionsDesktop.ClickedToggleDisButton");
        try
        {
            scene.NewTest();
            Assert.True(App.Active(app.Show(App.Wizard), "name"));
            // The short waits let the next slide become active before it is filled.
            app.Wait(0.15);
            app.Set(App.Wizard + "/name/inputField", "UIInput.value", "M1");
            app.Call(App.Wizard + "/name", "WizardInputNameController.Clicked");
            app.Wait(0.15);
            var confirm = app.Show(App.Wizard + "/confirm");
            // The confirm slide shows the threshold and the time taken from the options: 77 and
            // 35.
            Assert.Contains("treshhold {UILabel} text=\"77\"", confirm);
            Assert.Contains("timer {UILabel} text=\"35\"", confirm);
        }
        finally
        {
            // The scene is shared with the other cases, so manual mode is switched off again even
            // after a failure.
            app.Call(Core, "NewtestDesktop.ClickedClose");
            app.Set(Options + "/isManualMode", "UIToggle.value", "false");
            app.Call(Core, "OptionsDesktop.ClickedToggleDisButton");
        }
    }
}
