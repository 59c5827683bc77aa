// Stand-in for BepInEx's KeyboardShortcut (a key with optional modifier keys, as a setting value).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _allKeys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => (_allKeys ?? new KeyCode[0]).Skip(1);

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            KeyCode main = MainKey;
            if (main == KeyCode.None) return false;
            return Input.GetKeyDown(main) && Modifiers.All(Input.GetKey);
        }

        /// <summary>"Main + Modifier + ..."; empty when no key is set.</summary>
        public string Serialize() => MainKey == KeyCode.None ? string.Empty : string.Join(" + ", _allKeys.Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return Empty;
            KeyCode[] keys = str.Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => (_allKeys ?? new KeyCode[0]).SequenceEqual(other._allKeys ?? new KeyCode[0]);

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => MainKey.GetHashCode();

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _allKeys.Select(k => k.ToString()));
    }
}
