using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;


namespace NormeNia
{
    /// <summary>
    /// Wording and behaviour of the in-game settings, on top of what BepInEx creates.
    ///
    /// A setting's hover text starts with the plain sentence from the active
    /// language file (cfg.<Key>.plain), or the built-in one when the file has none.
    /// The long description, the label, the page title and the choice words are
    /// filled in separately.
    ///
    /// Renaming has a hard limit: the section and key inside the config file are
    /// never changed, or the mod would lose the values saved inside it.
    /// The values keep their internal words too, which is what the mod reads.
    /// Everything shown is a card on top of that.
    ///
    /// The description lives in a backing field that BepInEx and Configuration Manager read on
    /// every scan, so replacing it here, again whenever the language changes, drives both the .cfg
    /// and the settings window.
    /// </summary>
    internal static class ConfigText
    {
        /// <summary>
        /// Description has no public setter, so its compiler-made backing field is written
        /// directly. When the field cannot be found, TagOf and Apply do nothing.
        /// </summary>
        private static readonly FieldInfo DescriptionField = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
        /// <summary>
        /// The first description seen for each setting, kept so a later Apply in another language
        /// starts from the author's text, not from a translation installed earlier.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, ConfigDescription> Original = new Dictionary<ConfigEntryBase, ConfigDescription>();
        /// <summary>
        /// Choice words keyed "&lt;Key&gt;.&lt;Name&gt;" with the "val." prefix cut off, e.g.
        /// "val.Mode.Fast" is stored as "Mode.Fast". Filled by Apply and read by ChoiceDrawer on
        /// every draw.
        /// </summary>
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The setting's Manager tag, added to it when it has none; null without a setting.</summary>
        public static ConfigurationManagerAttributes TagOf(ConfigEntryBase entry)
        {
            if (entry == null || DescriptionField == null) return null;
            ConfigDescription description = entry.Description;
            foreach (object tag in description.Tags)
                if (tag is ConfigurationManagerAttributes attrs) return attrs;
            ConfigurationManagerAttributes created = new ConfigurationManagerAttributes();
            List<object> tags = new List<object>(description.Tags) { created };
            // Tags cannot be extended in place, so the description is replaced by one with the new
            // tag added.
            DescriptionField.SetValue(entry, new ConfigDescription(description.Description, description.AcceptableValues, tags.ToArray()));
            return created;
        }

