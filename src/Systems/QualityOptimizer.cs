/*
 * Adjusts Unity's global quality settings. ApplyStaticTweaks sets one-off values such as vsync
 * off, async upload sizes, a single shadow cascade and optionally an incremental GC time slice;
 * ApplyOcclusion turns on occlusion culling for enabled cameras. TickAdaptive, called repeatedly
 * with a measured frame rate and a player scale value, derives a pressure factor that sets shadow
 * distance and pixel light count, writing only when those change. SoftMemoryClean unloads unused
 * assets and runs a generation-0 collection. Failures are logged as warnings rather than thrown.
 */
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using static FusOpt.Core;

namespace FusOpt.Systems
{
    public sealed class QualityOptimizer
    {
        /// <summary>
        /// The -1 sentinels make the first TickAdaptive write both settings.
        /// </summary>
        private float _appliedShadowDistance = -1f;
        private int _appliedPixelLights = -1;

        public void ApplyStaticTweaks()
        {
            if (!Config.Enabled.Value || !Config.QualityTweaks.Value) return;
            try
            {
                QualitySettings.vSyncCount = 0;
                // With vsync off, -1 leaves the frame rate to the platform default.
                Application.targetFrameRate = -1;
                Application.backgroundLoadingPriority = ThreadPriority.Low;
                QualitySettings.asyncUploadTimeSlice = 2;
                QualitySettings.asyncUploadBufferSize = 32;
                QualitySettings.asyncUploadPersistentBuffer = true;
                QualitySettings.particleRaycastBudget = 128;
                QualitySettings.shadowCascades = 1;
                QualitySettings.softParticles = false;
            }
            catch (System.Exception e) { Log.Warning("Quality static tweaks failed: " + e.Message); }

            if (Config.IncrementalGc.Value)
            {
                try
                {
                    UnityEngine.Scripting.GarbageCollector.GCMode = UnityEngine.Scripting.GarbageCollector.Mode.Enabled;
                    // 2,000,000 nanoseconds is a 2 ms collection slice per frame.
                    UnityEngine.Scripting.GarbageCollector.incrementalTimeSliceNanoseconds = 2000000ul;
                }
                catch (System.Exception e) { Log.Warning("Incremental GC unavailable: " + e.Message); }
            }
        }

        public void ApplyOcclusion()
        {
            if (!Config.Enabled.Value || !Config.OcclusionCulling.Value) return;
            try
            {
                Il2CppReferenceArray<Camera> cams = Camera.allCameras;
                for (int i = 0; i < cams.Length; i++)
                {
                    Camera c = cams[i];
                    if (c != null && c.enabled) c.useOcclusionCulling = true;
                }
            }
            catch (System.Exception e) { Log.Warning("Occlusion tweak failed: " + e.Message); }
        }

        public void TickAdaptive(float fps, float playerScale)
        {
            if (!Config.Enabled.Value || !Config.QualityTweaks.Value) return;
            float target = Mathf.Max(30f, Config.TargetFps.Value);
            float pressure = 1f;
            if (Config.AdaptiveQuality.Value)
            {
                // Example: target 72 at 48 fps gives 1.5; a player scale of 18 gives a lerp factor
                // of 0.5, so 1.175, and pressure becomes about 1.76. The scale factor is applied
                // after the clamp, so pressure can reach 1.75 × 1.35.
                pressure = Mathf.Clamp(target / Mathf.Max(fps, 1f), 0.65f, 1.75f);
                pressure *= Mathf.Lerp(1f, 1.35f, Mathf.Clamp01((playerScale - 8f) / 20f));
            }

            // Continuing the example, 55 / 1.76 gives about 31 units of shadow distance and one
            // pixel light; with adaptive quality off, pressure stays 1, giving 55 and four lights.
            float shadowDistance = Mathf.Clamp(55f / pressure, 12f, 70f);
            int pixelLights = pressure > 1.25f ? 1 : pressure > 1.05f ? 2 : 4;
            // The 0.5 margin keeps small frame rate swings from rewriting shadowDistance every
            // tick.
            if (Mathf.Abs(shadowDistance - _appliedShadowDistance) > 0.5f)
            {
                try { QualitySettings.shadowDistance = shadowDistance; _appliedShadowDistance = shadowDistance; }
                catch { }
            }
            if (pixelLights != _appliedPixelLights)
            {
                try { QualitySettings.pixelLightCount = pixelLights; _appliedPixelLights = pixelLights; }
                catch { }
            }
        }

        public void SoftMemoryClean()
        {
            try
            {
                Resources.UnloadUnusedAssets();
                // Collects generation 0 only.
                System.GC.Collect(0);
            }
            catch (System.Exception e) { Log.Warning("Memory clean failed: " + e.Message); }
        }
    }
}
