// Reader stand-in, EMV group: stands in for the reader's EMV kernel, its configuration store
// (terminal data, AIDs, CAPKs, CRLs, major configuration) and its EMV transaction (start,
// authenticate, complete, cancel and the tags of the last transaction). Each reply is built in
// the layout that the calling IDTech_emv method reads, from this state and the command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IDTechSDK;

namespace Stubs
{
    public partial class ReaderStub
    {
        private static readonly bool emvAnswers = register((stub, m) => stub.answerEmv(m));

        private const string KernelVersion = "EMV Common L2 Kernel 4.3 (reader stand-in 1.0)";
        private const byte Malformed = 0x07, NotFound = 0x05, NotAllowed = 0x0B;

        // Terminal data until a Save: country and currency 0840, terminal type 22, capabilities, floor limit 50.00.
        private readonly Dictionary<string, string> terminalData = Common.processTLVUnencrypted(Common.getByteArray("9F1A0208405F2A0208409F3501229F3303E0F8C89F1B0400001388"), false);
        private readonly SortedDictionary<string, byte[]> aids = new SortedDictionary<string, byte[]>();
        private readonly SortedDictionary<string, byte[]> capks = new SortedDictionary<string, byte[]>();
        private readonly List<string> crls = new List<string>();
        private byte majorConfiguration = 5;
        private Dictionary<string, string> transaction;
        private bool transactionRunning;
        private int atc;

        private byte[] answerEmv(ReaderMessage m)
        {
            if (!m.IsFrame)
                return null;
            byte[] d = m.Data;
            string hex = Common.getHexStringFromBytes(d);
            switch ((m.Command << 8) | m.SubCommand)
            {
                case 0xDFBE: return kernelReply(m, Encoding.ASCII.GetBytes(KernelVersion));
                case 0xDF85: return kernelReply(m, sha1(Encoding.ASCII.GetBytes(KernelVersion)));
                case 0xDF86: return kernelReply(m, sha1(configuration()));
                case 0xDF80:
                    // AID list: count at [7], then each name as a length byte and the name from [9].
                    byte[] list = aids.Keys.SelectMany(k => new[] { (byte)(k.Length / 2) }.Concat(Common.getByteArray(k))).ToArray();
                    return emvReply(m.Command, 0, null).Take(7).Concat(new byte[] { (byte)aids.Count, 0 }).Concat(list).ToArray();
                case 0x8484: return saveAid(m, d);
                case 0x8203: return aids.ContainsKey(hex) ? emvReply(m.Command, 0, aids[hex]) : emvReply(m.Command, NotFound, null);
                case 0xDF82: return emvReply(m.Command, aids.Remove(hex) ? (byte)0 : NotFound, null);
                case 0xDF8C: aids.Clear(); return emvReply(m.Command, 0, null);
                case 0x8000:
                    Dictionary<string, string> tlv = d.Length > 2 ? Common.processTLVUnencrypted(d.Skip(2).ToArray(), false) : null;
                    if (tlv == null || tlv.Count != d[0])
                        return emvReply(m.Command, Malformed, null);
                    foreach (KeyValuePair<string, string> kv in tlv)
                        terminalData[kv.Key] = kv.Value;
                    return emvReply(m.Command, 0, null);
                case 0x8200: return emvReply(m.Command, 0, Common.encodeTags(terminalData));
                case 0x8400:
                    if (d.Length != 4 || d[0] < 1 || d[0] > 5)
                        return emvReply(m.Command, Malformed, null);
                    majorConfiguration = d[0];
                    return emvReply(m.Command, 0, null);
                case 0x8300: return saveCapk(m, d);
                case 0x8303: return capks.ContainsKey(hex) ? emvReply(m.Command, 0, capks[hex]) : emvReply(m.Command, NotFound, null);
                case 0x8503: return emvReply(m.Command, 0, capks.Keys.SelectMany(Common.getByteArray).ToArray());
                case 0xDF84: return emvReply(m.Command, capks.Remove(hex) ? (byte)0 : NotFound, null);
                case 0xDF88: capks.Clear(); return emvReply(m.Command, 0, null);
                case 0x8500:
                    if (d.Length == 0)
                        return emvReply(m.Command, 0, crls.SelectMany(Common.getByteArray).ToArray(), 7);
                    List<string> entries = crlEntries(d.Skip(2).ToArray());
                    if (entries == null || d[0] + (d[1] << 8) != d.Length - 2)
                        return emvReply(m.Command, Malformed, null);
                    crls.AddRange(entries.Where(e => !crls.Contains(e)).Distinct().ToList());
                    return emvReply(m.Command, 0, null);
                case 0xDF92:
                    List<string> gone = crlEntries(d);
                    if (gone == null || !gone.All(crls.Contains))
                        return emvReply(m.Command, gone == null ? Malformed : NotFound, null);
                    crls.RemoveAll(gone.Contains);
                    return emvReply(m.Command, 0, null);
                case 0xDF94: crls.Clear(); return emvReply(m.Command, 0, null);
                case 0x4600: return startTransaction(m, d);
                case 0x4700:
                case 0x8A00: return transactionStep(m, d);
                case 0x0501:
                    bool running = transactionRunning;
                    transactionRunning = false;
                    return ReplyFrame(m.Command, running ? (byte)0 : NotAllowed, null);
                case 0x8204:
                    if (transaction == null)
                        return emvReply(m.Command, NotAllowed, null);
                    return emvReply(m.Command, 0, Common.encodeTags(tagList(d).Distinct().Where(transaction.ContainsKey).ToDictionary(t => t, t => transaction[t])));
            }
            return null;
        }

