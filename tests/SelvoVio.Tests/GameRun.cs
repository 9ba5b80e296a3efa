using System;
using System.IO;
using UnityEngine;

namespace SelvoVio.Tests
{
    // Boots the game as the player does (Host.Boot, then frames) in a fresh config folder, and drives its input.
    public sealed class GameRun : IDisposable
    {
        readonly string config = Path.Combine(Path.GetTempPath(), "selvovio-test-" + Guid.NewGuid().ToString("N"));
        readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public GameRun()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            RecordsStore.PathOverride = null;
            RecordsStore.Forget();
            Host.Boot(typeof(GameManager).Assembly);
            Frames(2);
        }

        public GameManager Gm { get { return GameManager.Instance; } }

        public void Frames(int n) { for (int i = 0; i < n; i++) Host.Frame(); }
        public void Seconds(float s) { Frames(Mathf.RoundToInt(s * 60f)); }

        public void Press(KeyCode k) { Hold(k, 2 / 60f); }

        public void Hold(KeyCode k, float s)
        {
            Host.SetKey(k, true);
            Frames(Math.Max(1, Mathf.RoundToInt(s * 60f)));
            Host.SetKey(k, false);
        }

        public void Dispose()
        {
            Host.Shutdown();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            try { Directory.Delete(config, true); } catch (IOException) { }
        }
    }
}
