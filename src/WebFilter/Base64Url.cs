using System;

namespace WebFilter
{
    // Base64url (RFC 4648 section 5) without padding, as WebAuthn and the unlock proof use it.
    internal static class Base64Url
    {
        public static string EncodeBase64Url(byte[] data)
        {
            if (data == null) return "";
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // The bytes of the text, or null when it is missing, holds anything but the base64url
        // alphabet (padding included), or decodes to more than maxBytes.
        public static byte[] DecodeBase64Url(string text, int maxBytes)
        {
            if (string.IsNullOrEmpty(text) || text.Length % 4 == 1) return null;
            // Checked before decoding, so an oversized value is never decoded: 4 characters
            // carry 3 bytes.
            if ((long)text.Length * 3 / 4 > maxBytes) return null;
            foreach (char c in text)
                if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-' || c == '_')) return null;
            string padded = text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - text.Length % 4) % 4);
            try { return Convert.FromBase64String(padded); }
            catch (FormatException) { return null; }
        }
    }
}
