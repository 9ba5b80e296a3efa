namespace SelvoVio
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Хранилище Света, закупоренное печатью (Growth). Внутри — задача из зеркал и линзы:
    /// зеркала надо повернуть в положения Solution, чтобы луч дошёл до цели.
    /// </summary>
    public sealed class LightVault
    {
        public int Tier;
        public Vector3 Center, Gate;
        public Vector3 Stand;
        public readonly List<LightOptic> Mirrors = new List<LightOptic>();
        public readonly List<int> Solution = new List<int>();
        public LightOptic Lens;
        public Vector3 StandAim;
        public Growth Seal;

        /// <summary>
        /// A vault with no seal at all counts as opened.
        /// </summary>
        public bool Opened => Seal == null || Seal.Dead;
    }

    /// <summary>Свечение хранилища: горит, пока печать на месте.</summary>
    public sealed class VaultGlow : MonoBehaviour
    {
        public Material Halo;
        public Growth Seal;
        [System.NonSerialized] public LightVault Vault;

        private float phase;
        private int bornFrame = -1;
        private bool checkedSolvable;

        void Update()
        {
            // The birth frame is recorded on the first Update, not at creation. Example: born in
            // frame 10, checked in frame 12.
            if (bornFrame < 0) bornFrame = Time.frameCount;
            // Разрешимость задачи проверяется один раз, через кадр после появления:
            // предупреждение отличает сорванную сборку уровня от ошибки игрока.
            if (!checkedSolvable && Time.frameCount > bornFrame + 1)
            {
                checkedSolvable = true;
                // The check is marked done even when Vault is null, so it is never retried.
                if (Vault != null && !LevelBuilder.VaultSolvable(Vault))
                    Debug.LogWarning("[SelvoVio] Light vault of tier " + Vault.Tier + " is not solvable");
            }
            // The solvability check comes before this return, so it runs even for a glow without a
            // halo.
            if (Halo == null) return;
            var gm = GameManager.Instance;
            bool glowing = gm && gm.State == GameState.Playing && Seal && !Seal.Dead;
            phase += Time.deltaTime;
            // While the seal holds, alpha swings between 0.18 and 0.34; otherwise it is 0.
            Halo.SetColor("_Color", new Color(1f, 0.82f, 0.45f, glowing ? 0.26f + 0.08f * Mathf.Sin(phase * 1.7f) : 0f));
        }
    }
}