        /// <summary>
        /// The reply the EMV methods read: a failure flag at [4], the command at [5], the status at
        /// [6], the data length + 4 at [lengthAt] (2 bytes) and the data from [12]. The methods see a
        /// failure only in a full 65-byte report, so a failure reply is padded to that size.
        /// </summary>
        private static byte[] emvReply(byte command, byte status, byte[] data, int lengthAt = 8)
        {
            data = data ?? new byte[0];
            byte[] reply = new byte[Math.Max(12 + data.Length, status == 0 ? 0 : 65)];
            Array.Copy(Common.P2_HEADER, reply, 4);
            reply[4] = (byte)(status == 0 ? 0 : 1);
            reply[5] = command;
            reply[6] = status;
            reply[lengthAt] = (byte)((data.Length + 4) >> 8);
            reply[lengthAt + 1] = (byte)(data.Length + 4);
            Array.Copy(data, 0, reply, 12, data.Length);
            return reply;
        }

        // Kernel version and check values: the value's length at [16..17] and the value from [20].
        private static byte[] kernelReply(ReaderMessage m, byte[] value)
        {
            byte[] head = { m.Command, m.SubCommand, 0, 0, (byte)(value.Length >> 8), (byte)value.Length, 0, 0 };
            return emvReply(m.Command, 0, head.Concat(value).ToArray());
        }

        // Everything a Save changes, so the configuration check value follows each Save.
        private byte[] configuration()
        {
            IEnumerable<byte> all = new[] { majorConfiguration }.Concat(Common.encodeTags(terminalData));
            all = aids.Aggregate(all, (a, kv) => a.Concat(Common.getByteArray(kv.Key)).Concat(kv.Value));
            all = capks.Values.Aggregate(all, (a, key) => a.Concat(key));
            return all.Concat(crls.SelectMany(Common.getByteArray)).ToArray();
        }

        private static byte[] sha1(byte[] data)
        {
            using (SHA1 sha = SHA1.Create())
                return sha.ComputeHash(data);
        }

        // Save AID: name length, 00, name, tag count, 00, TLV.
        private byte[] saveAid(ReaderMessage m, byte[] d)
        {
            int n = d.Length > 0 ? d[0] : 0;
            byte[] tlv = d.Skip(4 + n).ToArray();
            Dictionary<string, string> tags = Common.processTLVUnencrypted(tlv, false);
            if (n == 0 || d.Length < 4 + n || tags == null || tags.Count != d[2 + n])
                return emvReply(m.Command, Malformed, null);
            aids[Common.getHexStringFromBytes(d.Skip(2).Take(n).ToArray())] = tlv;
            return emvReply(m.Command, 0, null);
        }

