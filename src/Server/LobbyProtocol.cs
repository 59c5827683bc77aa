/*
 * Frames JSON messages on a TCP stream. Write serializes a JObject compactly and prefixes its
 * UTF-8 byte length as four big-endian bytes. Read takes the four header bytes, checks the length,
 * then reads exactly that many body bytes and parses them. ReadExactly loops because one stream
 * read may return fewer bytes than asked. ToHex and FromHex turn byte arrays into two-digit hex
 * text and back.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;
using ValheimMMO.Server.Transfer;

namespace ValheimMMO.Server
{
    // The character lobby's wire format: a TCP byte stream of length-prefixed
    // JSON frames, [4-byte big-endian length][UTF-8 JSON].
    public static class LobbyProtocol
    {
        public const int DefaultPort = 2459;        // TCP

        /// <summary>One frame's payload cap.</summary>
        public const int MaxMessage = 512 * 1024;

        public static void Write(NetworkStream stream, JObject message)
        {
            var body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            // The cap applies to encoded bytes, not characters, and a body of exactly MaxMessage
            // bytes still passes.
            if (body.Length > MaxMessage) throw new InvalidDataException("lobby message too large");
            // Each byte cast keeps the low eight bits, so a length of 300 (0x12C) goes out as 0,
            // 0, 1, 44.
            var header = new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length };
            stream.Write(header, 0, 4);
            stream.Write(body, 0, body.Length);
        }

        /// <summary>One frame, or null for a clean close between frames.</summary>
        public static JObject Read(NetworkStream stream, int maxBytes = MaxMessage)
        {
            var header = ReadExactly(stream, 4);
            if (header == null) return null;
            var length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            // A header whose first byte is 0x80 or more shifts into the sign bit and comes out
            // negative, so it fails here along with zero.
            if (length <= 0 || length > maxBytes) throw new InvalidDataException("bad lobby message length " + length);
            // Once a header has arrived, a missing body is an error rather than a clean close.
            var body = ReadExactly(stream, length) ?? throw new EndOfStreamException();
            return JObject.Parse(Encoding.UTF8.GetString(body));
        }

        /// <summary>Exactly <paramref name="count"/> bytes, null at a clean
        /// close before the first byte; EndOfStream mid-frame.</summary>
        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var data = new byte[count];
            var read = 0;
            while (read < count)
            {
                var chunk = stream.Read(data, read, count - read);
                // A zero read means the peer closed. That counts as clean only when no byte of
                // this block has arrived.
                if (chunk <= 0) return read == 0 ? null : throw new EndOfStreamException();
                read += chunk;
            }
            return data;
        }

        public static string ToHex(byte[] bytes, int length)
        {
            var sb = new StringBuilder(length * 2);
            // Only the first length bytes are written, so length must not exceed the array.
            for (var i = 0; i < length; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>Throws FormatException on anything that isn't hex.</summary>
        public static byte[] FromHex(string hex)
        {
            // An empty string passes and yields an empty array.
            if (hex == null || hex.Length % 2 != 0) throw new FormatException("bad hex");
            var data = new byte[hex.Length / 2];
            for (var i = 0; i < data.Length; i++) data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return data;
        }
    }
}
