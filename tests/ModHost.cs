using System.IO;
using BoneLib.BoneMenu;
using FusOpt;
using LabFusion.Network;
using MelonLoader;
using UnityEngine;
using Xunit;

// The mod, its preferences, the scene, the menu and the clock are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FusOpt.Tests
{
    /// <summary>
    /// Does the game's part for a test: an empty scene with the player's head at the origin, the
    /// mod loaded as the loader loads it, frames, and presses on the mod's menu page.
    /// </summary>
    internal static class ModHost
    {
        public const float Frame = 1f / 64f;

        public static Core Start(bool keepPreferences = false)
        {
            if (!keepPreferences && File.Exists(MelonPreferences.FilePath))
            {
                File.Delete(MelonPreferences.FilePath);
            }

            Object.ClearScene();
            BoneLib.Player.Head = new GameObject("Head").transform;
            NetworkInfo.HasServer = false;
            NetworkInfo.IsHost = false;
            Time.unscaledTime = 0f;
            Time.unscaledDeltaTime = Frame;
            return (Core)MelonMod.Load(typeof(Core).Assembly);
        }

        public static StringWriter CaptureLog()
        {
            var log = new StringWriter();
            System.Console.SetOut(log);
            return log;
        }

        public static void Run(Core core, float seconds, float frame = Frame)
        {
            for (var t = 0f; t < seconds; t += frame)
            {
                Time.unscaledDeltaTime = frame;
                Time.unscaledTime += frame;
                core.OnUpdate();
            }
        }

        /// <summary>
        /// A prop at distance x from the origin: a body with one renderer.
        /// </summary>
        public static GameObject Prop(float x, string name = "Prop")
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, 0f);
            go.AddComponent<Rigidbody>();
            go.AddComponent<Renderer>();
            return go;
        }

        /// <summary>
        /// Makes this player the session's host, with one prop spawned into the session.
        /// </summary>
        public static GameObject HostWithSpawnedProp()
        {
            NetworkInfo.HasServer = true;
            NetworkInfo.IsHost = true;
            var prop = Prop(5f);
            LabFusion.Utilities.PooleeUtilities.Spawn(prop);
            return prop;
        }

        public static bool Hidden(GameObject prop)
        {
            return !prop.GetComponentsInChildren<Renderer>(true)[0].enabled;
        }

        /// <summary>
        /// An element of the "FusOpt" page, or of one of its sub-pages.
        /// </summary>
        public static T Menu<T>(string name, string subPage = null) where T : Element
        {
            var page = Page.Root.Find<Page>("FusOpt");
            return (subPage == null ? page : page.Find<Page>(subPage)).Find<T>(name);
        }

        public static string Status()
        {
            return Page.Root.Find<Page>("FusOpt").Elements.Find(e => e.ElementName.StartsWith("FPS ")).ElementName;
        }
    }
}
