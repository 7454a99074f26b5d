using System;
using System.ComponentModel;
using BepInEx.Configuration;
using UnityEngine;

namespace NormeNia
{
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
