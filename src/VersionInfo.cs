/*
 * Holds the plugin's name constants and its version, read from the executing assembly. It also
 * checks the loaded LSPDFR assembly version against a fixed inclusive range.
 * TryGetLoadedLspdfrVersion yields a version that IsLspdfrSupported tests against the bounds, and
 * GetSupportRangeText renders those same bounds as text.
 */
using LSPD_First_Response;
using Rage;
using System;
using System.Reflection;

namespace WestCoastCallouts
{
    internal static class VersionInfo
    {
        public const string PluginName = "West Coast Callouts";

        public const string AuthorName = "IxvaRel";

        public static readonly string PluginVersion =
            Assembly.GetExecutingAssembly()
                    .GetName()
                    .Version
                    .ToString(3);

        public static readonly Version SupportedLspdfrMinVersion =
            new Version(0, 4, 0, 0);

        /// <summary>
        /// The revision takes part in the comparison, so 0.4.9573.1 is above this maximum and
        /// unsupported.
        /// </summary>
        public static readonly Version SupportedLspdfrMaxVersion =
            new Version(0, 4, 9573, 0);

        public static bool TryGetLoadedLspdfrVersion(out Version version)
        {
            // The out value must be set on every path; it stays null whenever detection fails.
            version = null;

            try
            {
                System.Reflection.Assembly asm = typeof(LSPD_First_Response.Mod.API.Functions).Assembly;

                if (asm == null)
                {
                    Game.LogTrivial($"[West Coast Callouts] Failed to locate LSPDFR assembly.");
                    return false;
                }

                // The assembly name's version can be null, in which case the method returns false
                // while still logging the detection line.
                version = asm.GetName().Version;

                Game.LogTrivial(
                    $"[{PluginName}] Detected LSPDFR Version: {version}");

                return version != null;
            }
            catch (Exception ex)
            {
                Game.LogTrivial(
                    $"[{PluginName}] Error detecting LSPDFR version: {ex}");

                return false;
            }
        }

        public static bool IsLspdfrSupported(Version loadedVersion)
        {
            // A null version counts as supported, so failing to detect the version never blocks
            // loading.
            if (loadedVersion == null)
            {
                Game.LogTrivial("[West Coast Callouts] LSPDFR version is null, skipping compatibility check.");
                return true;
            }

            bool supported =
                loadedVersion >= SupportedLspdfrMinVersion &&
                loadedVersion <= SupportedLspdfrMaxVersion;

            Game.LogTrivial(
                $"[West Coast Callouts] Compatibility Check -> " +
                $"Loaded: {loadedVersion} | " +
                $"Supported Range: {SupportedLspdfrMinVersion} - {SupportedLspdfrMaxVersion} | " +
                $"Supported: {supported}"
            );

            return supported;
        }

        public static string GetSupportRangeText()
        {
            return $"{SupportedLspdfrMinVersion} - " +
                   $"{SupportedLspdfrMaxVersion}";
        }
    }
}
