using System;
using System.IO;
using System.Reflection;
using System.Threading;
using TelvoMex;

// The device stand-in loaded into the test process: one description file for the whole run.
public static class Device
{
    /// <summary>
    /// The random suffix keeps concurrent runs from sharing one description file.
    /// </summary>
    public static readonly string File = Path.Combine(Path.GetTempPath(), "tmxtest-devices-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
    public const string Text = @"
cluster UNIT1
device 0 00C0FFEE00000001 MXU00001 132 215 77 injected
ch 0 sigmoid 1000 9000 20 2
ch 2 flat 1234
device 1 00C0FFEE00000002 MXU00002 1002 120 50 ready
fail 5 1234
cluster UNIT2
device 3 00C0FFEE00000003 MXU00003 305 310 64 ready
";

    /// <summary>
    /// Runs before the first use of Device, so the file and both variables are in place before Open
    /// creates anything.
    /// </summary>
    static Device()
    {
        System.IO.File.WriteAllText(File, Text);
        Environment.SetEnvironmentVariable("TELVOMEX_DEVICES", File);
        Environment.SetEnvironmentVariable("TELVOMEX_POINT_SECONDS", "0.01");
    }

    // As the program starts: list the clusters, enumerate each (a changed cluster answers only after that).
    public static TelvoMexMobile Open(ITransacter transacter = null)
    {
        var lp = new TelvoMexMobile { Transacter = transacter ?? new TransacterHidapi() };
        lp.GetClusters(out var serials);
        foreach (var s in serials)
        {
            lp.Enumerate(At(s, 0), out _, out _);
        }
        return lp;
    }

    public static SAddress At(string cluster, byte address)
    {
        return new SAddress { sSerial = cluster, nAddress = address };
    }

    // Rewrites the description (the stand-in reloads it when it changes).
    public static void Describe(string text)
    {
        // The pause makes this write land at a later time than the last one, so the change is
        // noticed.
        Thread.Sleep(20);
        System.IO.File.WriteAllText(File, text);
    }

    // TelvoMexMobile's own transaction with a raw command byte (no public call sends an unknown one).
    public static int Raw(TelvoMexMobile lp, SAddress adr, byte command)
    {
        var t = typeof(TelvoMexMobile);
        var write = (byte[])t.GetField("_abWrite", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lp);
        // Leftover bytes are cleared and the count set to one, so only the given byte goes out.
        Array.Clear(write, 0, write.Length);
        write[0] = command;
        t.GetField("_cntWrite", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(lp, 1);
        return (int)t.GetMethod("Transact", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lp, new object[] { adr, 0u });
    }

    /// <summary>
    /// Polls every 20 ms and throws TimeoutException if the check is still false past the deadline.
    /// </summary>
    public static void Until(Func<bool> check, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!check())
        {
            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException();
            }
            Thread.Sleep(20);
        }
    }
}
