/*
 * Runs the start as its own mono process and drives it through standard input, as a player would.
 * Each line the process prints is queued for WaitFor, which reads them a screen at a time, while
 * standard error collects in log to explain a failed assertion. Commands given to the constructor
 * are sent at once, so a game can begin by hosting or joining.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// A process of the start, fed through standard input as a player feeds it.
/// </summary>
public class Game : IDisposable
{
    readonly Process process;
    readonly BlockingCollection<string> output = new BlockingCollection<string>();
    public readonly StringBuilder log = new StringBuilder();

    public Game(params string[] commands)
    {
        process = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Start.exe"))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        });
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) output.Add(e.Data); };
        // This handler runs on another thread than the test, so the lock guards log while lines
        // are appended.
        process.ErrorDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Do(commands);
    }

    /// <summary>
    /// Hosts on the port, after typing the host fields given, and waits until it listens.
    /// </summary>
    public static Game Host(int port, params string[] fields)
    {
        // The port goes into the third field drawn on the menu, and any other fields are typed
        // before the click.
        Game host = new Game("type 3 " + port);
        host.Do(fields);
        host.Do("click Host");
        host.WaitFor("Connections: 0");
        return host;
    }

    public static Game Join(int port)
    {
        return new Game("type 2 " + port, "click Connect");
    }

    public void Do(params string[] commands)
    {
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    /// <summary>
    /// Shows the screen until it meets the condition, for ten seconds at most.
    /// </summary>
    public string WaitFor(Func<string, bool> condition)
    {
        string screen;
        int tries = 0;
        do
        {
            Thread.Sleep(200);
            Do("show");
            StringBuilder lines = new StringBuilder();
            string line;
            while (output.TryTake(out line, 10000) && !line.StartsWith("cursor locked")) lines.AppendLine(line);
            screen = lines.ToString();
        } while (!condition(screen) && ++tries < 50);
        Assert.True(condition(screen), screen + log);
        return screen;
    }

    public string WaitFor(string text)
    {
        return WaitFor(screen => screen.Contains(text));
    }

    public void Dispose()
    {
        // A process still running is killed first, so WaitForExit does not wait for a quit.
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
    }
}
