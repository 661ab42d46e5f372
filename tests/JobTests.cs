/*
 * Checks the mod's jobs one test at a time by driving it as the loader and a player would: each
 * test begins with ModHost.Start, then places props, runs simulated frame time, presses menu
 * elements or flips the session flags, and asserts on engine settings, the preferences file, prop
 * state and the status line. Engine settings, network flags and the preferences file are static
 * and shared between tests, so several tests first set a value the mod is expected to change, such
 * as vSyncCount to 1 or GC mode to Disabled, so that the later assertion can only pass through the
 * mod's own write.
 */
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using LabFusion.Network;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;
using Xunit;

namespace FusOpt.Tests
{
    /// <summary>
    /// One test a job, through the mod as the loader and a player drive it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Load_CreatesPreferencesAppliesTweaksAndBuildsMenu()
        {
            // Set before start so that the later 0 can only come from the tweaks applied during
            // loading.
            QualitySettings.vSyncCount = 1;
            // Captured before Start so the ready message written during loading is recorded.
            var log = ModHost.CaptureLog();
            ModHost.Start();

            Assert.Contains("FusOpt ready", log.ToString());
            // Each saved entry is one "key = value" line in the TOML file, while category headers
            // have no " = ", so this counts entries.
            Assert.Equal(19, File.ReadAllLines(MelonPreferences.FilePath).Count(l => l.Contains(" = ")));
            Assert.True(Config.PropCull.Value && Config.AdaptiveQuality.Value);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.Equal(1, QualitySettings.shadowCascades);
            Assert.False(QualitySettings.softParticles);
            Assert.Equal("FPS 72 | props 0 (culled 0) | Crowded | client", ModHost.Status());
            Assert.NotNull(ModHost.Menu<Page>("Client Optimizations"));
            Assert.NotNull(ModHost.Menu<Page>("Host Tools"));
        }

        [Fact]
        public void SettingsKept_AcrossRestart()
        {
            ModHost.Start();
            // The preset is changed before the near distance, since a preset change writes the
            // distances, as the preset test shows; the later step is what the restart must keep.
            ModHost.Menu<IntElement>("Preset").Increase();
            ModHost.Menu<FloatElement>("Near Distance", "Client Optimizations").Decrease();
            ModHost.Menu<BoolElement>("Prop Cull", "Client Optimizations").Press();
            ModHost.Menu<BoolElement>("Auto Clean", "Host Tools").Press();

            // Keeping the preferences makes the restarted mod read the values saved by the presses
            // from the file.
            ModHost.Start(keepPreferences: true);

            Assert.Equal(3, Config.Preset.Value);
            Assert.Equal(17f, Config.NearDistance.Value);
            Assert.Equal(35f, Config.FarDistance.Value);
            Assert.Equal(40, Config.MaxActiveProps.Value);
            // Auto Clean was pressed once before the restart, and a press flips a toggle, so it
            // began switched off.
            Assert.True(Config.HostAutoClean.Value);
            // The preset forces its toggles on again at start.
            Assert.True(Config.PropCull.Value);
        }

        [Fact]
        public void PropCulling_FollowsDistancesAndRestores()
        {
            var core = ModHost.Start();
            // Distances of 5, 30 and 100 land in the three bands asserted below: shown with
            // shadows, shown without shadows, and hidden, asleep and paused.
            var near = ModHost.Prop(5f);
            var middle = ModHost.Prop(30f);
            var far = ModHost.Prop(100f);
            var particles = far.AddComponent<ParticleSystem>();

            ModHost.Run(core, 1f);

            Assert.False(ModHost.Hidden(near));
            Assert.Equal(ShadowCastingMode.On, near.GetComponentsInChildren<Renderer>(true)[0].shadowCastingMode);
            Assert.False(ModHost.Hidden(middle));
            Assert.Equal(ShadowCastingMode.Off, middle.GetComponentsInChildren<Renderer>(true)[0].shadowCastingMode);
            Assert.True(ModHost.Hidden(far));
            Assert.True(far.GetComponentsInChildren<Rigidbody>(true)[0].IsSleeping());
            Assert.True(particles.isPaused);

            // Moving the far prop to 2 brings it into the near band, so another second of frames
            // must show it, wake its body and resume its particles.
            far.transform.position = new Vector3(2f, 0f, 0f);
            ModHost.Run(core, 1f);

            Assert.False(ModHost.Hidden(far));
            Assert.False(far.GetComponentsInChildren<Rigidbody>(true)[0].IsSleeping());
            Assert.False(particles.isPaused);

            // With Prop Cull switched off, a prop moved back to 100 stays shown.
            ModHost.Menu<BoolElement>("Prop Cull", "Client Optimizations").Press();
            far.transform.position = new Vector3(100f, 0f, 0f);
            ModHost.Run(core, 1f);

            Assert.False(ModHost.Hidden(far));
        }

