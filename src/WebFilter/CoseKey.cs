/*
 * Turns a CBOR-encoded COSE_Key into EC P-256 or RSA parameters and checks signatures with them.
 * Parse reads the whole buffer with ReadItem, which requires a single top-level map that ends
 * exactly at the last byte. It then takes the key type (label 1) and the algorithm (label 3) and
 * accepts only the EC2/ES256 and RSA/RS256 pairs. Parse fills the fields that Verify reads later.
 * Verify chooses its path from KeyType: the EC path first converts the DER signature to raw r||s
 * with DerToRaw.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace WebFilter
{
    // A phone's passkey public key as WebAuthn hands it over: a COSE_Key (RFC 9053), a CBOR map.
    // ES256 (EC2, P-256) and RS256 (RSA) are the algorithms phones use.
    public class CoseKey
    {
        /// <summary>
        /// These are COSE registry values: key type 2 is EC2 and 3 is RSA; algorithm -7 is ES256
        /// and -257 is RS256.
        /// </summary>
        private const int KeyTypeEc2 = 2;
        private const int KeyTypeRsa = 3;
        private const int AlgorithmEs256 = -7;
        private const int AlgorithmRs256 = -257;

        /// <summary>
        /// KeyType chooses Verify's path. Only ec is filled for EC2 keys and only rsa for RSA keys.
        /// </summary>
        private int KeyType;
        private ECParameters ec;
        private RSAParameters rsa;

        // The key, or null with the reason in error.
        public static CoseKey Parse(byte[] cbor, out string error)
        {
            error = null;
            if (cbor == null || cbor.Length == 0) { error = "no key"; return null; }
            Dictionary<long, object> map;
            try
            {
                int position = 0;
                // Malformed CBOR makes ReadItem throw a FormatException, and its message becomes
                // the error.
                map = ReadItem(cbor, ref position, 0) as Dictionary<long, object>;
                if (map == null) { error = "the key is not a COSE map"; return null; }
                // Bytes left after the map are rejected, not ignored.
                if (position != cbor.Length) { error = "data after the key"; return null; }
            }
            catch (FormatException ex) { error = ex.Message; return null; }

            var key = new CoseKey();
            object value;
            if (!map.TryGetValue(1, out value) || !(value is long)) { error = "no key type"; return null; }
            key.KeyType = (int)(long)value;
            if (!map.TryGetValue(3, out value) || !(value is long)) { error = "no algorithm"; return null; }
            int algorithm = (int)(long)value;
            // The key type and the algorithm must match as a pair; for example, EC2 with RS256
            // falls through to "unsupported".
            if (key.KeyType == KeyTypeEc2 && algorithm == AlgorithmEs256)
            {
                object curve, x, y;
                // Label -1 is the curve, and only 1 (P-256) is accepted.
                if (!map.TryGetValue(-1, out curve) || !(curve is long) || (long)curve != 1) { error = "not a P-256 key"; return null; }
                // X (-2) and Y (-3) must each be exactly 32 bytes.
                if (!map.TryGetValue(-2, out x) || !map.TryGetValue(-3, out y) || !(x is byte[]) || !(y is byte[]) || ((byte[])x).Length != 32 || ((byte[])y).Length != 32)
                { error = "bad P-256 point"; return null; }
                key.ec = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = (byte[])x, Y = (byte[])y } };
                // The ECDsa instance exists only as a check and is disposed at once. A
                // CryptographicException from creating it is reported as the point not being on
                // the curve.
                try { using (ECDsa check = ECDsa.Create(key.ec)) { } }
                catch (CryptographicException ex) { error = "the point is not on the curve (" + ex.Message + ")"; return null; }
                return key;
            }
            if (key.KeyType == KeyTypeRsa && algorithm == AlgorithmRs256)
            {
                object n, e;
                // Labels -1 and -2 hold n and e here. A modulus of at least 256 bytes means at
                // least 2048 bits.
                if (!map.TryGetValue(-1, out n) || !map.TryGetValue(-2, out e) || !(n is byte[]) || !(e is byte[]) || ((byte[])n).Length < 256 || ((byte[])e).Length == 0)
                { error = "bad RSA key (2048 bits at least)"; return null; }
                key.rsa = new RSAParameters { Modulus = (byte[])n, Exponent = (byte[])e };
                return key;
            }
            error = "unsupported key (type " + key.KeyType + ", algorithm " + algorithm + ")";
            return null;
        }

        // Checks a WebAuthn signature: ES256 signatures come DER-encoded, RS256 as PKCS#1 v1.5.
        public bool Verify(byte[] data, byte[] signature)
        {
            // Any KeyType other than EC2 takes the RSA path.
            if (KeyType == KeyTypeEc2)
            {
                // 32 is the P-256 coordinate size, so a valid signature becomes a 64-byte r||s.
                byte[] raw = DerToRaw(signature, 32);
                if (raw == null) return false;
                using (ECDsa key = ECDsa.Create(ec)) return key.VerifyData(data, raw, HashAlgorithmName.SHA256);
            }
            using (RSA key = RSA.Create())
            {
                key.ImportParameters(rsa);
                return key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        // SEQUENCE { INTEGER r, INTEGER s } -> r || s, each left-padded to size bytes; null when
        // the encoding is not exactly that.
        private static byte[] DerToRaw(byte[] der, int size)
        {
            // 8 bytes is the shortest possible encoding: 30 06 02 01 r 02 01 s.
            if (der == null || der.Length < 8 || der[0] != 0x30) return null;
            int position, total;
            // Only a short-form length or the one-byte long form (0x81) is accepted; any longer
            // form is rejected.
            if (der[1] < 0x80) { total = der[1]; position = 2; }
            else if (der[1] == 0x81) { total = der[2]; position = 3; }
            else return null;
            // The declared SEQUENCE length must end exactly at the end of the array.
            if (position + total != der.Length) return null;
            byte[] raw = new byte[size * 2];
            for (int part = 0; part < 2; part++)
            {
                if (position + 2 > der.Length || der[position] != 0x02) return null;
                int length = der[position + 1];
                position += 2;
                // At most size+1 bytes are allowed (33 for P-256), which leaves room for one
                // leading sign byte.
                if (length == 0 || length > size + 1 || position + length > der.Length) return null;
                int start = position, count = length;
                // A leading zero only keeps the number positive.
                while (count > size && der[start] == 0) { start++; count--; }
                if (count > size) return null;
                // Each integer is right-aligned in its half of raw. For example, a 31-byte r is
                // copied at offset 0+32-31=1, which leaves raw[0] zero.
                Buffer.BlockCopy(der, start, raw, part * size + size - count, count);
                position += length;
            }
            return position == der.Length ? raw : null;
        }

        // Just enough CBOR (RFC 8949) for a COSE key: integers, byte and text strings, maps
        // with integer keys, arrays; nesting limited.
        private static object ReadItem(byte[] data, ref int position, int depth)
        {
            // The top item is read at depth 0 and map entries at depth 1, so at most four levels
            // of nesting below the top are read.
            if (depth > 4) throw new FormatException("the key is nested too deeply");
            if (position >= data.Length) throw new FormatException("the key is cut short");
            // The major type is in the top three bits, and ReadArgument consumes the low five.
            int major = data[position] >> 5;
            ulong argument = ReadArgument(data, ref position);
            switch (major)
            {
                case 0:
                    if (argument > long.MaxValue) throw new FormatException("number too large");
                    return (long)argument;
                case 1:
                    if (argument > long.MaxValue) throw new FormatException("number too large");
                    // Negative integers are encoded as -1 minus the argument: 0x26 gives -7, and
                    // 0x39 0x01 0x00 gives argument 256, which is -257.
                    return -1 - (long)argument;
                case 2:
                case 3:
                    // The length is compared with the bytes that remain before anything is
                    // allocated, so a huge declared length cannot force a large array.
                    if (argument > (ulong)(data.Length - position)) throw new FormatException("the key is cut short");
                    byte[] bytes = new byte[(int)argument];
                    Buffer.BlockCopy(data, position, bytes, 0, bytes.Length);
                    position += bytes.Length;
                    return major == 2 ? (object)bytes : System.Text.Encoding.UTF8.GetString(bytes);
                case 4:
                    // Arrays and maps are capped at 64 entries each.
                    if (argument > 64) throw new FormatException("array too long");
                    var list = new List<object>();
                    for (ulong i = 0; i < argument; i++) list.Add(ReadItem(data, ref position, depth + 1));
                    return list;
                case 5:
                    if (argument > 64) throw new FormatException("map too long");
                    var map = new Dictionary<long, object>();
                    for (ulong i = 0; i < argument; i++)
                    {
                        object name = ReadItem(data, ref position, depth + 1);
                        if (!(name is long)) throw new FormatException("a map key that is not a number");
                        // Non-integer keys and repeated keys are both rejected, so each label has
                        // exactly one value.
                        if (map.ContainsKey((long)name)) throw new FormatException("a map key twice");
                        map[(long)name] = ReadItem(data, ref position, depth + 1);
                    }
                    return map;
                // Majors 6 and 7 (tags, floats and simple values) are rejected.
                default:
                    throw new FormatException("unexpected CBOR type " + major);
            }
        }

        private static ulong ReadArgument(byte[] data, ref int position)
        {
            int info = data[position] & 0x1f;
            position++;
            // Values below 24 are stored in the initial byte itself.
            if (info < 24) return (ulong)info;
            int size = info == 24 ? 1 : info == 25 ? 2 : info == 26 ? 4 : info == 27 ? 8 : 0;
            // Values 28 to 31, which include 31 (indefinite length), are refused.
            if (size == 0) throw new FormatException("indefinite or reserved CBOR length");
            if (position + size > data.Length) throw new FormatException("the key is cut short");
            ulong value = 0;
            // The following bytes are read big-endian; for example, 0x19 0x01 0x00 gives 256.
            for (int i = 0; i < size; i++) value = value << 8 | data[position + i];
            position += size;
            return value;
        }
    }
}
