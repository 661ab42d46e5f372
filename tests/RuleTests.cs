/*
 * Checks the mod's rules by what they do to the scene rather than by reading its internals. Each
 * test starts a fresh mod through ModHost.Start, changes Config values or presses menu toggles,
 * advances simulated frames with ModHost.Run, then inspects renderers, bodies, quality settings or
 * spawned props. The groups cover presets, prop culling, adaptive quality, host cleanup, and the
 * core's frame rate and viewer. Settings changed before a Run apply from that Run onward.
 */
using BoneLib.BoneMenu;
using FusOpt.Systems;
using LabFusion.Network;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FusOpt.Tests
{
    public class ConfigRules
    {
        [Theory]
        [InlineData(0, 24f, 70f, 120, "Balanced")]
        [InlineData(1, 20f, 60f, 90, "Performance")]
        [InlineData(3, 12f, 35f, 40, "Extreme")]
        [InlineData(7, 16f, 48f, 70, "Crowded")]
        public void ApplyPreset_WritesDistancesAndBudget(int preset, float near, float far, int budget, string name)
        {
            ModHost.Start();
            Config.AdaptiveQuality.Value = preset == 0;

            Config.ApplyPreset(preset);

            Assert.Equal((near, far, budget), (Config.NearDistance.Value, Config.FarDistance.Value, Config.MaxActiveProps.Value));
            Assert.Equal(preset != 0, Config.AdaptiveQuality.Value);
            Assert.Equal(name, Config.PresetName(preset));
        }
    }

    public class PropCullerRules
    {
        /// <summary>
        /// Inactive children are included, so the renderer can still be checked while the culler
        /// has it disabled.
        /// </summary>
        private static Renderer RendererOf(GameObject prop) => prop.GetComponentsInChildren<Renderer>(true)[0];

        private static Rigidbody BodyOf(GameObject prop) => prop.GetComponentsInChildren<Rigidbody>(true)[0];

        [Fact]
        public void Budget_HidesAndSleepsTheFarthestPastIt()
        {
            var core = ModHost.Start();
            // There are 12 props at 20 to 31 m with a budget of 10. Counting from the nearest, the
            // props at 30 and 31 are past the budget, so they are hidden and their bodies sleep,
            // while index 9 at 29 m stays visible.
            Config.MaxActiveProps.Value = 10;
            var props = new GameObject[12];
            for (var i = 0; i < props.Length; i++)
            {
                props[i] = ModHost.Prop(20f + i);
            }

            ModHost.Run(core, 1f);

            Assert.False(ModHost.Hidden(props[9]));
            Assert.True(ModHost.Hidden(props[10]) && ModHost.Hidden(props[11]));
            Assert.True(BodyOf(props[11]).IsSleeping());
        }

        [Fact]
        public void Far_IsKeptTwoBeyondNear()
        {
            var core = ModHost.Start();
            // Far is set below near on purpose. The culler treats far as at least near plus 2,
            // which is 12 here. The prop at 11 m lies between near and far, so it is shown without
            // shadows, and the prop at 13 m is hidden.
            Config.NearDistance.Value = 10f;
            Config.FarDistance.Value = 5f;
            var inside = ModHost.Prop(11f);
            var beyond = ModHost.Prop(13f);

            ModHost.Run(core, 1f);

            Assert.False(ModHost.Hidden(inside));
            Assert.Equal(ShadowCastingMode.Off, RendererOf(inside).shadowCastingMode);
            Assert.True(ModHost.Hidden(beyond));
        }

        [Fact]
        public void Toggles_SwitchTheirPartOff_AndMovingBodiesStayAwake()
        {
            var core = ModHost.Start();
            // Both props stand at 100 m, well past the default far distance. The pressed toggles
            // turn shadow and particle culling off, so the still prop keeps its shadows and its
            // particles keep running.
            var moving = ModHost.Prop(100f);
            BodyOf(moving).velocity = new Vector3(1f, 0f, 0f);
            var still = ModHost.Prop(100f);
            var particles = still.AddComponent<ParticleSystem>();
            ModHost.Menu<BoolElement>("Shadow Cull", "Client Optimizations").Press();
            ModHost.Menu<BoolElement>("Particle Cull", "Client Optimizations").Press();

            ModHost.Run(core, 1f);

            Assert.True(ModHost.Hidden(moving));
            // The moving body is hidden but never put to sleep because it has velocity.
            Assert.False(BodyOf(moving).IsSleeping());
            Assert.True(BodyOf(still).IsSleeping());
            Assert.Equal(ShadowCastingMode.On, RendererOf(still).shadowCastingMode);
            Assert.False(particles.isPaused);

            // With Rigidbody Sleep turned off, a prop added afterwards is not put to sleep, even
            // after three seconds far away.
            ModHost.Menu<BoolElement>("Rigidbody Sleep", "Client Optimizations").Press();
            var later = ModHost.Prop(100f);
            ModHost.Run(core, 3f);

            Assert.False(BodyOf(later).IsSleeping());
        }

        [Fact]
        public void Restore_GivesBackEachRenderersOwnState()
        {
            var core = ModHost.Start();
            var prop = ModHost.Prop(100f);
            // The renderer starts disabled and two-sided before the culler first sees it. After
            // the prop moves to 1 m, inside the near range, those exact values come back instead
            // of enabled and On.
            RendererOf(prop).enabled = false;
            RendererOf(prop).shadowCastingMode = ShadowCastingMode.TwoSided;
            ModHost.Run(core, 1f);
            Assert.Equal(ShadowCastingMode.Off, RendererOf(prop).shadowCastingMode);

            prop.transform.position = new Vector3(1f, 0f, 0f);
            ModHost.Run(core, 1f);

            Assert.False(RendererOf(prop).enabled);
            Assert.Equal(ShadowCastingMode.TwoSided, RendererOf(prop).shadowCastingMode);
        }

        [Fact]
        public void PlayerRigsHeavyKinematicAndUnrenderedBodies_AreLeftAlone()
        {
            var core = ModHost.Start();
            // Four bodies at 100 m are each excluded for a different reason: a hand name, a
            // "[RigManager]" parent, kinematic with mass 100, and a body without a renderer. None
            // of them is tracked or hidden.
            var hand = ModHost.Prop(100f, "Left Hand");
            var rigged = ModHost.Prop(100f, "Helmet");
            rigged.transform.parent = new GameObject("[RigManager]").transform;
            var heavy = ModHost.Prop(100f);
            BodyOf(heavy).isKinematic = true;
            BodyOf(heavy).mass = 100f;
            new GameObject("Bare").AddComponent<Rigidbody>().transform.position = new Vector3(100f, 0f, 0f);

            ModHost.Run(core, 1f);

            Assert.Equal(0, core.Props.TrackedCount);
            Assert.False(ModHost.Hidden(hand) || ModHost.Hidden(rigged) || ModHost.Hidden(heavy));
        }

        [Fact]
        public void BodyNoLongerFound_IsRestoredAndForgotten()
        {
            var core = ModHost.Start();
            var prop = ModHost.Prop(100f);
            ModHost.Run(core, 1f);
            Assert.True(ModHost.Hidden(prop));

            // A deactivated prop drops out of later scans, so the culler restores its renderer and
            // stops tracking it.
            prop.SetActive(false);
            ModHost.Run(core, 2f);

            Assert.False(ModHost.Hidden(prop));
            Assert.Equal(0, core.Props.TrackedCount);
        }
    }

    public class QualityOptimizerRules
    {
        [Theory]
        [InlineData(72f, 1f, 55f, 4)]
        [InlineData(200f, 1f, 70f, 4)]
        [InlineData(65f, 1f, 49.65f, 2)]
        [InlineData(20f, 1f, 31.43f, 1)]
        [InlineData(72f, 28f, 40.74f, 1)]
        public void TickAdaptive_ScalesShadowsAndLightsByPressure(float fps, float players, float shadowDistance, int pixelLights)
        {
            ModHost.Start();

            new QualityOptimizer().TickAdaptive(fps, players);

            Assert.Equal(shadowDistance, QualitySettings.shadowDistance, 0.01);
            Assert.Equal(pixelLights, QualitySettings.pixelLightCount);
        }

        [Fact]
        public void TickAdaptive_SkipsSmallChangesAndIdlesWhenOff()
        {
            ModHost.Start();
            var quality = new QualityOptimizer();
            Config.AdaptiveQuality.Value = false;
            // With adaptive quality off, even the worst pressure leaves the 55 m set by Start.
            quality.TickAdaptive(20f, 28f);
            Assert.Equal(55f, QualitySettings.shadowDistance);
            Config.AdaptiveQuality.Value = true;

            // A reading of 71.5 fps is too close to 72 to cause a change.
            quality.TickAdaptive(71.5f, 1f);
            Assert.Equal(55f, QualitySettings.shadowDistance);

            // Turning off either QualityTweaks or Enabled also stops TickAdaptive from changing
            // anything.
            Config.QualityTweaks.Value = false;
            quality.TickAdaptive(20f, 1f);
            Config.QualityTweaks.Value = true;
            Config.Enabled.Value = false;
            quality.TickAdaptive(20f, 1f);

            Assert.Equal(55f, QualitySettings.shadowDistance);
        }
    }

    public class HostCleanerRules
    {
        [Fact]
        public void Threshold_NotAtArming_ThenCheckedEveryFiveSeconds()
        {
            var core = ModHost.Start();
            var prop = ModHost.HostWithSpawnedProp();
            Config.HostPropThreshold.Value = 1;
            // Ten seconds pass before arming and nothing is cleaned. After arming, the threshold
            // is not checked straight away: the prop survives 4.9 s and is cleaned once 5 s is
            // crossed.
            ModHost.Run(core, 10f);
            Config.HostAutoClean.Value = true;

            ModHost.Run(core, 4.9f);
            Assert.True(prop.activeInHierarchy);

            ModHost.Run(core, 0.2f);
            Assert.False(prop.activeInHierarchy);
        }

        [Fact]
        public void Interval_NeverBelowThirtySeconds()
        {
            var core = ModHost.Start();
            var prop = ModHost.HostWithSpawnedProp();
            Config.HostCleanInterval.Value = 10f;
            // The value is -1 while auto clean is off.
            Assert.Equal(-1f, core.Host.SecondsUntilClean);
            Config.HostAutoClean.Value = true;

            // The configured 10 s interval is raised to 30, so 19 s are still left after 11 s, and
            // the clean happens by second 31.
            ModHost.Run(core, 11f);
            Assert.True(prop.activeInHierarchy);
            Assert.Equal(19f, core.Host.SecondsUntilClean, 0.1);

            ModHost.Run(core, 20f);
            Assert.False(prop.activeInHierarchy);
        }

        [Fact]
        public void AutoClean_DoesNothingAsClient()
        {
            var core = ModHost.Start();
            var prop = ModHost.HostWithSpawnedProp();
            // The session has a server, but this player is not its host, so auto clean never runs.
            NetworkInfo.IsHost = false;
            Config.HostAutoClean.Value = true;

            ModHost.Run(core, 31f);

            Assert.True(prop.activeInHierarchy);
        }

        [Fact]
        public void CleanNow_WithoutMemoryCleanAfter_LeavesAssets()
        {
            var core = ModHost.Start();
            ModHost.HostWithSpawnedProp();
            Config.HostMemoryClean.Value = false;
            // The unload counter is compared before and after, which shows that CleanNow skips
            // asset unloading when memory clean is off.
            var unloads = Resources.UnloadCount;

            core.Host.CleanNow();

            Assert.Equal(unloads, Resources.UnloadCount);
        }
    }

    public class CoreRules
    {
        [Fact]
        public void Fps_IsAveragedOverHalfASecond()
        {
            var core = ModHost.Start();
            // Eight frames of 1/32 s and fifteen of 1/64 s cover 0.484375 s, which is under half a
            // second. No average exists yet, so CurrentFps still reads 72.
            ModHost.Run(core, 0.25f, 1f / 32f);
            ModHost.Run(core, 0.234375f, 1f / 64f);
            Assert.Equal(72f, core.CurrentFps);

            ModHost.Run(core, 1f / 64f);

            // 24 frames in 0.5 s.
            Assert.Equal(48f, core.CurrentFps);
        }

        [Fact]
        public void Viewer_FallsBackToMainCameraWithoutHead()
        {
            var core = ModHost.Start();
            // With no head and no camera there is no viewer, so even a prop at the origin is not
            // tracked. A "Main Camera" at 100 m then becomes the viewer, which hides the origin
            // prop and shows the one beside it.
            BoneLib.Player.Head = null;
            var atOrigin = ModHost.Prop(0f);
            ModHost.Run(core, 1f);
            Assert.Equal(0, core.Props.TrackedCount);

            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            camera.transform.position = new Vector3(100f, 0f, 0f);
            var nearCamera = ModHost.Prop(100f);
            ModHost.Run(core, 3f);

            Assert.False(ModHost.Hidden(nearCamera));
            Assert.True(ModHost.Hidden(atOrigin));
        }
    }
}
