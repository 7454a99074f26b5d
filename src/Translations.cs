using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;

namespace NormeNia
{
    /// <summary>
    /// The mod's own text in other languages: one file per language in the config folder,
    /// carturpins_names_&lt;language&gt;.txt, of key=value lines, made from the English template
    /// this class writes. Kind names use the game's own translations where it has them.
    /// </summary>
    internal static class Translations
    {
        private const string Prefix = "carturpins_names_";

        // The game's own localization tokens of the kinds whose in-game names it translates.
        private static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>
        {
            { "Eikthyr", "$enemy_eikthyr" }, { "The Elder", "$enemy_gdking" }, { "Bonemass", "$enemy_bonemass" },
            { "Moder", "$enemy_dragon" }, { "Yagluth", "$enemy_goblinking" }, { "The Queen", "$enemy_seekerqueen" },
            { "Fader", "$enemy_fader" }
        };

        // The words of the language last asked for, loaded once per language.
        private static string _language;
        private static Dictionary<string, string> _words;

        /// <summary>The text as a key: lower case, anything but letters and digits made "_".</summary>
        public static string Key(string text) =>
            new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

        public static string Token(string kind) => Tokens.TryGetValue(kind, out string token) ? token : kind;

        /// <summary>The game's current language's text for the key; the English when it has none.</summary>
        public static string Say(string key, string english)
        {
            string language = Localization.instance.GetSelectedLanguage();
            if (language != _language)
            {
                _language = language;
                _words = LoadOverrides(language);
            }
            return _words != null && _words.TryGetValue(key, out string text) && text.Length > 0 ? text : english;
        }

        /// <summary>The language file's key=value lines; lines starting with # are notes. Null without a file.</summary>
        public static Dictionary<string, string> LoadOverrides(string language)
        {
            string path = Path.Combine(Paths.ConfigPath, Prefix + language.ToLowerInvariant() + ".txt");
            if (!File.Exists(path)) return null;
            Dictionary<string, string> words = new Dictionary<string, string>();
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("#") || equals <= 0) continue;
                words[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return words;
        }

        /// <summary>Writes the English template from the setup menu's texts, unless it is there already.</summary>
        public static void WriteTemplate()
        {
            string path = Path.Combine(Paths.ConfigPath, Prefix + "english_template.txt");
            if (File.Exists(path)) return;
            Dictionary<string, string> words = new Dictionary<string, string>();
            SetupText.Words(words);
            StringBuilder text = new StringBuilder(
                "# Copy this file to " + Prefix + "<language>.txt, the game's language in lower case (" + Prefix + "german.txt),\n" +
                "# and translate the text after each '='. Lines starting with # are notes. Kind names come from the game.\n");
            foreach (KeyValuePair<string, string> pair in words)
                text.Append(pair.Key + "=" + pair.Value.Replace("\r", "").Replace("\n", " ") + "\n");
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }
    }
}
