using System;
using System.ComponentModel;
using BepInEx.Configuration;
using UnityEngine;

namespace NormeNia
{
    /// <summary>
    /// Minimal stand-in for the parts of ConfigurationManager's ConfigurationManagerAttributes
    /// class that this mod uses. ConfigurationManager reads these public fields by name via
    /// reflection, so only the field names need to agree; no ConfigurationManager assembly is
    /// required next to this mod.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool? ReadOnly;
        public string Category;
        public bool? IsAdvanced;
        public int? Order;
        public Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
        public string DispName;

        /// <summary>
        /// A shallow copy: strings and nullable values are copied, but the CustomDrawer delegate is
        /// shared with the original.
        /// </summary>
        public ConfigurationManagerAttributes Copy() => (ConfigurationManagerAttributes)MemberwiseClone();
    }
}
