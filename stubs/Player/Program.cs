// Stand-in for Unity's player: loads the game, boots it and runs frames of 1/60 s. Standard input is the
// keyboard and mouse, one command a line, read between frames (see README). The game reads its arguments
// through Environment.GetCommandLineArgs().
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        Assembly game = Assembly.Load("SelvoVio");
        if (game.GetType("SelvoVio.GameManager") == null)
        {
            Console.Error.WriteLine("The game is not in the build: SelvoVio has no GameManager.");
            return 1;
        }
        Host.Boot(game);
        bool batch = Array.IndexOf(args, "-batchmode") >= 0;
        // Without a keyboard (batch mode at a terminal) nothing is read.
        if (!batch || Console.IsInputRedirected)
        {
            string line;
            while (!Host.QuitRequested && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit")
                {
                    Host.Shutdown();
                    return 0;
                }
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try
                {
                    Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    Console.Error.WriteLine("Not a command: " + line);
                }
            }
        }
        // Without -batchmode frames run only while a command waits, presses or clicks, and stop at
        // the end of input, unlike Unity's player, which keeps running frames until it quits.
        if (batch)
            while (!Host.QuitRequested) Host.Frame();
        int code = Host.QuitRequested ? Host.ExitCode : 0;
        Host.Shutdown();
        return code;
    }

    static void Run(string[] c)
    {
        switch (c[0])
        {
            case "wait":
                Frames((int)Math.Round(Number(c[1]) * 60));
                break;
            case "press":
                Host.SetKey(Key(c[1]), true);
                Frames(2);
                Host.SetKey(Key(c[1]), false);
                Frames(1);
                break;
            case "down":
            case "up":
                Host.SetKey(Key(c[1]), c[0] == "down");
                break;
            case "mouse":
                if (c[2] != "down" && c[2] != "up") throw new FormatException();
                Host.SetMouseButton(int.Parse(c[1]), c[2] == "down");
                break;
            case "click":
                Host.MoveMouse(Number(c[1]), Number(c[2]));
                Host.SetMouseButton(0, true);
                Frames(1);
                Host.SetMouseButton(0, false);
                Frames(1);
                break;
            case "look":
                Host.Look(Number(c[1]), Number(c[2]));
                break;
            case "scroll":
                Host.Scroll(Number(c[1]));
                break;
            case "screen":
                foreach (string text in Host.ScreenText) Console.WriteLine(text);
                break;
            default:
                throw new FormatException();
        }
    }

    static void Frames(int n)
    {
        for (; n > 0 && !Host.QuitRequested; n--) Host.Frame();
    }

    static float Number(string s)
    {
        return float.Parse(s, CultureInfo.InvariantCulture);
    }

    static KeyCode Key(string name)
    {
        return Enum.Parse<KeyCode>(name);
    }
}
