// Stand-in for BepInEx's TomlTypeConverter (how setting values are written to and read from the .cfg file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    internal class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => ((bool)o) ? "true" : "false", ConvertToObject = (s, t) => bool.Parse(s.Trim()) },
            [typeof(byte)] = Number(s => byte.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(sbyte)] = Number(s => sbyte.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(short)] = Number(s => short.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(ushort)] = Number(s => ushort.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(int)] = Number(s => int.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(uint)] = Number(s => uint.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(long)] = Number(s => long.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(ulong)] = Number(s => ulong.Parse(s, NumberStyles.Integer, Inv)),
            [typeof(float)] = Number(s => float.Parse(s, NumberStyles.Float, Inv)),
            [typeof(double)] = Number(s => double.Parse(s, NumberStyles.Float, Inv)),
            [typeof(decimal)] = Number(s => decimal.Parse(s, NumberStyles.Float, Inv)),
            [typeof(Color)] = new TypeConverter { ConvertToString = (o, t) => ColorToHex((Color)o), ConvertToObject = (s, t) => HexToColor(s) },
            [typeof(Vector2)] = new TypeConverter
            {
                ConvertToString = (o, t) => { var v = (Vector2)o; return Fields(("x", v.x), ("y", v.y)); },
                ConvertToObject = (s, t) => { var f = ReadFields(s); return new Vector2(f["x"], f["y"]); }
            },
            [typeof(Vector3)] = new TypeConverter
            {
                ConvertToString = (o, t) => { var v = (Vector3)o; return Fields(("x", v.x), ("y", v.y), ("z", v.z)); },
                ConvertToObject = (s, t) => { var f = ReadFields(s); return new Vector3(f["x"], f["y"], f["z"]); }
            },
            [typeof(Vector4)] = new TypeConverter
            {
                ConvertToString = (o, t) => { var v = (Vector4)o; return Fields(("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w)); },
                ConvertToObject = (s, t) => { var f = ReadFields(s); return new Vector4(f["x"], f["y"], f["z"], f["w"]); }
            },
            [typeof(Quaternion)] = new TypeConverter
            {
                ConvertToString = (o, t) => { var v = (Quaternion)o; return Fields(("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w)); },
                ConvertToObject = (s, t) => { var f = ReadFields(s); return new Quaternion(f["x"], f["y"], f["z"], f["w"]); }
            },
            [typeof(KeyboardShortcut)] = new TypeConverter
            {
                ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(),
                ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s)
            },
        };

        private static readonly TypeConverter EnumConverter = new TypeConverter
        {
            ConvertToString = (o, t) => o.ToString(),
            ConvertToObject = (s, t) => Enum.Parse(t, s.Trim(), true)
        };

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        internal static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) return EnumConverter;
            lock (Converters) return Converters.TryGetValue(valueType, out TypeConverter c) ? c : null;
        }

        internal static bool AddConverter(Type type, TypeConverter converter)
        {
            lock (Converters)
            {
                if (Converters.ContainsKey(type)) return false;
                Converters.Add(type, converter);
                return true;
            }
        }

        public static string ConvertToString(object value, Type valueType)
        {
            TypeConverter conv = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType);
            return conv.ConvertToString(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            TypeConverter conv = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return conv.ConvertToObject(value ?? string.Empty, valueType);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        public static string ConvertToString<T>(T value) => ConvertToString(value, typeof(T));

        // ---- formats ----------------------------------------------------------------

        private static TypeConverter Number(Func<string, object> parse) => new TypeConverter
        {
            ConvertToString = (o, t) => ((IFormattable)o).ToString(null, Inv),
            ConvertToObject = (s, t) => parse(s.Trim())
        };

        /// <summary>Backslash, line breaks and tabs are escaped so the value stays on one line.</summary>
        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default: b.Append(c); break;
                }
            }
            return b.ToString();
        }

        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { b.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case '\\': b.Append('\\'); break;
                    default: b.Append('\\').Append(n); break;
                }
            }
            return b.ToString();
        }

        /// <summary>RRGGBBAA when every component is a whole step of 1/255 (it reads back the same);
        /// else the components as numbers.</summary>
        private static string ColorToHex(Color c)
        {
            float[] parts = { c.r, c.g, c.b, c.a };
            if (parts.All(v => v >= 0f && v <= 1f && (float)(Math.Round(v * 255f) / 255f) == v))
                return string.Concat(parts.Select(v => ((int)Math.Round(v * 255f)).ToString("X2", Inv)));
            return Fields(("r", c.r), ("g", c.g), ("b", c.b), ("a", c.a));
        }

        private static Color HexToColor(string s)
        {
            s = s.Trim();
            if (s.StartsWith("{"))
            {
                var f = ReadFields(s);
                return new Color(f["r"], f["g"], f["b"], f.TryGetValue("a", out float a) ? a : 1f);
            }
            s = s.TrimStart('#');
            if (s.Length != 6 && s.Length != 8) throw new FormatException("Expected a colour as RRGGBB or RRGGBBAA: " + s);
            float P(int i) => int.Parse(s.Substring(i, 2), NumberStyles.HexNumber, Inv) / 255f;
            return new Color(P(0), P(2), P(4), s.Length == 8 ? P(6) : 1f);
        }

        private static string Fields(params (string name, float value)[] fields)
        {
            var b = new StringBuilder("{");
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) b.Append(',');
                b.Append('"').Append(fields[i].name).Append("\":").Append(fields[i].value.ToString(Inv));
            }
            return b.Append('}').ToString();
        }

        private static readonly Regex FieldPattern = new Regex("\"?(\\w+)\"?\\s*:\\s*([-+0-9.eE]+|NaN|-?Infinity)", RegexOptions.Compiled);

        private static Dictionary<string, float> ReadFields(string s)
        {
            var result = new Dictionary<string, float>();
            foreach (Match m in FieldPattern.Matches(s))
                result[m.Groups[1].Value.ToLowerInvariant()] = float.Parse(m.Groups[2].Value, NumberStyles.Float, Inv);
            return result;
        }
    }
}
