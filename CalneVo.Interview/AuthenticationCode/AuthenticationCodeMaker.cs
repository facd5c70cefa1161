using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CalneVo.Interview.Utility
{
    /// <summary>
    /// Makes and reads a recording's authentication code: the format version, the recording
    /// machine's device ID (its MAC address) and the start time to the second, with a check
    /// value, written as 21 characters of base 32 (A-Z, 2-7), so it can be typed back in and
    /// used in file names.
    /// </summary>
    public class AuthenticationCodeMaker
    {
        public const byte AuditVersion = 1;
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        private static readonly DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private const int PayloadLength = 1 + 6 + 4;
        private const int CheckLength = 2;

        /// <summary>The code for a recording started now on this machine.</summary>
        public string MakeAuthenticationCode(DateTime recordingTime)
        {
            return MakeAuthenticationCode(recordingTime, MachineInfo.GetMACAddressString());
        }

        public string MakeAuthenticationCode(DateTime recordingTime, string deviceID)
        {
            var data = new byte[PayloadLength + CheckLength];
            data[0] = AuditVersion;
            string mac = (deviceID ?? string.Empty).PadLeft(12, '0');
            for (int i = 0; i < 6; i++)
                data[1 + i] = byte.Parse(mac.Substring(2 * i, 2), NumberStyles.HexNumber);
            uint seconds = checked((uint)(recordingTime.ToUniversalTime() - Epoch).TotalSeconds);
            BitConverter.GetBytes(seconds).Reverse().ToArray().CopyTo(data, 7);
            Check(data).CopyTo(data, PayloadLength);
            return ToBase32(data);
        }

        /// <summary>
        /// Reads a code (case, spaces and dashes ignored). Throws FormatException when it is not a
        /// well-formed code or its check value does not match.
        /// </summary>
        public void Decode(string authenticationCode, out byte auditVersion, out string deviceID, out DateTime recordingTime)
        {
            string text = new string((authenticationCode ?? string.Empty)
                .Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            byte[] data = FromBase32(text);
            if (data.Length != PayloadLength + CheckLength || !data.Skip(PayloadLength).SequenceEqual(Check(data)))
                throw new FormatException("Not a valid authentication code.");

            auditVersion = data[0];
            deviceID = BitConverter.ToString(data, 1, 6).Replace("-", "");
            uint seconds = BitConverter.ToUInt32(data.Skip(7).Take(4).Reverse().ToArray(), 0);
            recordingTime = Epoch.AddSeconds(seconds);
        }

        private static byte[] Check(byte[] data)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data, 0, PayloadLength).Take(CheckLength).ToArray();
        }

        private static string ToBase32(byte[] data)
        {
            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0)
                sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        private static byte[] FromBase32(string text)
        {
            var bytes = new System.Collections.Generic.List<byte>();
            int buffer = 0, bits = 0;
            foreach (char c in text)
            {
                int value = Alphabet.IndexOf(c);
                if (value < 0)
                    throw new FormatException("Not a valid authentication code.");
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bytes.Add((byte)(buffer >> (bits - 8)));
                    bits -= 8;
                }
            }
            return bytes.ToArray();
        }
    }
}
