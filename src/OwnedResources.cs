using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// One owner for generated resources. Destroying this component destroys every
    /// object kept with it (Textures, Materials, Meshes and the like).
    /// Cached AudioClips live in ProcAudio and are released there separately.
    /// Generation still lives with the subsystem; only destruction is shared.
    /// </summary>
    public sealed class OwnedResources : MonoBehaviour
    {
        readonly List<Object> owned = new List<Object>();

        /// <summary>
        /// The component is added only on first use, and a null resource returns before that. The
        /// owner must not be null.
        /// </summary>
        public static T Keep<T>(GameObject owner, T resource) where T : Object
        {
            if (resource == null) return resource;
            var bag = owner.GetComponent<OwnedResources>();
            if (bag == null) bag = owner.AddComponent<OwnedResources>();
            // Each resource is kept once.
            if (!bag.owned.Contains(resource)) bag.owned.Add(resource);
            return resource;
        }

        void OnDestroy()
        {
            // Entries already destroyed elsewhere compare equal to null and are skipped.
            for (int i = 0; i < owned.Count; i++)
                if (owned[i] != null) Destroy(owned[i]);
            owned.Clear();
        }
    }
}
