// Stands in for the BepInEx mod loader: settings, their descriptions and acceptable values.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty here; in BepInEx, ConfigDescription throws
            // ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        /// <summary>The "# Acceptable ..." comment line of the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// This stub makes no checks. BepInEx throws ArgumentNullException for a null bound, and
        /// ArgumentException unless MinValue is below MaxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TypeText.ToText(MinValue, typeof(T)) + " to " + TypeText.ToText(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        /// <summary>An auto-property on purpose: callers replace it through its backing field.</summary>
        public ConfigDescription Description { get; private set; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription;
        }

        public string GetSerializedValue() => TypeText.ToText(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = TypeText.FromText(value, SettingType);

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        /// <summary>The comment lines above the setting in the .cfg file.</summary>
        internal IEnumerable<string> Comments()
        {
            if (Description.Description.Length > 0)
                foreach (string line in Description.Description.Replace("\r", "").Split('\n')) yield return "## " + line;
            yield return "# Setting type: " + SettingType.Name;
            yield return "# Default value: " + TypeText.ToText(DefaultValue, SettingType);
            if (Description.AcceptableValues != null) yield return Description.AcceptableValues.ToDescriptionString();
            else if (SettingType.IsEnum) yield return "# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        /// <summary>Kept within the acceptable values; a change is announced and saved.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                // Fires with this entry as sender and empty arguments. In BepInEx the event is
                // relayed from the ConfigFile's SettingChanged, so its sender is the file and its
                // arguments are a SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
