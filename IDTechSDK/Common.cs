using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace IDTechSDK
{
    /// <summary>
    /// Shared helpers of the SDK: hex conversion, TLV parsing and encoding, and the reader
    /// command frame. A frame is the 6-byte header "IDGP2\0", command, sub-command, the data
    /// length (2 bytes, big-endian), the data and a CRC-16/CCITT of all that (2 bytes).
    /// </summary>
    public static class Common
    {
        public const byte IDG_COMMAND_MAGIC_CHAR = 0x49;
        public static readonly byte[] P2_HEADER = { 0x49, 0x44, 0x47, 0x50, 0x32, 0x00 };

        public static byte[] grsiP2Command(byte command, byte subCommand)
        {
            return grsiP2Command(command, subCommand, new byte[0]);
        }

        public static byte[] grsiP2Command(byte command, byte subCommand, byte[] data)
        {
            if (data == null)
                data = new byte[0];
            byte[] frame = new byte[P2_HEADER.Length + 6 + data.Length];
            Array.Copy(P2_HEADER, frame, P2_HEADER.Length);
            int i = P2_HEADER.Length;
            frame[i++] = command;
            frame[i++] = subCommand;
            frame[i++] = (byte)(data.Length >> 8);
            frame[i++] = (byte)data.Length;
            Array.Copy(data, 0, frame, i, data.Length);
            ushort crc = crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            return frame;
        }

        /// <summary>CRC-16/CCITT (polynomial 0x1021, start 0xFFFF) of the first count bytes.</summary>
        public static ushort crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int b = 0; b < 8; b++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        /// <summary>
        /// Hex text to bytes. Spaces are ignored; odd-length text gets a leading zero, so "2"
        /// followed by an APDU keeps every APDU byte intact.
        /// </summary>
        public static byte[] getByteArray(string hex)
        {
            if (hex == null)
                return new byte[0];
            hex = hex.Replace(" ", "").Replace("\r", "").Replace("\n", "");
            if (hex.Length % 2 != 0)
                hex = "0" + hex;
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
            return bytes;
        }

        public static string getHexStringFromBytes(byte[] data)
        {
            if (data == null)
                return "";
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>Maps a reader status byte of a command to a RETURN_CODE.</summary>
        public static RETURN_CODE getIDGError(byte command, byte status)
        {
            if (status == 0x00)
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (RETURN_CODE)(RETURN_CODE.IDG_STATUS_BASE + status);
        }

        public static void pause(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        /// <summary>Timeout in seconds as the 2-byte hex the reader takes.</summary>
        public static string getTimeout(int seconds)
        {
            return ((ushort)seconds).ToString("X4");
        }

        public static Dictionary<string, string> processTLVUnencrypted(byte[] tlv)
        {
            return processTLVUnencrypted(tlv, true);
        }

        /// <summary>
        /// Parses BER-TLV into tag hex => value hex. With descend, constructed tags are opened and
        /// their children are added too. Returns null when the data is not well formed TLV.
        /// </summary>
        public static Dictionary<string, string> processTLVUnencrypted(byte[] tlv, bool descend)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            return parseTLV(tlv, 0, tlv == null ? 0 : tlv.Length, descend, dict) ? dict : null;
        }

        private static bool parseTLV(byte[] tlv, int start, int end, bool descend, Dictionary<string, string> dict)
        {
            int i = start;
            while (i < end)
            {
                int tagStart = i;
                if ((tlv[i++] & 0x1F) == 0x1F)
                {
                    while (i < end && (tlv[i] & 0x80) != 0)
                        i++;
                    i++;
                }
                if (i >= end)
                    return false;
                string tag = getHexStringFromBytes(tlv.Skip(tagStart).Take(i - tagStart).ToArray());
                int len = tlv[i++];
                if (len > 0x80)
                {
                    int count = len & 0x7F;
                    if (count > 3 || i + count > end)
                        return false;
                    len = 0;
                    for (int k = 0; k < count; k++)
                        len = (len << 8) + tlv[i++];
                }
                if (i + len > end)
                    return false;
                dict[tag] = getHexStringFromBytes(tlv.Skip(i).Take(len).ToArray());
                if (descend && (tlv[tagStart] & 0x20) != 0 && !parseTLV(tlv, i, i + len, true, dict))
                    return false;
                i += len;
            }
            return true;
        }

        /// <summary>Encodes tag hex => value hex back into TLV bytes, in the dictionary's order.</summary>
        public static byte[] encodeTags(Dictionary<string, string> tags)
        {
            List<byte> result = new List<byte>();
            if (tags == null)
                return result.ToArray();
            foreach (KeyValuePair<string, string> kv in tags)
            {
                byte[] value = getByteArray(kv.Value);
                result.AddRange(getByteArray(kv.Key));
                if (value.Length > 0xFF)
                    result.AddRange(new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length });
                else if (value.Length > 0x7F)
                    result.AddRange(new byte[] { 0x81, (byte)value.Length });
                else
                    result.Add((byte)value.Length);
                result.AddRange(value);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Splits a list of FFE4 groups. Each group becomes a dictionary whose "TAG_xx" keys hold
        /// the group's tags (as "TAG_xx" => value hex); the group's own values are kept under
        /// "TAG_FFE4".
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>>[] processTLVByFFE4(byte[] data)
        {
            List<Dictionary<string, Dictionary<string, string>>> groups = new List<Dictionary<string, Dictionary<string, string>>>();
            Dictionary<string, string> outer = new Dictionary<string, string>();
            List<KeyValuePair<string, string>> order = new List<KeyValuePair<string, string>>();
            if (!parseTLVList(data, order))
                return groups.ToArray();
            foreach (KeyValuePair<string, string> group in order.Where(kv => kv.Key == "FFE4"))
            {
                Dictionary<string, Dictionary<string, string>> entry = new Dictionary<string, Dictionary<string, string>>();
                Dictionary<string, string> values = new Dictionary<string, string>();
                Dictionary<string, string> inner = processTLVUnencrypted(getByteArray(group.Value), false) ?? new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> kv in inner)
                    values["TAG_" + kv.Key] = kv.Value;
                foreach (KeyValuePair<string, string> kv in inner)
                    entry["TAG_" + kv.Key] = values;
                entry["TAG_FFE4"] = values;
                groups.Add(entry);
            }
            return groups.ToArray();
        }

        private static bool parseTLVList(byte[] data, List<KeyValuePair<string, string>> order)
        {
            int i = 0;
            while (data != null && i < data.Length)
            {
                byte[] rest = data.Skip(i).ToArray();
                Dictionary<string, string> one = new Dictionary<string, string>();
                int used = firstTLVLength(rest);
                if (used <= 0 || !parseTLV(rest, 0, used, false, one))
                    return false;
                order.Add(one.First());
                i += used;
            }
            return true;
        }

        private static int firstTLVLength(byte[] tlv)
        {
            int i = 0;
            if ((tlv[i++] & 0x1F) == 0x1F)
            {
                while (i < tlv.Length && (tlv[i] & 0x80) != 0)
                    i++;
                i++;
            }
            if (i >= tlv.Length)
                return -1;
            int len = tlv[i++];
            if (len > 0x80)
            {
                int count = len & 0x7F;
                len = 0;
                for (int k = 0; k < count && i < tlv.Length; k++)
                    len = (len << 8) + tlv[i++];
            }
            return i + len <= tlv.Length ? i + len : -1;
        }

        /// <summary>Parses a TLV stream into the transaction's tags (unencrypted and, with keep, a copy of the raw stream, which callers wipe).</summary>
        public static void processTLVStream(byte[] stream, ref IDTTransactionData data, bool keep)
        {
            if (data == null)
                data = new IDTTransactionData(null);
            Dictionary<string, string> dict = processTLVUnencrypted(stream, false) ?? new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in dict)
                data.emv_unencryptedTags[kv.Key] = kv.Value;
            if (keep)
                data.emv_rawData = (byte[])stream.Clone();
        }

        /// <summary>
        /// Wraps data handed back to the reader during a transaction in a frame of its own: the
        /// data length (2 bytes) followed by the data.
        /// </summary>
        public static byte[] makeCommand(byte[] data)
        {
            if (data == null)
                data = new byte[0];
            byte[] cmd = new byte[data.Length + 2];
            cmd[0] = (byte)(data.Length >> 8);
            cmd[1] = (byte)data.Length;
            Array.Copy(data, 0, cmd, 2, data.Length);
            return cmd;
        }

        /// <summary>
        /// Reads swipe data in the enhanced MSR layout: STX, length (2 bytes, little-endian), card
        /// type, track status, the three track lengths, the clear track data, then a check byte
        /// and ETX.
        /// </summary>
        public static void parserEnhancedEncryptionMSRFormat(IDTTransactionData card, byte[] raw)
        {
            card.msr_rawData = raw;
            if (raw == null || raw.Length < 10 || raw[0] != 0x02)
                return;
            card.msr_cardType = raw[3];
            int pos = 8;
            string[] tracks = new string[3];
            for (int t = 0; t < 3; t++)
            {
                int len = raw[5 + t];
                if (pos + len > raw.Length)
                    return;
                tracks[t] = Encoding.ASCII.GetString(raw, pos, len);
                pos += len;
            }
            card.Track1 = tracks[0];
            card.Track2 = tracks[1];
            card.Track3 = tracks[2];
        }
    }
}
