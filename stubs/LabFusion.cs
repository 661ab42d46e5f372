// Stand-in for the multiplayer mod's session: whether a session runs and this player hosts it,
// both set by the host program, and the despawn of what was spawned into the session.
using System.Collections.Generic;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; set; }
        public static bool IsHost { get; set; }
    }
}

namespace LabFusion.Utilities
{
    public static class PooleeUtilities
    {
        private static readonly List<GameObject> Spawned = new();

        /// <summary>
        /// For the host: records an object as spawned into the session.
        /// </summary>
        public static void Spawn(GameObject go)
        {
            Spawned.Add(go);
        }

        /// <summary>
        /// Despawning returns an object to its pool, which leaves it inactive.
        /// </summary>
        public static void DespawnAll()
        {
            foreach (var go in Spawned) go.SetActive(false);
            Spawned.Clear();
        }
    }
}
