using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Точка входа: после загрузки сцены создаёт GameManager, который собирает
    /// всё сам. Если GameManager уже существует, второй не создаётся.
    /// </summary>
    public static class Bootstrap
    {
        /// <summary>
        /// This runs once after the first scene loads. The Instance check stops a second
        /// GameManager from being created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoStart()
        {
            if (GameManager.Instance != null) return;
            new GameObject("SelvoVioGame").AddComponent<GameManager>();
        }
    }
}