        // CAPK record: RID (5), index, hash and key algorithm, SHA-1 check (20), exponent (4),
        // modulus length (2) and modulus; the check is over RID, index, modulus and exponent.
        private byte[] saveCapk(ReaderMessage m, byte[] d)
        {
            int length = d.Length >= 34 ? (d[32] << 8) + d[33] : -1;
            if (length < 0 || d.Length != 34 + length)
                return emvReply(m.Command, Malformed, null);
            byte[] check = sha1(d.Take(6).Concat(d.Skip(34)).Concat(d.Skip(28).Take(4).SkipWhile(b => b == 0)).ToArray());
            if (!check.SequenceEqual(d.Skip(8).Take(20)))
                return emvReply(m.Command, Malformed, null);
            capks[Common.getHexStringFromBytes(d.Take(6).ToArray())] = d;
            return emvReply(m.Command, 0, null);
        }

        // CRL entries: RID (5), CAPK index and certificate serial number (3), 9 bytes each.
        private static List<string> crlEntries(byte[] d)
        {
            if (d.Length == 0 || d.Length % 9 != 0)
                return null;
            return Enumerable.Range(0, d.Length / 9).Select(i => Common.getHexStringFromBytes(d.Skip(i * 9).Take(9).ToArray())).ToList();
        }

        // A tag list without lengths, as Retrieve Tags sends it.
        private static List<string> tagList(byte[] d)
        {
            List<string> tags = new List<string>();
            for (int i = 0; i < d.Length;)
            {
                int start = i;
                bool more = (d[i++] & 0x1F) == 0x1F;
                while (more && i < d.Length)
                    more = (d[i++] & 0x80) != 0;
                tags.Add(Common.getHexStringFromBytes(d.Skip(start).Take(i - start).ToArray()));
            }
            return tags;
        }

        // Start: fallback flag, two timeouts (2 bytes each), then the transaction's TLV.
        private byte[] startTransaction(ReaderMessage m, byte[] d)
        {
            Dictionary<string, string> tags = d.Length >= 5 ? Common.processTLVUnencrypted(d.Skip(5).ToArray(), false) : null;
            if (tags == null || !tags.ContainsKey("9F02") || tags["9F02"].Length != 12)
                return emvReply(m.Command, Malformed, null);
            foreach (string t in new[] { "5F2A", "9F1A" })
                if (!tags.ContainsKey(t) && terminalData.ContainsKey(t))
                    tags[t] = terminalData[t];
            DateTime now = DateTime.Now;
            tags["9A"] = now.ToString("yyMMdd");
            tags["9F21"] = now.ToString("HHmmss");
            tags["9F36"] = (++atc).ToString("X4");
            tags["9F37"] = Common.getHexStringFromBytes(Guid.NewGuid().ToByteArray().Take(4).ToArray());
            string floor;
            bool overFloor = terminalData.TryGetValue("9F1B", out floor) && long.Parse(tags["9F02"]) > Convert.ToInt64(floor, 16);
            tags["95"] = overFloor ? "0000008000" : "0000000000";
            transaction = tags;
            transactionRunning = true;
            return emvReply(m.Command, 0, null);
        }

        // Authenticate (force online flag, timeout, TLV) asks the card for its first cryptogram:
        // ARQC when online is forced or the TVR shows a risk, else TC. Complete (online result,
        // then 8A and other TLV) gives TC for an approved authorisation code "00", else AAC.
        private byte[] transactionStep(ReaderMessage m, byte[] d)
        {
            Dictionary<string, string> tags = Common.processTLVUnencrypted(d.Skip(m.Command == 0x47 ? 3 : 1).ToArray(), false);
            if (tags == null || d.Length == 0)
                return emvReply(m.Command, Malformed, null);
            if (!transactionRunning)
                return emvReply(m.Command, NotAllowed, null);
            foreach (KeyValuePair<string, string> kv in tags)
                transaction[kv.Key] = kv.Value;
            string cid;
            if (m.Command == 0x47)
                cid = d[0] == 1 || transaction["95"] != "0000000000" ? "80" : "40";
            else
            {
                cid = d[0] == 1 && tags.ContainsKey("8A") && tags["8A"] == "3030" ? "40" : "00";
                transactionRunning = false;
            }
            transaction["9F27"] = cid;
            string cdol = string.Concat(new[] { "9F02", "9F03", "9F1A", "95", "5F2A", "9A", "9C", "9F37", "9F36", "9F27" }.Select(t => transaction.ContainsKey(t) ? transaction[t] : ""));
            transaction["9F26"] = Common.getHexStringFromBytes(sha1(Common.getByteArray(cdol)).Take(8).ToArray());
            return emvReply(m.Command, 0, null);
        }
    }
}
