using System;
using System.IO;
using UnityEngine;

namespace SelvoVio.Tests
{
    // Boots the game as the player does (Host.Boot, then frames) in a fresh config folder, and drives its input.
    public sealed class GameRun : IDisposable
    {
        readonly string config;
        readonly bool ownConfig;
        readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        // configFolder: boot in this folder instead, as the game started again on the same machine; the caller removes it.
        public GameRun(string configFolder = null)
        {
            ownConfig = configFolder == null;
            config = ownConfig ? Path.Combine(Path.GetTempPath(), "selvovio-test-" + Guid.NewGuid().ToString("N")) : configFolder;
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

        // From the title menu: a classic run (Enter) with its intro skipped (Space), as a player starts one.
        public void StartClassic()
        {
            Seconds(1.5f);
            Press(KeyCode.Return);
            Seconds(1.2f);
            Press(KeyCode.Space);
            Seconds(1f);
        }

        // Stands the hero at stand looking at aim: the yaw by a teleport, the pitch with the mouse.
        public void Face(Vector3 stand, Vector3 aim)
        {
            stand.y = .1f;
            Vector3 toward = aim - stand;
            Gm.Player.TeleportTo(stand, Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg);
            Vector3 offset = aim - Gm.Player.Cam.transform.position;
            float pitch = -Mathf.Atan2(offset.y, new Vector2(offset.x, offset.z).magnitude) * Mathf.Rad2Deg;
            Host.Look(0f, -pitch / Gm.Player.MouseSens * (GameSettings.InvertY ? -1f : 1f));
            Frames(2);
        }

        public void Dispose()
        {
            Host.Shutdown();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            if (ownConfig) try { Directory.Delete(config, true); } catch (IOException) { }
        }
    }
}
