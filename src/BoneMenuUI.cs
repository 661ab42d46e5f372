/*
 * Builds the mod's BoneMenu pages: a root page with the master switch, the preset selector, a
 * status line and a preset re-apply button, plus sub-pages for client optimizations and host
 * tools. Each control starts from the current Config entry value, and its callback writes the new
 * value back and persists it with Config.Save. Some callbacks also push the change into Core's
 * quality optimizer, prop culler or host cleaner at once. RefreshStatus rewrites the status label
 * from Core's live numbers, and Core also calls it every two seconds. Setup must run after
 * Config.Setup and after Core.Instance has its systems, because the callbacks and the final
 * RefreshStatus dereference them.
 */
using BoneLib.BoneMenu;
using FusOpt.Systems;
using UnityEngine;

namespace FusOpt
{
    public static class BoneMenuUI
    {
        private static Page _root;
        /// <summary>
        /// Stays null until Setup reaches the status element. RefreshStatus uses that to do nothing
        /// before the menu exists or after a failed setup.
        /// </summary>
        private static FunctionElement _status;

        public static void Setup()
        {
            try
            {
                // Everything runs inside one try. If any element creation throws, the warning is
                // logged and every element after it is simply missing.
                _root = Page.Root.CreatePage("FusOpt", new Color(0.15f, 0.85f, 0.95f));

                // The value is saved first. Turning off asks the prop culler to restore everything
                // it changed, and turning on reapplies the static quality tweaks immediately.
                _root.CreateBool("Enabled", Color.white, Config.Enabled.Value, v =>
                {
                    Config.Enabled.Value = v;
                    Config.Save();
                    if (!v)
                    {
                        Core.Instance.Props.RestoreAll();
                    }
                    else
                    {
                        Core.Instance.Quality.ApplyStaticTweaks();
                    }

                    RefreshStatus();
                });

                // The integer slider steps by 1 between 0 and 3, matching the four preset branches
                // in Config.ApplyPreset. That call overwrites distances, the prop budget and the
                // toggles, and it saves, so no Save call is needed here.
                _root.CreateInt("Preset", new Color(1f, 0.85f, 0.2f), Config.Preset.Value, 1, 0, 3, v =>
                {
                    Config.ApplyPreset(v);
                    Core.Instance.Quality.ApplyStaticTweaks();
                    RefreshStatus();
                });

                // The element's own action is RefreshStatus, so pressing it refreshes the label in
                // place.
                _status = _root.CreateFunction("Status", Color.gray, RefreshStatus);

                var opt = _root.CreatePage("Client Optimizations", new Color(0.4f, 0.9f, 0.6f));

                // This toggle and the next three only store and save the value. Nothing is called
                // here, so the change takes effect wherever the entry is next read.
                opt.CreateBool("Prop Cull", Color.white, Config.PropCull.Value, v =>
                {
                    Config.PropCull.Value = v;
                    Config.Save();
                });

                opt.CreateBool("Rigidbody Sleep", Color.white, Config.RigidbodySleep.Value, v =>
                {
                    Config.RigidbodySleep.Value = v;
                    Config.Save();
                });

                opt.CreateBool("Particle Cull", Color.white, Config.ParticleCull.Value, v =>
                {
                    Config.ParticleCull.Value = v;
                    Config.Save();
                });

                opt.CreateBool("Shadow Cull", Color.white, Config.ShadowCull.Value, v =>
                {
                    Config.ShadowCull.Value = v;
                    Config.Save();
                });

                // Only enabling has an immediate effect, by reapplying static tweaks. Disabling
                // just saves the flag.
                opt.CreateBool("Quality Tweaks", Color.white, Config.QualityTweaks.Value, v =>
                {
                    Config.QualityTweaks.Value = v;
                    Config.Save();
                    if (v)
                    {
                        Core.Instance.Quality.ApplyStaticTweaks();
                    }
                });

                opt.CreateBool("Adaptive Quality", Color.white, Config.AdaptiveQuality.Value, v =>
                {
                    Config.AdaptiveQuality.Value = v;
                    Config.Save();
                });

                opt.CreateBool("Incremental GC", Color.white, Config.IncrementalGc.Value, v =>
                {
                    Config.IncrementalGc.Value = v;
                    Config.Save();
                    if (v)
                    {
                        Core.Instance.Quality.ApplyStaticTweaks();
                    }
                });

                // Enabling forces occlusion culling through the quality optimizer straight away.
                // Disabling only saves the flag.
                opt.CreateBool("Occlusion Culling", Color.white, Config.OcclusionCulling.Value, v =>
                {
                    Config.OcclusionCulling.Value = v;
                    Config.Save();
                    if (v)
                    {
                        Core.Instance.Quality.ApplyOcclusion();
                    }
                });

                // The float arguments after the start value are step, minimum and maximum, here 1,
                // 4 and 60. Nothing keeps Near below Far, since the Far slider goes down to 10.
                opt.CreateFloat("Near Distance", Color.cyan, Config.NearDistance.Value, 1f, 4f, 60f, v =>
                {
                    Config.NearDistance.Value = v;
                    Config.Save();
                });

                opt.CreateFloat("Far Distance", Color.cyan, Config.FarDistance.Value, 1f, 10f, 120f, v =>
                {
                    Config.FarDistance.Value = v;
                    Config.Save();
                });

                // Steps of 0.05 seconds, from 0.1 up to 2.
                opt.CreateFloat("Scan Interval", Color.yellow, Config.ScanInterval.Value, 0.05f, 0.1f, 2f, v =>
                {
                    Config.ScanInterval.Value = v;
                    Config.Save();
                });

                opt.CreateInt("Max Active Props", Color.yellow, Config.MaxActiveProps.Value, 5, 20, 300, v =>
                {
                    Config.MaxActiveProps.Value = v;
                    Config.Save();
                });

                opt.CreateFloat("Target FPS", Color.green, Config.TargetFps.Value, 1f, 30f, 144f, v =>
                {
                    Config.TargetFps.Value = v;
                    Config.Save();
                });

                var host = _root.CreatePage("Host Tools", new Color(1f, 0.45f, 0.35f));

                host.CreateBool("Auto Clean", Color.white, Config.HostAutoClean.Value, v =>
                {
                    Config.HostAutoClean.Value = v;
                    Config.Save();
                });

                // The 30-second minimum equals the floor HostCleaner applies with Mathf.Max(30f,
                // ...), so the slider cannot go below what the cleaner would use anyway.
                host.CreateFloat("Clean Interval (s)", Color.yellow, Config.HostCleanInterval.Value, 10f, 30f, 900f, v =>
                {
                    Config.HostCleanInterval.Value = v;
                    Config.Save();
                });

                host.CreateInt("Prop Threshold", Color.yellow, Config.HostPropThreshold.Value, 10, 40, 500, v =>
                {
                    Config.HostPropThreshold.Value = v;
                    Config.Save();
                });

                host.CreateBool("Memory Clean After", Color.white, Config.HostMemoryClean.Value, v =>
                {
                    Config.HostMemoryClean.Value = v;
                    Config.Save();
                });

                // Despawns through the host cleaner with reason "menu". When this client cannot
                // act as host, the cleaner only logs a warning.
                host.CreateFunction("Clean Server Now (wipes props)", new Color(1f, 0.3f, 0.3f), () =>
                {
                    Core.Instance.Host.CleanNow("menu");
                    RefreshStatus();
                });

                host.CreateFunction("Memory Clean Only", new Color(0.8f, 0.6f, 1f), () =>
                {
                    Core.Instance.Host.MemoryCleanOnly();
                    RefreshStatus();
                });

                // Re-runs the stored preset, which replaces any manual slider edits with that
                // preset's values.
                _root.CreateFunction("Apply Preset Now", new Color(0.5f, 0.8f, 1f), () =>
                {
                    Config.ApplyPreset(Config.Preset.Value);
                    Core.Instance.Quality.ApplyStaticTweaks();
                    RefreshStatus();
                });

                // Fills the label once right after the menu is built.
                RefreshStatus();
            }
            catch (System.Exception ex)
            {
                Core.Log.Warning("BoneMenu setup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Example label: "FPS 72 | props 35 (culled 10) | Crowded | client". The FPS value is
        /// formatted with no decimals.
        /// </summary>
        public static void RefreshStatus()
        {
            if (_status == null)
            {
                return;
            }

            try
            {
                var preset = Config.PresetName(Config.Preset.Value);
                // "HOST" appears only when Fusion reports both a running server and host status.
                var role = Core.Instance.Host.CanHostAct() ? "HOST" : "client";
                _status.ElementName =
                    $"FPS {Core.Instance.CurrentFps:0} | props {Core.Instance.Props.TrackedCount} (culled {Core.Instance.Props.CulledCount}) | {preset} | {role}";
            }
            catch
            {
            }
        }
    }
}
