/*
 * Compares the installed plugin version with a version string downloaded from
 * PluginConfig.UpdateVersionUrl. If the downloaded version is newer, the player gets an in-game
 * notification and the result is logged; otherwise only an up-to-date line is logged. The check
 * blocks the calling thread, and every exception is caught and logged, so it never throws to its
 * caller.
 */
using Rage;
using System;
using System.Net;

namespace WestCoastCallouts
{
    internal static class UpdateChecker
    {
        internal const string VersionUrl =
            "https://raw.githubusercontent.com/IxvaRel/WestCoastCallouts/refs/heads/main/version.txt";

        public static void CheckForUpdates()
        {
            try
            {
                // This replaces the process-wide protocol setting with TLS 1.2 only, rather than
                // adding to it, before the HTTPS request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (WebClient client = new WebClient())
                {
                    // Trim strips surrounding whitespace, such as a trailing newline, which the
                    // Version constructor would reject.
                    string latestVersionString =
                        client.DownloadString(PluginConfig.UpdateVersionUrl).Trim();

                    Version installedVersion =
                        new Version(VersionInfo.PluginVersion);

                    Version latestVersion =
                        new Version(latestVersionString);

                    if (latestVersion > installedVersion)
                    {
                        Game.DisplayNotification(
                            "~g~West Coast Callouts Update Available!~s~\n" +
                            $"Installed: ~r~{installedVersion}~s~\n" +
                            $"Latest: ~g~{latestVersion}~s~\n" +
                            "Download the newest version from lcpdfr.com"
                        );

                        Game.LogTrivial(
                            "[West Coast Callouts] Update available. " +
                            $"Installed: {installedVersion} | Latest: {latestVersion}"
                        );
                    }
                    else
                    {
                        Game.LogTrivial(
                            "[West Coast Callouts] Plugin is up to date."
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches network failures and malformed version text from either Version
                // constructor, and logs the full exception.
                Game.LogTrivial(
                    $"[West Coast Callouts] Update check failed: {ex}"
                );
            }
        }
    }
}
