/*
 * Runs the game headless: Main registers the scenes, starts a background thread that reads
 * commands from standard input, then starts the engine at scene 0 and blocks in its loop. The
 * reader never touches the game directly. It posts each command as a delegate to Engine, which
 * runs it on the loop's thread.
 */
using System;
using System.Globalization;
using System.Threading;
using UnityEngine;

// The example that does Unity's part: starts at scene 0, runs the player loop in real time and turns stdin lines
// into input: "tap X Y" (normalized screen coordinates), "pause", "resume" and "quit".
public static class Program
{
    public static void Main(string[] args)
    {
        Scenes.Register();
        // Marked as a background thread so a ReadLine still waiting for input does not keep the
        // process alive once Engine.Run returns.
        Thread input = new Thread(ReadInput);
        input.IsBackground = true;
        input.Start();
        Engine.Start(0);
        Engine.Run();
    }

    static void ReadInput()
    {
        string line;
        // ReadLine returns null at the end of input, which ends this thread; the game itself keeps
        // running.
        while ((line = Console.ReadLine()) != null)
        {
            // RemoveEmptyEntries collapses repeated spaces, so "tap  0.5   0.25" still yields
            // three words.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }
            switch (words[0])
            {
                case "tap":
                    float x, y;
                    // Needs exactly three words, parsed with the invariant culture so "0.5" reads
                    // the same on every locale; a malformed tap is dropped without a message.
                    if (words.Length == 3 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    {
                        Engine.Post(delegate { Engine.Tap(x, y); });
                    }
                    break;
                case "pause":
                    Engine.Post(delegate { Engine.Pause(true); });
                    break;
                case "resume":
                    Engine.Post(delegate { Engine.Pause(false); });
                    break;
                case "quit":
                    Engine.Post(Application.Quit);
                    break;
                default:
                    // Echoes the whole original line, not just the first word.
                    Console.WriteLine("unknown command: " + line);
                    break;
            }
        }
    }
}
