/*
 * Chooses Chinese or English from a preference in language.txt under the user's application-data
 * folder, falling back to the system UI culture; T, P and FontName pick between the two.
 */
using System;
using System.Globalization;
using System.IO;

namespace ProjectorCast
{
    /// <summary>Chinese / English texts. The language is chosen once at start and kept for the life of the process.</summary>
    internal static class L
    {
        static string SettingsFile
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProjectorCast"), "language.txt"); }
        }

        /// <summary>"auto", "zh" or "en".</summary>
        public static string Preference = Load();
        /// <summary>
        /// Static fields initialise in order, so Preference is loaded before Zh is computed; later
        /// changes to Preference or calls to Save do not change Zh.
        /// </summary>
        public static readonly bool Zh = Preference == "zh" || (Preference == "auto" && SystemIsChinese);

        public static bool SystemIsChinese
        {
            get { return CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase); }
        }

        public static string FontName { get { return Zh ? "Microsoft YaHei UI" : "Segoe UI"; } }

        public static string T(string zh, string en) { return Zh ? zh : en; }

        public static int P(int zh, int en) { return Zh ? zh : en; }

        static string Load()
        {
            try
            {
                // Only exactly "zh" or "en" after trimming count; any other content, a missing
                // file or a read error gives "auto".
                string s = File.ReadAllText(SettingsFile).Trim();
                if (s == "zh" || s == "en") return s;
            }
            catch { }
            return "auto";
        }

        public static void Save(string preference)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                File.WriteAllText(SettingsFile, preference);
            }
            catch { }
        }
    }
}
