using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;

namespace NormeNia
{
    // Shows the settings' descriptions in the chosen language. Each setting keeps one permanent
    // internal key in the .cfg value column (what the mod reads); the text above it - the
    // description and, in Configuration Manager, the label - comes from the language's
    // settings texts when a translation of them exists. Changing Language switches the text.
    // The actual description lives in a BackingField that BepInEx and Configuration Manager read
    // on every scan, so replacing it here is what drives both the .cfg and the settings window.
    internal static class ConfigText
    {
        private static readonly FieldInfo DescriptionField = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");

        /// <summary>
        /// Holds each entry's first-seen description, so a later Apply for another language starts
        /// from the untranslated text and not from an earlier translation.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, ConfigDescription> Original = new Dictionary<ConfigEntryBase, ConfigDescription>();

        public static void Apply(ConfigFile config, string language)
        {
            if (config == null || DescriptionField == null)
            {
                return;
            }

            var values = Translations.LoadOverrides(language) ?? new Dictionary<string, string>();
            int shown = 0;
            foreach (var definition in new List<ConfigDefinition>(config.Keys))
            {
                if (!Sections.IsGeneral(definition.Section))
                {
                    continue;
                }

                var entry = config[definition];
                ConfigDescription original;
                if (!Original.TryGetValue(entry, out original))
                {
                    // Recorded before any replacement, so this is always the untranslated
                    // description.
                    Original[entry] = original = entry.Description;
                }

                string description;
                values.TryGetValue("cfg." + definition.Key + ".desc", out description);
                string label;
                values.TryGetValue("cfg." + definition.Key + ".name", out label);

                if (string.IsNullOrEmpty(description) && string.IsNullOrEmpty(label))
                {
                    // Restores the original only if a translation was applied before; otherwise
                    // the entry is left as it is and is not counted.
                    if (!ReferenceEquals(entry.Description, original))
                    {
                        DescriptionField.SetValue(entry, original);
                        shown++;
                    }

                    continue;
                }

                var tags = new List<object>();
                ConfigurationManagerAttributes attributes = null;
                foreach (var tag in original.Tags)
                {
                    var existing = tag as ConfigurationManagerAttributes;
                    if (existing != null)
                    {
                        // The attributes are copied, not edited, so the original tags keep their
                        // label and switching back to a language without a translation restores
                        // it.
                        tags.Add(attributes = existing.Copy());
                    }
                    else
                    {
                        tags.Add(tag);
                    }
                }

                if (attributes == null)
                {
                    // Without existing attributes, a new one is needed to carry the translated
                    // label.
                    tags.Add(attributes = new ConfigurationManagerAttributes());
                }

                if (!string.IsNullOrEmpty(label))
                {
                    attributes.DispName = label;
                }

                // The acceptable values are kept, so a translated setting keeps its allowed range.
                // With only a label translated, the original description stays.
                DescriptionField.SetValue(entry, new ConfigDescription(
                    string.IsNullOrEmpty(description) ? original.Description : description,
                    original.AcceptableValues,
                    tags.ToArray()));
                shown++;
            }

            // The file is saved only when some text changed, which rewrites the descriptions in
            // the .cfg.
            if (shown > 0)
            {
                config.Save();
                Plugin.Log.LogInfo($"Settings text: {shown} setting(s) shown in {language}.");
            }
        }

        // Offers the settings texts from the config to translators, appended at the end of the
        // template. Keys already present (also as comments) are left alone.
        public static void AppendTemplate(ConfigFile config, string directory)
        {
            var path = Path.Combine(directory, "carturpins_names_english_template.txt");
            if (config == null || !File.Exists(path))
            {
                return;
            }

            try
            {
                var existing = File.ReadAllText(path, Encoding.UTF8);
                var missing = new StringBuilder();
                foreach (var definition in config.Keys)
                {
                    if (!Sections.IsGeneral(definition.Section))
                    {
                        continue;
                    }

                    var entry = config[definition];
                    ConfigDescription original;
                    // Offers the untranslated description even after Apply has replaced it.
                    var description = Original.TryGetValue(entry, out original) ? original : entry.Description;
                    // Contains also matches commented-out keys, so a key is never appended twice.
                    // Empty descriptions are not offered.
                    if (string.IsNullOrEmpty(description.Description) || existing.Contains("cfg." + definition.Key + ".desc="))
                    {
                        continue;
                    }

                    missing.AppendLine("cfg." + definition.Key + ".name=" + definition.Key);
                    // Line breaks are flattened because each template entry is one line.
                    missing.AppendLine("cfg." + definition.Key + ".desc=" + description.Description.Replace("\r", "").Replace("\n", " "));
                }

                if (missing.Length > 0)
                {
                    // The leading newline keeps the header off the last line when the file has no
                    // trailing newline.
                    File.AppendAllText(path, "\n# Settings text. .desc is the description in the .cfg and the mod manager; .name is the label\n# Configuration Manager (F1) shows. The key in the .cfg file itself cannot be renamed.\n" + missing, new UTF8Encoding(false));
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not add the settings text to the translation template: " + exception.Message);
            }
        }
    }
}