        /// <summary>
        /// Puts the active language's wording on every setting. Settings the
        /// language does not translate get their original text back.
        /// </summary>
        public static void Apply(ConfigFile config, string language)
        {
            if (config == null || DescriptionField == null) return;
            Dictionary<string, string> table = Translations.LoadOverrides(language) ?? new Dictionary<string, string>();
            Values.Clear();
            foreach (KeyValuePair<string, string> pair in table)
                if (pair.Key.StartsWith("val.", StringComparison.Ordinal) && !string.IsNullOrEmpty(pair.Value))
                    Values[pair.Key.Substring(4)] = pair.Value;
            int changed = 0;
            List<string> exposed = new List<string>();
            foreach (ConfigDefinition defn in new List<ConfigDefinition>(config.Keys))
            {
                ConfigEntryBase entry = config[defn];
                // Must run before this entry's description is replaced below, or the translated
                // text would be remembered as the original.
                if (!Original.TryGetValue(entry, out ConfigDescription english)) Original[entry] = english = entry.Description;
                // On the general pages the language may replace the long
                // description and the label of a setting.
                bool general = Sections.IsGeneral(defn.Section);
                string longText = null;
                string presented = null;
                if (general)
                {
                    table.TryGetValue("cfg." + defn.Key + ".desc", out longText);
                    table.TryGetValue("cfg." + defn.Key + ".name", out presented);
                }

                // The setting says for itself whether a person may touch it: the
                // browsable flag of its Manager tag. A hidden setting gets no
                // plain sentence.
                bool hidden = false;
                foreach (object tag in english.Tags)
                    if (tag is ConfigurationManagerAttributes attr && attr.Browsable == false) hidden = true;
                string plain = null;
                if (!hidden)
                {
                    // An empty plain sentence in the language file counts as missing and falls
                    // back to the built-in one.
                    if (!table.TryGetValue("cfg." + defn.Key + ".plain", out plain) || string.IsNullOrEmpty(plain))
                        plain = ConfigPlain.For(Sections.LogicalOf(defn.Section), defn.Key);
                    if (string.IsNullOrEmpty(plain)) exposed.Add(defn.Section + "/" + defn.Key);
                }
                // A translation can rename a section the same way it renames a setting:
                // the key keeps the English name (that is what the .cfg file keeps as
                // it is) and the screen shows whatever the language says.
                table.TryGetValue("cat." + defn.Section, out string heading);
                // Enum settings are drawn as a row of buttons instead of the check
                // box, text box or dropdown the screen would build from the setting
                // type: one button per choice, the active one held down, a click
                // saves the choice. Only done when the language provides a word for
                // a choice.
                bool choices = false;
                if (entry.SettingType.IsEnum)
                    foreach (string name in Enum.GetNames(entry.SettingType))
                        choices = choices || Values.ContainsKey(defn.Key + "." + name);
                string visible = string.IsNullOrEmpty(longText) ? english.Description : longText;
                // Plain sentence first, then the long text after a blank line, e.g. "Faster
                // boats." and "Multiplies speed." become "Faster boats.\n\nMultiplies speed.".
                // Either one alone when the other is empty.
                string tip = string.IsNullOrEmpty(plain) ? visible : string.IsNullOrEmpty(visible) ? plain : plain + "\n\n" + visible;

                // What the page currently offers about this setting, whoever last wrote it.
                ConfigurationManagerAttributes offered = null;
                // Read from the current description, last Manager tag winning, so Browsable and
                // ReadOnly set since the last Apply survive a language change.
                foreach (object tag in entry.Description.Tags)
                    if (tag is ConfigurationManagerAttributes attrs) offered = attrs;
                ConfigurationManagerAttributes authored = null;
                foreach (object tag in english.Tags)
                    if (tag is ConfigurationManagerAttributes attrs) authored = attrs;

                // Back to the author's own text, when nothing translates this one.
                // A Browsable or ReadOnly set since the last Apply takes the copy below, which keeps it.
                if (tip == english.Description && string.IsNullOrEmpty(presented) && string.IsNullOrEmpty(heading) && !choices
                    && offered?.Browsable == authored?.Browsable && offered?.ReadOnly == authored?.ReadOnly)
                {
                    // Reference comparison: only counts when a translated description had replaced
                    // the original.
                    if (entry.Description != english) { DescriptionField.SetValue(entry, english); changed++; }
                    continue;
                }

                // The original tags are only read: the new description gets a copy,
                // with its own copy of the Manager tag.
                List<object> changedAttributes = new List<object>();
                ConfigurationManagerAttributes extra = null;
                foreach (object tag in english.Tags)
                {
                    // The Manager tag is copied so DispName, Category and CustomDrawer never land
                    // on the original tag; otherwise going back to English would keep the
                    // translated label.
                    if (tag is ConfigurationManagerAttributes attrs) changedAttributes.Add(extra = attrs.Copy());
                    else changedAttributes.Add(tag);
                }
                // Without existing attributes, a new one is needed to carry the translated
                // label.
                if (extra == null) changedAttributes.Add(extra = new ConfigurationManagerAttributes());
                if (offered != null)
                {
                    extra.Browsable = offered.Browsable;
                    extra.ReadOnly = offered.ReadOnly;
                }
                if (!string.IsNullOrEmpty(presented)) extra.DispName = presented;
                if (!string.IsNullOrEmpty(heading)) extra.Category = heading;
                // A drawer already on the setting is kept.
                if (choices && extra.CustomDrawer == null) extra.CustomDrawer = ChoiceDrawer.Draw;
                if (entry.Description.Description != tip) changed++;
                // The acceptable values are kept, so a translated setting keeps its allowed range.
                // With only a label translated, the original description stays.
                DescriptionField.SetValue(entry, new ConfigDescription(tip, english.AcceptableValues, changedAttributes.ToArray()));
            }

            if (exposed.Count > 0)
                Plugin.Log.LogWarning("Settings with no plain hover sentence (" + exposed.Count + "): " + string.Join(", ", exposed.GetRange(0, Math.Min(12, exposed.Count)).ToArray()));
            if (changed > 0)
            {
                // Writes the new descriptions into the .cfg comments; sections, keys and values
                // stay as they are.
                config.Save();
                Plugin.Log.LogInfo("Settings text: " + changed + " setting(s) updated (" + language + ").");
            }
        }

