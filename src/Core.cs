/*
 * Acts as the MelonLoader entry point: it builds Config and then the prop culler, quality
 * optimizer and host cleaner, and exposes them through the static Instance that other classes use.
 * OnUpdate drives everything from unscaled frame time. It averages FPS every half second and ticks
 * the host cleaner every frame. It feeds adaptive quality each second and ticks prop culling every
 * frame when a viewer transform exists. It refreshes the menu status every two seconds. Level
 * loads reset the prop culler and reapply quality and occlusion settings, through both the BoneLib
 * hook and MelonLoader's scene callback.
 */
using FusOpt.Systems;
using LabFusion.Network;
using MelonLoader;
using UnityEngine;

namespace FusOpt
{
    public class Core : MelonMod
    {
        /// <summary>
        /// Separate accumulators of unscaled delta time, each reset when its own period is reached,
        /// so pausing or time scaling does not skew them.
        /// </summary>
        private float _fpsAccum;
        private int _fpsFrames;
        private float _fpsTimer;
        private float _statusTimer;
        private float _adaptiveTimer;

        public static Core Instance { get; private set; }
        public static MelonLogger.Instance Log { get; private set; }

        public PropCuller Props { get; private set; }
        public QualityOptimizer Quality { get; private set; }
        public HostCleaner Host { get; private set; }
        /// <summary>
        /// Starts at 72 so the status and adaptive quality have a value before the first
        /// half-second sample.
        /// </summary>
        public float CurrentFps { get; private set; } = 72f;

        public override void OnInitializeMelon()
        {
            Instance = this;
            Log = LoggerInstance;

            Log.Msg("========================================");
            Log.Msg("  FusOpt — Fusion Lobby Optimizer");
            Log.Msg("  v" + BuildInfo.Version + "  |  open source");
            Log.Msg("========================================");

            Config.Setup();
            Props = new PropCuller();
            Quality = new QualityOptimizer();
            Host = new HostCleaner();
            Quality.ApplyStaticTweaks();
            // The menu is built last, because its callbacks and its initial status read Config and
            // the three systems created above.
            BoneMenuUI.Setup();

            try
            {
                // If subscribing fails, OnSceneWasLoaded still resets props and occlusion on scene
                // changes, but without the extra static-tweak pass.
                BoneLib.Hooking.OnLevelLoaded += _ => OnLevelReady();
            }
            catch (System.Exception ex)
            {
                Log.Warning("BoneLib level hook failed: " + ex.Message);
            }

            Log.Msg("FusOpt ready. Open BoneMenu → FusOpt");
        }

        private void OnLevelReady()
        {
            Props.OnLevelLoaded();
            Quality.ApplyStaticTweaks();
            Quality.ApplyOcclusion();
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            Props.OnLevelLoaded();
            Quality.ApplyOcclusion();
        }

        public override void OnUpdate()
        {
            var dt = Time.unscaledDeltaTime;
            _fpsAccum += dt;
            _fpsFrames++;
            _fpsTimer += dt;

            if (_fpsTimer >= 0.5f)
            {
                // Frames divided by elapsed time. For example, 36 frames over 0.5 seconds gives
                // 72. The Max guard avoids dividing by zero.
                CurrentFps = _fpsFrames / Mathf.Max(_fpsAccum, 0.0001f);
                _fpsFrames = 0;
                _fpsAccum = 0f;
                _fpsTimer = 0f;
            }

            Host.Tick();

            _adaptiveTimer += dt;
            if (_adaptiveTimer >= 1f)
            {
                _adaptiveTimer = 0f;
                // EstimatePlayers returns 1 offline or on any error. With a server it returns a
                // fixed 12, whatever the real count.
                var players = EstimatePlayers();
                Quality.TickAdaptive(CurrentFps, players);
            }

            // Prop culling is skipped on frames where neither the player head nor a main camera is
            // found.
            var viewer = GetViewer();
            if (viewer != null)
            {
                Props.Tick(Time.unscaledTime, viewer);
            }

            _statusTimer += dt;
            if (_statusTimer >= 2f)
            {
                _statusTimer = 0f;
                BoneMenuUI.RefreshStatus();
            }
        }

        private static float EstimatePlayers()
        {
            try
            {
                if (!NetworkInfo.HasServer)
                {
                    return 1f;
                }
            }
            catch
            {
                return 1f;
            }

            return 12f;
        }

        private static Transform GetViewer()
        {
            // The player head is preferred. An exception or a null head falls through to the main
            // camera, and null is returned when both are missing.
            try
            {
                if (BoneLib.Player.Head != null)
                {
                    return BoneLib.Player.Head;
                }
            }
            catch
            {
            }

            try
            {
                var cam = Camera.main;
                if (cam != null)
                {
                    return cam.transform;
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
