using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;

// The start: loads the desktop scene (or the phone scene with --mobile), runs the player loop in real time
// and executes the commands read on standard input between frames. End of input = quit.
public static class Program
{
    public static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Scene.Build(args.Contains("--mobile"));
        var lines = new ConcurrentQueue<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                lines.Enqueue(line);
            }
            lines.Enqueue("quit");
        });
        reader.IsBackground = true;
        reader.Start();
        var commands = new Commands();
        Commands.Tick();
        while (!Player.Quitting)
        {
            while (!Player.Quitting && lines.TryDequeue(out var line))
            {
                var output = commands.Execute(line);
                if (output.Length > 0)
                {
                    Console.WriteLine(output);
                }
            }
            Commands.Tick();
        }
        Console.Out.Flush();
        Environment.Exit(0);
        return 0;
    }
}
