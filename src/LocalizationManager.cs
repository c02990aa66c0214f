/*
 * Keeps the plugin's language settings, read from an INI file under the plugin folder, and chooses
 * between English and German text where strings are used. LoadOrCreate must run before T for the
 * file's choice to count; until then the defaults select English.
 */
using LSPD_First_Response.Mod.API;
using RAGENativeUI;
using Rage;
using System;
using System.Windows.Forms;

namespace WestCoastCallouts
{
    internal static class LocalizationManager
    {
        public static string SelectedLanguage { get; private set; } = "eng";
        public static string FallbackLanguage { get; private set; } = "eng";
        public static bool EnableLanguageFallback { get; private set; } = true;

        private static readonly string BaseDir = "plugins/LSPDFR/WestCoastCallouts/Localization";
        private static readonly string SettingsPath = System.IO.Path.Combine(BaseDir, "Localization.ini");

        /// <summary>
        /// Creates the folder, and a default file if none exists, then reads the file back in every
        /// case. A fresh install and an existing one therefore go through the same read path.
        /// </summary>
        public static void LoadOrCreate()
        {
            System.IO.Directory.CreateDirectory(BaseDir);

            if (!System.IO.File.Exists(SettingsPath))
            {
                InitializationFile ini = new InitializationFile(SettingsPath);
                ini.Write("Language", "SelectedLanguage", "eng");
                ini.Write("Language", "FallbackLanguage", "eng");
                ini.Write("Language", "EnableLanguageFallback", "true");
                ini.Write("Language", "; Supported values", "eng, de");
            }

            InitializationFile file = new InitializationFile(SettingsPath);

            SelectedLanguage = Normalize(file.ReadString("Language", "SelectedLanguage", "eng"));
            FallbackLanguage = Normalize(file.ReadString("Language", "FallbackLanguage", "eng"));
            EnableLanguageFallback = file.ReadBoolean("Language", "EnableLanguageFallback", true);
        }

        /// <summary>
        /// Returns german only when the selected language is "de" and german holds non-whitespace
        /// text; in every other case, a null german included, the English text is returned.
        /// </summary>
        public static string T(string english, string german = null)
        {
            if (SelectedLanguage == "de")
            {
                if (!string.IsNullOrWhiteSpace(german))
                    return german;

                if (EnableLanguageFallback)
                    return english;
            }

            return english;
        }

        private static string Normalize(string value)
        {
            // Any value other than "de" after trimming and lowercasing becomes "eng": " DE " gives
            // "de", while "fr" or null gives "eng".
            value = (value ?? "eng").Trim().ToLowerInvariant();
            return value == "de" ? "de" : "eng";
        }
    }
}
