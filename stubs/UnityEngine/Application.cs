// Part of the stand-in for Unity's engine: Application, Debug (the log) and PlayerPrefs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        // Where Unity's Linux player keeps a game's files; created if missing.
        public static string persistentDataPath
        {
            get
            {
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                    config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                // Only one folder sits under unity3d here, where Unity's Linux player puts a
                // company folder with a product folder inside it.
                string path = Path.Combine(config, "unity3d", "SelvoVio");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        // The player ends at the end of the frame with this exit code.
        public static void Quit()
        {
            Quit(0);
        }

        public static void Quit(int exitCode)
        {
            Host.QuitRequested = true;
            Host.ExitCode = exitCode;
        }

        internal static void Reset()
        {
            logMessageReceived = null;
            runInBackground = false;
            targetFrameRate = -1;
        }

        internal static void Log(LogType type, string message, string stackTrace)
        {
            Console.Error.WriteLine(type == LogType.Log ? message : type + ": " + message);
            if (type == LogType.Exception) Console.Error.WriteLine(stackTrace);
            LogCallback handlers = logMessageReceived;
            if (handlers != null) handlers(message, stackTrace, type);
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        // A development build: the debug keys and panels are reachable.
        public static bool isDebugBuild { get { return true; } }

        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }

        /// <summary>
        /// This is internal here, so game code cannot call it, unlike Unity's public
        /// Debug.LogException.
        /// </summary>
        internal static void LogException(Exception e)
        {
            Application.Log(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace);
        }

        static void Write(LogType type, object message)
        {
            Application.Log(type, message == null ? "Null" : message.ToString(), new System.Diagnostics.StackTrace(2, true).ToString());
        }
    }

    // Kept in a plain file under persistentDataPath: read once, written on Save and when the player quits.
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (!File.Exists(FilePath)) return values;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // kind, key, value: "f pg_volume 0.8"
                    string[] parts = line.Split(' ');
                    if (parts.Length != 3) continue;
                    if (parts[0] == "i") values[parts[1]] = int.Parse(parts[2], CultureInfo.InvariantCulture);
                    else values[parts[1]] = float.Parse(parts[2], CultureInfo.InvariantCulture);
                }
                return values;
            }
        }

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "prefs.txt"); } }

        public static float GetFloat(string key, float defaultValue)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is float ? (float)v : defaultValue;
        }

        public static int GetInt(string key, int defaultValue)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is int ? (int)v : defaultValue;
        }

        public static void SetFloat(string key, float value) { Values[key] = value; }
        public static void SetInt(string key, int value) { Values[key] = value; }

        public static void Save()
        {
            if (values == null) return;
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, object> kv in values)
                lines.Add((kv.Value is int ? "i " : "f ") + kv.Key + " " + ((IFormattable)kv.Value).ToString(null, CultureInfo.InvariantCulture));
            File.WriteAllLines(FilePath, lines);
        }

        // On quit: saved, and read again by the next boot.
        internal static void Close()
        {
            Save();
            values = null;
        }
    }
}