        /// <summary>
        /// Adds, to the folder's translation template, every page title and, for
        /// the general pages, every setting's wording that the template does not
        /// have yet, so a new language can translate the settings without anyone
        /// having read a config file.
        /// </summary>
        public static void AppendTemplate(ConfigFile config, string directory)
        {
            string path = Path.Combine(directory, "carturpins_names_english_template.txt");
            if (config == null || !File.Exists(path)) return;
            try
            {
                string template = File.ReadAllText(path, Encoding.UTF8);
                StringBuilder added = new StringBuilder();
                HashSet<string> sections = new HashSet<string>();
                foreach (ConfigDefinition defn in config.Keys)
                {
                    // Offers the untranslated description even after Apply has replaced it.
                    // Without an earlier Apply the current description is used, which is then
                    // still the author's.
                    if (!Original.TryGetValue(config[defn], out ConfigDescription english)) english = config[defn].Description;
                    // Each page is checked once, on its first setting.
                    if (sections.Add(defn.Section) && !template.Contains("cat." + defn.Section + "="))
                        added.AppendLine("cat." + defn.Section + "=" + defn.Section);
                    if (!Sections.IsGeneral(defn.Section)) continue;
                    string sentence = ConfigPlain.For(Sections.LogicalOf(defn.Section), defn.Key);
                    if (!string.IsNullOrEmpty(sentence) && !template.Contains("cfg." + defn.Key + ".plain="))
                        added.AppendLine("cfg." + defn.Key + ".plain=" + sentence);
                    if (config[defn].SettingType.IsEnum)
                        foreach (string word in Enum.GetNames(config[defn].SettingType))
                            if (!template.Contains("val." + defn.Key + "." + word + "="))
                                added.AppendLine("val." + defn.Key + "." + word + "=" + word);
                    // Name and description are added as a pair, so an existing .desc line means
                    // both are there.
                    // Contains also matches commented-out keys, so a key is never appended twice.
                    // Empty descriptions are not offered.
                    if (template.Contains("cfg." + defn.Key + ".desc=") || string.IsNullOrEmpty(english.Description)) continue;
                    added.AppendLine("cfg." + defn.Key + ".name=" + defn.Key);
                    // Line breaks are flattened because each template entry is one line.
                    added.AppendLine("cfg." + defn.Key + ".desc=" + english.Description.Replace("\r", "").Replace("\n", " "));
                }
                // The leading newline keeps the header off the last line when the file has no
                // trailing newline.
                if (added.Length > 0)
                    File.AppendAllText(path, "\n# Settings text. cfg.<Key>.plain is the one sentence shown first when a setting is hovered; .desc is the long\n# description in the .cfg and the mod manager; .name is the label Configuration Manager (F1) shows. cat.<Page> titles a page:\n# keep its number so the pages stay in order. val.<Key>.<Value> names a choice; what is saved stays the English value.\n# The key in the .cfg file itself cannot be renamed.\n" + added, new UTF8Encoding(false));
            }
            catch (Exception error) { Plugin.Log.LogWarning("Could not add the settings text to the translation template: " + error.Message); }
        }

        /// <summary>The row of buttons that replaces the drop-down of an enum setting.</summary>
        private static class ChoiceDrawer
        {
            public static void Draw(ConfigEntryBase entry)
            {
                // Matched by name, so a value that is no single enum name holds no button down.
                string current = entry.BoxedValue == null ? "" : entry.BoxedValue.ToString();
                GUILayout.BeginHorizontal();
                foreach (string name in Enum.GetNames(entry.SettingType))
                {
                    bool active = name == current;
                    string shown = Values.TryGetValue(entry.Definition.Key + "." + name, out string label) ? label : name;
                    // Toggle returns true for a button that is held down, so the active check
                    // stops a save on every frame; only a click on an unpressed button saves.
                    if (GUILayout.Toggle(active, shown, GUI.skin.button, GUILayout.ExpandWidth(false)) && !active)
                        entry.BoxedValue = Enum.Parse(entry.SettingType, name);
                }
                GUILayout.EndHorizontal();
            }
        }
    }
}
