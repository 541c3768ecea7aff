using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The start (host/Host.exe) in its own process, driven by its commands as a user's clicks are.
public sealed class App : IDisposable
{
    // Two clusters: A (device 0 rises on channel 0, device 1 flat, cartridge out), B (a cube and a telvomex).
    public const string Devices = @"
cluster TMXA
device 0 00A1B2C3D4E50001 MX000101 132 215 87 injected
ch 0 sigmoid 1000 9000 40 3
ch 1 flat 1100
device 1 00A1B2C3D4E50002 MX000102 305 310 64 out
cluster TMXB
device 0 00A1B2C3D4E50003 MX000201 1002 120 100 injected
device 1 00A1B2C3D4E50004 MX000202 305 310 45 ready
";
    public const string Grid = "/CoreDesktop/mainMenuScreen/gridToUpdate";
    public const string Menu = "/CoreDesktop/mainMenuScreen";

    public readonly string Dir;
    readonly Process proc;
    readonly StringBuilder log = new StringBuilder();
    readonly List<string> lines = new List<string>();
    int read;

    // options: the saved options (dv.dat) a former run left, as JSON; null = a first start.
    public App(string devices = Devices, bool mobile = false, string options = null, params string[] env)
    {
        // A new folder for each App, so that runs never share data files.
        Dir = Path.Combine(Path.GetTempPath(), "tmxtest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(Path.Combine(Dir, "data"));
        if (options != null)
        {
            File.WriteAllText(Path.Combine(Dir, "data", "dv.dat"), options);
        }
        File.WriteAllText(Path.Combine(Dir, "devices.txt"), devices);
        var bin = AppDomain.CurrentDomain.BaseDirectory;
        // The working directory is Dir, so relative files of the run land there.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "Host.exe") + "\"" + (mobile ? " --mobile" : ""))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Dir,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // Every path points inside Dir, and the codes URL and SMTP point at the local host. An env
        // entry from a test overrides any of these.
        var vars = new Dictionary<string, string>
        {
            ["TELVOMEX_DATA"] = Data,
            ["TELVOMEX_TEMP"] = Path.Combine(Dir, "temp"),
            ["TELVOMEX_DEVICES"] = Path.Combine(Dir, "devices.txt"),
            ["TELVOMEX_POINT_SECONDS"] = "0.02",
            ["TELVOMEX_CODES_URL"] = "http://127.0.0.1:9/codes.json",
            ["TELVOMEX_SMTP"] = "127.0.0.1:9",
            ["TELVOMEX_BROWSE"] = Path.Combine(Dir, "browse"),
        };
        foreach (var e in env)
        {
            // Each entry needs an '='. The split is at the first one, so a value may contain more.
            var i = e.IndexOf('=');
            vars[e.Substring(0, i)] = e.Substring(i + 1);
        }
        foreach (var kv in vars)
        {
            psi.EnvironmentVariables[kv.Key] = kv.Value;
        }
        proc = new Process { StartInfo = psi };
        // Both streams go into the log, but only stdout lines are replies that Do reads.
        proc.OutputDataReceived += (s, e) => Add(e.Data, true);
        proc.ErrorDataReceived += (s, e) => Add(e.Data, false);
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
    }

    public string Data
    {
        get { return Path.Combine(Dir, "data"); }
    }

    public string Log
    {
        // Add appends from the reader threads, so reads take the same lock.
        get { lock (lines) return log.ToString(); }
    }

    void Add(string line, bool isOut)
    {
        // A null line marks the end of the stream.
        if (line == null)
        {
            return;
        }
        lock (lines)
        {
            log.AppendLine(line);
            if (isOut)
            {
                lines.Add(line);
            }
            // Wakes a Do that is waiting for its reply.
            Monitor.PulseAll(lines);
        }
    }

    // Runs one command; returns what it printed (and what other threads printed meanwhile).
    public string Do(string command, bool mayFail = false)
    {
        // Lines that arrive before the lock is taken stay in the list. read is where the last Do
        // stopped, so no reply is lost.
        proc.StandardInput.WriteLine(command);
        proc.StandardInput.Flush();
        var sb = new StringBuilder();
        var end = DateTime.UtcNow.AddSeconds(60);
        lock (lines)
        {
            while (true)
            {
                while (read < lines.Count)
                {
                    var l = lines[read++];
                    sb.AppendLine(l);
                    // A line starting with "> " ends the reply, and everything printed before it
                    // is returned with it.
                    if (l.StartsWith("> "))
                    {
                        if (l.StartsWith("> error") && !mayFail)
                        {
                            throw new Exception(command + " -> " + l + "\n" + log);
                        }
                        return sb.ToString();
                    }
                }
                // Fails with the whole log when the process has exited or 60 s pass without a
                // reply.
                if (proc.HasExited || DateTime.UtcNow > end)
                {
                    throw new Exception(command + ": no reply\n" + log);
                }
                // Waits at most 200 ms, so exit and timeout are checked again even when no line
                // comes.
                Monitor.Wait(lines, 200);
            }
        }
    }

    public string Call(string path, string member, params string[] args)
    {
        return Do("call " + path + " " + member + string.Concat(args.Select(a => " \"" + a + "\"")));
    }

    public void Set(string path, string member, string value)
    {
        Do("set " + path + " " + member + " " + value);
    }

    public string Show(string path)
    {
        return Do("show " + path);
    }

    public void Wait(double seconds)
    {
        // Invariant culture, so 0.15 is sent as "0.15" and never "0,15".
        Do("wait " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    // Lets the player run until check() holds; fails after the timeout.
    public void Until(Func<bool> check, string what, double timeout = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(timeout);
        // The check runs first, so a condition that already holds costs no wait. Between tries the
        // player runs 0.2 s.
        while (!check())
        {
            if (DateTime.UtcNow > end)
            {
                throw new Exception("timed out waiting for " + what + "\n" + Log);
            }
            Wait(0.2);
        }
    }

    // Shows path until its text matches pattern; returns the match.
    public Match ShowUntil(string path, string pattern, double timeout = 15)
    {
        Match m = null;
        // m keeps the match of the last Show.
        Until(() => (m = Regex.Match(Show(path), pattern)).Success, pattern + " in " + path, timeout);
        return m;
    }

    // One line of a show: the object named name directly under the shown path (or deeper, first match).
    public static string Line(string shown, string name)
    {
        // The name must be followed by a space or the line end, so "grid" does not match
        // "gridToUpdate". With no match the result is "".
        return shown.Split('\n').FirstOrDefault(l => Regex.IsMatch(l, @"^\s*" + Regex.Escape(name) + @"( |$)")) ?? "";
    }

    // Whether the object named name in a show is active; fails when the show has no such object.
    public static bool Active(string shown, string name)
    {
        var l = Line(shown, name);
        Assert.True(l != "", name + " not in\n" + shown);
        // A show marks an inactive object with "[off]".
        return !l.Contains("[off]");
    }

    // What a call of a method with a result answers (its "> " line).
    public string Value(string path, string member, params string[] args)
    {
        // Drops the "> " from the last line.
        return Call(path, member, args).TrimEnd().Split('\n').Last().Substring(2);
    }

    public string Gadget(int column, int row)
    {
        // Two digits each: column 3, row 1 gives ".../03/grid/01".
        return Grid + "/" + column.ToString("D2") + "/grid/" + row.ToString("D2");
    }

    // Disclaimer, then login as Admin; waits until the first described device is shown online.
    public void Login(string user = "Admin", string password = "")
    {
        Wait(0.3);
        Call("/CoreDesktop", "CoreDesktop.ClickedFirstScreen");
        Set("/CoreDesktop/loginScreen/login", "UIInput.value", user);
        Set("/CoreDesktop/loginScreen/password", "UIInput.value", password);
        Call("/CoreDesktop", "UsersManagementDesktop.ClickedLogin");
        ShowUntil(Gadget(0, 0) + "/txt", "text=\"(Available|Ready)\"");
    }

    public const string Distribution = "/CoreDesktop/optionsScreen/manualDistributionTab";

    // Options: automatic placement off, then the manual distribution screen with both described clusters unplaced.
    public void OpenManualDistribution()
    {
        Call("/CoreDesktop", "CoreDesktop.ShowOptions");
        Set("/CoreDesktop/optionsScreen/autoDistrib", "UIToggle.value", "false");
        Call("/CoreDesktop", "OptionsDesktop.ClickedToggleButton");
        Call("/CoreDesktop", "OptionsDesktop.ClickedManualDictribution");
        // Entry 01 in the bottom grid means both clusters are listed there.
        ShowUntil(Distribution + "/bottomGrid 1", @"\n  01 \{");
    }

    // The saved layout (gp.dat): "uid cluster column.position" a placed device.
    public string[] Layout()
    {
        // The NULs are trimmed from master_uid, and the sort makes the file's order irrelevant.
        // Example: "A1B2C3D4E50001 TMXA 0.0".
        return Newtonsoft.Json.Linq.JObject.Parse(Read("gp.dat"))["assignedGadgets"]
            .Select(g => g["uid"] + " " + ((string)g["master_uid"]).TrimEnd('\0') + " " + g["clusterPosition"] + "." + g["positionInCluster"])
            .OrderBy(x => x).ToArray();
    }

    public const string Wizard = "/CoreDesktop/newProfileScreen/wizardSlides";
    public const string NoTutorial = "{\"isTutorialEnabled\": false}";

    public string Results
    {
        get { return Path.Combine(Dir, "browse"); }
    }

    // Save folder chosen in the folder browser, device (column, row) selected, wizard: code, sample name, confirm.
    public void NewTest(int column, int row, string code, string name)
    {
        Call("/CoreDesktop", "SetFolderDesktop.ClickedSet");
        Call(Gadget(column, row), "GadgetElement.Clicked");
        Call("/CoreDesktop", "CoreDesktop.ShowNewTest");
        Set(Wizard + "/code/inputField", "UIInput.value", code);
        Call(Wizard + "/code", "WizardInputCodeController.Clicked");
        Wait(0.15);
        Set(Wizard + "/name/inputField", "UIInput.value", name);
        Call(Wizard + "/name", "WizardInputNameController.Clicked");
        Wait(0.15);
        Call("/CoreDesktop", "NewtestDesktop.ClickedNext");
        ShowUntil(Gadget(column, row) + "/txt", "text=\"Ready\"");
    }

    // A whole test on device (column, row): wizard, Start all, measured to the end and saved.
    public string FinishedTest(int column, int row, string name)
    {
        NewTest(column, row, "0011", name);
        Call("/CoreDesktop/clusterStartStop", "ClusterStartStop.ClickedStartAll");
        ShowUntil(Gadget(column, row) + "/txt", "Completed");
        string csv = null;
        Until(() => (csv = ResultFiles().FirstOrDefault(f => f.Contains("_" + name + "_"))) != null, "the saved test");
        return csv;
    }

    public string[] ResultFiles(string pattern = "*.csv")
    {
        // An empty array when nothing was saved yet. Subfolders are searched too.
        return Directory.Exists(Results) ? Directory.GetFiles(Results, pattern, SearchOption.AllDirectories) : new string[0];
    }

    public string Read(string name)
    {
        return File.ReadAllText(Path.Combine(Data, name));
    }

    public void Dispose()
    {
        // Sends quit and closes stdin, then kills the process if it has not exited after 5 s.
        // Errors are swallowed so Dispose never throws and the folder delete is still tried.
        try
        {
            if (!proc.HasExited)
            {
                proc.StandardInput.WriteLine("quit");
                proc.StandardInput.Close();
                if (!proc.WaitForExit(5000))
                {
                    proc.Kill();
                }
            }
        }
        catch (Exception)
        {
        }
        try
        {
            Directory.Delete(Dir, true);
        }
        catch (Exception)
        {
        }
    }
}
