using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

public static class Rules
{
    // The CSV reader reports through the scene's CoreDesktop; a bare one stands for it in the test process.
    public static void BareCore()
    {
        // Created only once; later calls reuse the core already set.
        if (CoreDesktop.Self == null)
        {
            var core = new GameObject("core").AddComponent<CoreDesktop>();
            typeof(CoreDesktop).GetField("_self", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, core);
        }
    }

    // A results CSV read back by the project's reader (Samples), as the program loads it.
    public static TelvoMex.Sample ReadSample(string csv)
    {
        BareCore();
        var samples = TelvoMex.Samples.Instance;
        samples.FilePath = csv;
        Assert.True(samples.Deserialize());
        // Single fails unless the CSV holds exactly one sample; Clear then empties the shared
        // instance for the next read.
        var sample = samples.Instances.Single();
        samples.Clear();
        return sample;
    }
}

// The codes URL: answers every GET with one JSON text and counts the requests.
public sealed class CodeServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly string Url;
    public int Requests;

    public CodeServer(string json)
    {
        // The port is 20000 to 59999; Start throws if it is already taken.
        var port = new Random().Next(20000, 60000);
        Url = "http://127.0.0.1:" + port + "/codes.json";
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            try
            {
                // Close in Dispose makes GetContext throw, which ends this loop through the empty
                // catch.
                while (true)
                {
                    var ctx = listener.GetContext();
                    // Incremented on the listener thread while tests read it, hence Interlocked.
                    Interlocked.Increment(ref Requests);
                    var bytes = Encoding.UTF8.GetBytes(json);
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception)
            {
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        listener.Close();
    }
}
