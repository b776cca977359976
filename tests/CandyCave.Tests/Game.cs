using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the game's scenes as host/ does and drives them with the engine stand-in's step.
public static class Game
{
    /// <summary>
    /// Scenes are registered once, before any test starts a scene.
    /// </summary>
    static Game()
    {
        Scenes.Register();
    }

    public static string NewDataDir()
    {
        // A new GUID folder per start keeps saved data from carrying over between tests, unless a
        // folder is passed back.
        string dir = Path.Combine(Path.GetTempPath(), "cc-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // A fresh start of the game at a scene, with its data in dir (a new folder unless given).
    public static string Start(int scene, string dir = null)
    {
        dir = dir ?? NewDataDir();
        // The order matters: the old scene is cleared before the data path is set and the new
        // scene starts.
        Engine.Reset();
        Environment.SetEnvironmentVariable("CANDYCAVE_DATA", dir);
        CandyCave.persistentDataPath = dir;
        // Cleared so that StartCave waits for this start's connection, not a flag left by the
        // previous test.
        CandyCave.connected = false;
        Engine.Start(scene);
        return dir;
    }

    // Starts the cave and waits until Garden has chosen its authority and built the level.
    public static string StartCave(string dir = null, bool realTime = false)
    {
        dir = Start(1, dir);
        Assert.True(Until(() => CandyCave.connected, 10, realTime), "the cave did not start");
        return dir;
    }

    public static void Run(float seconds, bool realTime = false)
    {
        // The condition never holds, so the full time is stepped.
        Until(() => false, seconds, realTime);
    }

    // Steps frames of 1/60 s (in real time when asked, for the network) until the condition holds.
    public static bool Until(Func<bool> condition, float seconds, bool realTime = false)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // About seconds × 60 frames. Summing 1/60f can drift, so the count may be one off.
        for (float t = 0; t < seconds; t += 1 / 60f)
        {
            if (condition())
            {
                return true;
            }
            Engine.Step(1 / 60f);
            if (realTime)
            {
                // t is game time. When it runs ahead of the wall clock, the loop sleeps to match.
                // At t = 0.5 with 300 ms elapsed it sleeps 200 ms. A slow run is never caught up.
                int behind = (int)(t * 1000 - watch.ElapsedMilliseconds);
                if (behind > 0)
                {
                    Thread.Sleep(behind);
                }
            }
        }
        // A last check, so a condition met by the final step still counts.
        return condition();
    }

    // A tap at the element's centre, which lies on the screen.
    public static void Tap(GUIElement element)
    {
        // Positions are screen fractions, so a tap outside 0–1 could hit nothing.
        Assert.InRange(element.position.x, 0f, 1f);
        Assert.InRange(element.position.y, 0f, 1f);
        Engine.Tap(element.position.x, element.position.y);
        Run(0.1f);
    }

    // Captures what the game prints while an action runs.
    public static string Output(Action action)
    {
        // Console.Out is process-wide. It is put back in finally even if the action throws.
        TextWriter old = Console.Out;
        StringWriter writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(old);
        }
        return writer.ToString();
    }
}

// A second instance of the game: the host example in its own process, reading stdin and printing its log.
public sealed class HostProcess : IDisposable
{
    readonly Process process;
    readonly List<string> lines = new List<string>();

    public HostProcess(string dataDir, Dictionary<string, string> env = null)
    {
        // Runs host.dll from the test output folder in a separate dotnet process.
        ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "host.dll"));
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.Environment["CANDYCAVE_DATA"] = dataDir;
        if (env != null)
        {
            foreach (KeyValuePair<string, string> pair in env)
            {
                info.Environment[pair.Key] = pair.Value;
            }
        }
        process = Process.Start(info);
        // These handlers run on other threads, hence the lock. Null data marks the end of a
        // stream.
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) { lock (lines) { lines.Add(e.Data); } } };
        process.ErrorDataReceived += (sender, e) => { if (e.Data != null) { lock (lines) { lines.Add(e.Data); } } };
        // Reading starts only after the handlers are attached.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// True once any line so far contains the text. The log keeps growing while the process runs.
    /// </summary>
    public bool Printed(string text)
    {
        lock (lines)
        {
            return lines.Exists(l => l.Contains(text));
        }
    }

    public string Log
    {
        get { lock (lines) { return string.Join("\n", lines); } }
    }

    public void Send(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    public bool Exited(int milliseconds)
    {
        return process.WaitForExit(milliseconds);
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            // The process may exit between the check and the write, closing stdin.
            try { Send("quit"); } catch (IOException) { }
            if (!process.WaitForExit(5000))
            {
                // Kill(true) also ends any child processes.
                process.Kill(true);
            }
        }
        process.Dispose();
    }
}
