// Stand-in for BepInEx's setting descriptions: ConfigDefinition (section and key), ConfigDescription
// (text, acceptable values, tags for mods menus), the acceptable-value range and list, and the text
// form of bool, int, float, string and enum values in the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            !(other is null) && string.Equals(Section, other.Section, StringComparison.Ordinal)
            && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Section) * 31 + StringComparer.Ordinal.GetHashCode(Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>Objects for other plug-ins to read, such as a mods menu's attributes.</summary>
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>The nearest acceptable value: a range's bound, or a list's first value for an unlisted one.</summary>
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line the settings file shows for these values.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (!(value is T)) return value;
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) =>
            value is T && MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ValueText.Write(MinValue, typeof(T)) + " to " + ValueText.Write(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        // A list has no nearest value: an unlisted value becomes the first listed one.
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) =>
            value is T t && AcceptableValues.Any(a => a == null ? t == null : a.Equals(t));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ValueText.Write(v, typeof(T))));
    }

    /// <summary>The text form of setting values, in the invariant culture.</summary>
    internal static class ValueText
    {
        public static string Write(object value, Type type)
        {
            if (value == null) return string.Empty;
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.GetName(type, value) ?? value.ToString();
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (text == null) return false;
            if (type == typeof(string))
            {
                value = text;
                return true;
            }
            text = text.Trim();
            if (type == typeof(bool))
            {
                if (!bool.TryParse(text, out bool b)) return false;
                value = b;
                return true;
            }
            if (type == typeof(int))
            {
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return false;
                value = i;
                return true;
            }
            if (type == typeof(float))
            {
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return false;
                value = f;
                return true;
            }
            if (type.IsEnum)
            {
                // As Enum.Parse reads it: a name in any case, or any number, one naming no member too.
                if (!Enum.TryParse(type, text, true, out object e)) return false;
                value = e;
                return true;
            }
            return false;
        }

        /// <summary>A boxed value as <paramref name="type"/>: the same type as is, text parsed, numbers converted.</summary>
        public static object Convert(object value, Type type)
        {
            if (value == null) return null;
            if (type.IsInstanceOfType(value)) return value;
            if (value is string s && type != typeof(string))
            {
                if (TryRead(s, type, out object read)) return read;
                throw new ArgumentException("\"" + s + "\" is not a " + type.Name + ".", nameof(value));
            }
            if (type.IsEnum) return Enum.ToObject(type, value);
            if (type == typeof(string)) return Write(value, value.GetType());
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
