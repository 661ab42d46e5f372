/*
 * Holds the mod's name, description, author, version and download link as constants, and registers
 * Core as the MelonLoader mod entry through the assembly-level MelonInfo attribute.
 */
using MelonLoader;
using FusOpt;

[assembly: MelonInfo(typeof(Core), BuildInfo.Name, BuildInfo.Version, BuildInfo.Author, BuildInfo.DownloadLink)]

namespace FusOpt
{
    public static class BuildInfo
    {
        public const string Name = "FusOpt";
        public const string Description = "Open-source Fusion lobby optimizer for crowded BONELAB servers";
        public const string Author = "PelteTix";
        public const string Version = "1.0.1";
        public const string DownloadLink = "https://github.com/PelteTix/FusOpt";
    }
}
