/*
 * Holds every MelonPreferences entry of the mod as a static field in one "FusOpt" category, so
 * other classes read and write settings through `.Value`. Setup registers each entry with its
 * default, then runs ApplyPreset without overwriting distances. ApplyPreset stores the preset
 * number, optionally writes that preset's distances and prop budget, sets the culling and quality
 * toggles, and saves. PresetName gives the same labels as the switch, where any value other than
 * 0, 1 or 3 counts as Crowded.
 */
using MelonLoader;

namespace FusOpt
{
    public static class Config
    {
        /// <summary>
        /// All fields are null until Setup runs, so Setup must come before any read of these
        /// entries.
        /// </summary>
        public static MelonPreferences_Category Category;

        public static MelonPreferences_Entry<bool> Enabled;
        public static MelonPreferences_Entry<int> Preset;
        public static MelonPreferences_Entry<bool> PropCull;
        public static MelonPreferences_Entry<bool> RigidbodySleep;
        public static MelonPreferences_Entry<bool> ParticleCull;
        public static MelonPreferences_Entry<bool> ShadowCull;
        public static MelonPreferences_Entry<bool> QualityTweaks;
        public static MelonPreferences_Entry<bool> AdaptiveQuality;
        public static MelonPreferences_Entry<bool> IncrementalGc;
        public static MelonPreferences_Entry<bool> OcclusionCulling;
        public static MelonPreferences_Entry<float> NearDistance;
        public static MelonPreferences_Entry<float> FarDistance;
        public static MelonPreferences_Entry<float> ScanInterval;
        public static MelonPreferences_Entry<int> MaxActiveProps;
        public static MelonPreferences_Entry<float> TargetFps;
        public static MelonPreferences_Entry<bool> HostAutoClean;
        public static MelonPreferences_Entry<float> HostCleanInterval;
        public static MelonPreferences_Entry<int> HostPropThreshold;
        public static MelonPreferences_Entry<bool> HostMemoryClean;

        public static void Setup()
        {
            Category = MelonPreferences.CreateCategory("FusOpt");

            Enabled = Category.CreateEntry("Enabled", true, "Master enable");
            // The default of 2 is handled by the switch's default branch, the Crowded values.
            Preset = Category.CreateEntry("Preset", 2, "0 Balanced, 1 Performance, 2 Crowded, 3 Extreme");
            PropCull = Category.CreateEntry("PropCull", true, "Cull distant prop renderers");
            RigidbodySleep = Category.CreateEntry("RigidbodySleep", true, "Sleep distant rigidbodies");
            ParticleCull = Category.CreateEntry("ParticleCull", true, "Pause distant particles");
            ShadowCull = Category.CreateEntry("ShadowCull", true, "Disable distant shadows");
            QualityTweaks = Category.CreateEntry("QualityTweaks", true, "Apply crowded-lobby quality tweaks");
            AdaptiveQuality = Category.CreateEntry("AdaptiveQuality", true, "Scale quality from FPS");
            IncrementalGc = Category.CreateEntry("IncrementalGC", true, "Use incremental GC");
            OcclusionCulling = Category.CreateEntry("OcclusionCulling", true, "Force occlusion culling");
            NearDistance = Category.CreateEntry("NearDistance", 18f, "Full detail distance");
            FarDistance = Category.CreateEntry("FarDistance", 55f, "Cull / sleep distance");
            ScanInterval = Category.CreateEntry("ScanInterval", 0.35f, "Seconds between prop scans");
            MaxActiveProps = Category.CreateEntry("MaxActiveProps", 80, "Soft budget for nearby props");
            TargetFps = Category.CreateEntry("TargetFPS", 72f, "Adaptive quality target FPS");
            HostAutoClean = Category.CreateEntry("HostAutoClean", false, "Host: auto despawn clutter");
            HostCleanInterval = Category.CreateEntry("HostCleanInterval", 180f, "Host: auto clean seconds");
            HostPropThreshold = Category.CreateEntry("HostPropThreshold", 120, "Host: clean when prop count exceeds");
            HostMemoryClean = Category.CreateEntry("HostMemoryClean", true, "Unload unused assets after clean");

            // Passing writeDistances false keeps the stored near and far distances and prop budget
            // at startup. The six toggles from PropCull to AdaptiveQuality are still set from the
            // preset on every start, so their saved values are replaced.
            ApplyPreset(Preset.Value, writeDistances: false);
        }

        /// <summary>
        /// Any exception from saving is swallowed, so menu callbacks carry on even when the write
        /// fails.
        /// </summary>
        public static void Save()
        {
            try
            {
                MelonPreferences.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The preset number is stored as given. Each branch writes distances and budget only when
        /// writeDistances is true, and then sets the toggles. Every branch sets PropCull through
        /// QualityTweaks to true, and only preset 0 turns AdaptiveQuality off. IncrementalGc and
        /// OcclusionCulling are never touched here. Example: ApplyPreset(3) gives Near 12, Far 35,
        /// budget 40 and AdaptiveQuality on.
        /// </summary>
        public static void ApplyPreset(int preset, bool writeDistances = true)
        {
            Preset.Value = preset;

            switch (preset)
            {
                case 0:
                    if (writeDistances)
                    {
                        NearDistance.Value = 24f;
                        FarDistance.Value = 70f;
                        MaxActiveProps.Value = 120;
                    }

                    PropCull.Value = true;
                    RigidbodySleep.Value = true;
                    ParticleCull.Value = true;
                    ShadowCull.Value = true;
                    QualityTweaks.Value = true;
                    AdaptiveQuality.Value = false;
                    break;

                case 1:
                    if (writeDistances)
                    {
                        NearDistance.Value = 20f;
                        FarDistance.Value = 60f;
                        MaxActiveProps.Value = 90;
                    }

                    PropCull.Value = true;
                    RigidbodySleep.Value = true;
                    ParticleCull.Value = true;
                    ShadowCull.Value = true;
                    QualityTweaks.Value = true;
                    AdaptiveQuality.Value = true;
                    break;

                case 3:
                    if (writeDistances)
                    {
                        NearDistance.Value = 12f;
                        FarDistance.Value = 35f;
                        MaxActiveProps.Value = 40;
                    }

                    PropCull.Value = true;
                    RigidbodySleep.Value = true;
                    ParticleCull.Value = true;
                    ShadowCull.Value = true;
                    QualityTweaks.Value = true;
                    AdaptiveQuality.Value = true;
                    break;

                // Preset 2 and any out-of-range number, such as 7 or -1, land here with 16, 48 and
                // 70. Preset.Value still keeps the raw number.
                default:
                    if (writeDistances)
                    {
                        NearDistance.Value = 16f;
                        FarDistance.Value = 48f;
                        MaxActiveProps.Value = 70;
                    }

                    PropCull.Value = true;
                    RigidbodySleep.Value = true;
                    ParticleCull.Value = true;
                    ShadowCull.Value = true;
                    QualityTweaks.Value = true;
                    AdaptiveQuality.Value = true;
                    break;
            }

            // Saves once after all entries are written.
            Save();
        }

        /// <summary>
        /// The mapping mirrors ApplyPreset, so an out-of-range number both behaves as and is
        /// labelled Crowded.
        /// </summary>
        public static string PresetName(int preset)
        {
            return preset switch
            {
                0 => "Balanced",
                1 => "Performance",
                3 => "Extreme",
                _ => "Crowded",
            };
        }
    }
}
