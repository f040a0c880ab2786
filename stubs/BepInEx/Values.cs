// Stand-in for BepInEx's setting values (BepInEx.Configuration: AcceptableValue*, TomlTypeConverter, KeyboardShortcut), written for this project's tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>What values a setting accepts; a setting's value is clamped by it on each set.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The comment line written above the setting in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null || minValue == null) throw new ArgumentNullException(maxValue == null ? nameof(maxValue) : nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        /// <summary>A value in the list stays; any other becomes the list's first value.</summary>
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }

    /// <summary>Converts setting values to and from their text in the .cfg file (invariant culture).</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            // Strings are written and read unchanged in this stub, unlike BepInEx, which escapes
            // backslashes, quotes and line breaks on writing and unescapes them on reading.
            if (valueType == typeof(string)) return (string)value ?? "";
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (valueType == typeof(long)) return ((long)value).ToString(CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (valueType == typeof(double)) return ((double)value).ToString(CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return Enum.Format(valueType, value, "G");
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType == typeof(Color))
            {
                var c = (Color)value;
                return Byte(c.r) + Byte(c.g) + Byte(c.b) + Byte(c.a);
            }
            // Only the types listed above convert in this stub; BepInEx also converts the other
            // integer types, decimal and several Unity vector types, and lets callers add
            // converters.
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(string)) return value;
            string text = value.Trim();
            if (valueType == typeof(bool)) return bool.Parse(text);
            if (valueType == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(long)) return long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return Enum.Parse(valueType, text, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (valueType == typeof(Color))
            {
                string hex = text.TrimStart('#');
                if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
                    throw new FormatException("\"" + value + "\" is not a color (RRGGBB or RRGGBBAA)");
                float Part(int i) => int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
                return new Color(Part(0), Part(1), Part(2), hex.Length == 8 ? Part(3) : 1f);
            }
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long)
            || type == typeof(float) || type == typeof(double) || type.IsEnum
            || type == typeof(KeyboardShortcut) || type == typeof(Color);

        private static string Byte(float component) =>
            ((int)Math.Round(Math.Clamp(component, 0f, 1f) * 255f)).ToString("X2", CultureInfo.InvariantCulture);
    }

    /// <summary>A main key with modifier keys held with it, written as "Main + Mod1 + Mod2".</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // When the main key is None, this stub silently drops the modifiers, unlike BepInEx,
            // which throws ArgumentException if modifiers are given with a None main key.
            _modifiers = mainKey == KeyCode.None
                ? Array.Empty<KeyCode>()
                : (modifiers ?? Array.Empty<KeyCode>()).Where(key => key != KeyCode.None && key != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public string Serialize() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>Reads the text of Serialize; throws FormatException on a name that is no KeyCode.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            // A bad key name throws here, unlike BepInEx, which logs the error and returns Empty.
            KeyCode[] keys = (str ?? "").Split(new[] { '+', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => Enum.TryParse(name, true, out KeyCode key) && !int.TryParse(name, out _)
                    ? key : throw new FormatException("\"" + name + "\" is not a key"))
                .ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) =>
            MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey * 397, (hash, key) => hash ^ ((int)key * 31));

        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);

        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);

        public override string ToString() => Serialize();
    }
}