        [Fact]
        public void LevelLoad_RestoresPropsAndForcesOcclusion()
        {
            var core = ModHost.Start();
            // A camera made after start begins without occlusion culling, so only the level load
            // can have set it.
            var camera = new GameObject("Camera").AddComponent<Camera>();
            var far = ModHost.Prop(100f);
            ModHost.Run(core, 1f);
            Assert.True(ModHost.Hidden(far));

            core.OnSceneWasLoaded(1, "Level");

            Assert.False(ModHost.Hidden(far));
            // Loading a level empties the tracking as well as showing the props again.
            Assert.Equal(0, core.Props.TrackedCount);
            Assert.True(camera.useOcclusionCulling);

            // Reset just before the level-load hook fires, so the 0 afterwards shows that the hook
            // reapplies the tweaks.
            QualitySettings.vSyncCount = 1;
            BoneLib.Hooking.RaiseLevelLoaded("Level");

            Assert.Equal(0, QualitySettings.vSyncCount);
        }

        [Fact]
        public void QualityTweaks_AppliedWhenSwitchedOn()
        {
            ModHost.Start();
            QualitySettings.vSyncCount = 1;
            GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
            var tweaks = ModHost.Menu<BoolElement>("Quality Tweaks", "Client Optimizations");

            // Quality Tweaks is on after start, so the first press switches it off and leaves
            // vSync at 1; the second switches it on and applies every value asserted below.
            tweaks.Press();
            Assert.Equal(1, QualitySettings.vSyncCount);
            tweaks.Press();

            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.Equal(-1, Application.targetFrameRate);
            Assert.Equal(ThreadPriority.Low, Application.backgroundLoadingPriority);
            Assert.Equal((2, 32, true), (QualitySettings.asyncUploadTimeSlice, QualitySettings.asyncUploadBufferSize, QualitySettings.asyncUploadPersistentBuffer));
            Assert.Equal(128, QualitySettings.particleRaycastBudget);
            Assert.Equal(1, QualitySettings.shadowCascades);
            Assert.False(QualitySettings.softParticles);
            Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);
            Assert.Equal(2000000ul, GarbageCollector.incrementalTimeSliceNanoseconds);
        }

        [Fact]
        public void OcclusionCulling_SetOnEnabledCameras()
        {
            ModHost.Start();
            var enabled = new GameObject("Camera").AddComponent<Camera>();
            var disabled = new GameObject("Off").AddComponent<Camera>();
            disabled.enabled = false;
            var toggle = ModHost.Menu<BoolElement>("Occlusion Culling", "Client Optimizations");

            // Off and on again; only enabled cameras are reached, so the disabled one keeps false.
            toggle.Press();
            toggle.Press();

            Assert.True(enabled.useOcclusionCulling);
            Assert.False(disabled.useOcclusionCulling);
        }

        [Fact]
        public void AdaptiveQuality_FollowsFpsAndPlayers()
        {
            var core = ModHost.Start();

            // The third argument sets the frame time, here 32 frames a second; without it, the
            // asserted "FPS 64" in the status test shows Run stepping at 64.
            ModHost.Run(core, 1.1f, 1f / 32f);

            // Target 72 at 32 FPS is clamped to pressure 1.75.
            Assert.Equal(55f / 1.75f, QualitySettings.shadowDistance, 3);
            Assert.Equal(1, QualitySettings.pixelLightCount);

            NetworkInfo.HasServer = true;
            // Two more seconds at 64 FPS replace the 32 FPS readings; the expected distance is 55
            // / 1.20375, about 45.7, checked to one decimal place.
            ModHost.Run(core, 2f);

            // At 64 FPS the pressure is 1.125; 12 players in a server raise it by 1.07 times.
            Assert.Equal(55f / (1.125f * 1.07f), QualitySettings.shadowDistance, 1);
            Assert.Equal(2, QualitySettings.pixelLightCount);
        }

        [Fact]
        public void StatusLine_RefreshedEveryTwoSecondsAndOnPress()
        {
            var core = ModHost.Start();
            ModHost.Prop(5f);
            ModHost.Prop(100f);

            // 2.1 seconds lets one two-second refresh pass; of the props at 5 and 100, only the
            // far one is culled.
            ModHost.Run(core, 2.1f);
            Assert.Equal("FPS 64 | props 2 (culled 1) | Crowded | client", ModHost.Status());

            NetworkInfo.HasServer = true;
            NetworkInfo.IsHost = true;
            // The status line is itself a pressable element named by its current text, and
            // pressing it refreshes the text at once, so the host flag shows without waiting.
            ModHost.Menu<FunctionElement>(ModHost.Status()).Press();

            Assert.EndsWith("| HOST", ModHost.Status());
        }

        [Fact]
        public void Presets_WriteValuesSaveAndReapplyTweaks()
        {
            ModHost.Start();
            // Set after start so the preset change is seen to apply the tweaks again.
            QualitySettings.vSyncCount = 1;

            // One step down lands on preset 1, which writes 20, 60 and 90 and saves the file
            // straight away.
            ModHost.Menu<IntElement>("Preset").Decrease();

            Assert.Equal((20f, 60f, 90), (Config.NearDistance.Value, Config.FarDistance.Value, Config.MaxActiveProps.Value));
            Assert.Contains("Preset = 1", File.ReadAllText(MelonPreferences.FilePath));
            Assert.Equal(0, QualitySettings.vSyncCount);

            ModHost.Menu<FloatElement>("Near Distance", "Client Optimizations").Increase();
            // The near distance raised one step is put back to the preset's 20 by applying the
            // preset.
            ModHost.Menu<FunctionElement>("Apply Preset Now").Press();

            Assert.Equal(20f, Config.NearDistance.Value);
        }

        [Fact]
        public void MasterEnable_OffRestoresAndIdles_OnReappliesTweaks()
        {
            var core = ModHost.Start();
            var far = ModHost.Prop(100f);
            ModHost.Run(core, 1f);
            var enabled = ModHost.Menu<BoolElement>("Enabled");

            // Switching the mod off shows the culled prop again, and three seconds of frames while
            // off leave it shown.
            enabled.Press();
            ModHost.Run(core, 3f);

            Assert.False(ModHost.Hidden(far));

            QualitySettings.vSyncCount = 1;
            // Switching back on reapplies the tweaks, as the reset vSync shows.
            enabled.Press();

            Assert.Equal(0, QualitySettings.vSyncCount);
        }

        [Fact]
        public void HostCleanNow_DespawnsAsHostAndRefusesAsClient()
        {
            ModHost.Start();
            var prop = ModHost.HostWithSpawnedProp();
            // As a client the press must only warn: the prop stays active.
            NetworkInfo.IsHost = false;
            var clean = ModHost.Menu<FunctionElement>("Clean Server Now (wipes props)", "Host Tools");
            // Captured after setup so only the press's own output is checked.
            var log = ModHost.CaptureLog();

            clean.Press();

            Assert.Contains("[Warning] Host clean requires", log.ToString());
            Assert.True(prop.activeInHierarchy);

            NetworkInfo.IsHost = true;
            // Taken just before the host press so the single extra unload it asks for can be
            // counted.
            var unloads = Resources.UnloadCount;
            clean.Press();

            Assert.False(prop.activeInHierarchy);
            Assert.Equal(unloads + 1, Resources.UnloadCount);
        }

        [Fact]
        public void HostAutoClean_CleansOnceTheIntervalHasPassed()
        {
            var core = ModHost.Start();
            var prop = ModHost.HostWithSpawnedProp();
            var interval = ModHost.Menu<FloatElement>("Clean Interval (s)", "Host Tools");
            // Fifteen steps down the interval; the asserts then show cleaning falls due between 29
            // and 30.1 seconds after Auto Clean is switched on, the ten seconds run before it not
            // counting.
            for (var i = 0; i < 15; i++)
            {
                interval.Decrease();
            }

            ModHost.Run(core, 10f);
            ModHost.Menu<BoolElement>("Auto Clean", "Host Tools").Press();
            ModHost.Run(core, 29f);

            Assert.True(prop.activeInHierarchy);

            ModHost.Run(core, 1.1f);

            Assert.False(prop.activeInHierarchy);
        }

        [Fact]
        public void MemoryCleanOnly_UnloadsAsClient()
        {
            ModHost.Start();
            var unloads = Resources.UnloadCount;

            // The unload count rises by one from this press with no host flag set in this test.
            ModHost.Menu<FunctionElement>("Memory Clean Only", "Host Tools").Press();

            Assert.Equal(unloads + 1, Resources.UnloadCount);
        }
    }
}
