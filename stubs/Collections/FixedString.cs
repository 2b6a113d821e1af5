// Stand-in for Unity.Collections: FixedString64Bytes/128Bytes (UTF-8 text capped at the struct's capacity).
using System;
using System.Text;

namespace Unity.Collections
{
    internal static class FixedStringText
    {
        // Keeps the longest prefix whose UTF-8 form fits the capacity, as CopyFromTruncated does.
        public static string Fit(string s, int maxBytes)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
            int n = s.Length;
            while (n > 0 && Encoding.UTF8.GetByteCount(s.Substring(0, n)) > maxBytes) n--;
            if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n);
        }
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        /// <summary>
        /// Holds a managed string rather than inline UTF-8 bytes. Unity's FixedString64Bytes is an
        /// unmanaged value, so this stub cannot stand in for it inside native containers or Burst
        /// jobs.
        /// </summary>
        private string text;
        public FixedString64Bytes(string source) { text = FixedStringText.Fit(source, 61); }
        public int Length => Encoding.UTF8.GetByteCount(text ?? "");
        public bool IsEmpty => string.IsNullOrEmpty(text);
        public override string ToString() => text ?? "";
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public bool Equals(string other) => ToString() == other;
        public override bool Equals(object obj) => obj is FixedString64Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        private string text;
        public FixedString128Bytes(string source) { text = FixedStringText.Fit(source, 125); }
        public int Length => Encoding.UTF8.GetByteCount(text ?? "");
        public bool IsEmpty => string.IsNullOrEmpty(text);
        public override string ToString() => text ?? "";
        public bool Equals(FixedString128Bytes other) => ToString() == other.ToString();
        public bool Equals(string other) => ToString() == other;
        public override bool Equals(object obj) => obj is FixedString128Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);
        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);
    }
}
