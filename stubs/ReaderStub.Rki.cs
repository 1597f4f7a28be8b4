// Reader stand-in, remote key injection part: stands in for the reader's key loading commands.
// PKI steps: host certificate (frame 4D/41), key request (4D/24), key verification (4D/29) and the
// end of the secure task (4D/2E), and the same steps as raw NGA commands (function ID "HX.." 8
// bytes, data length 2 bytes, data, optional LRC byte). Symmetric steps as raw commands: start
// (4A01, 5001, 5101: a fresh reader nonce; 56: the reader's certificate), key transport key
// (4C02, 5002, 5103) and working key (4903, 5003, 5105). Keys are unwrapped with what the reader
// itself sent before, so a key block made for another request is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using IDTechSDK;

namespace Stubs
{
    public partial class ReaderStub
    {
        private static readonly bool rkiAnswers = register((stub, m) => stub.answerRki(m));

        private const byte RkiBadData = 0x0A, RkiWrongSequence = 0x0B, RkiMacFailed = 0x0C;

        // PKI task: the accepted host certificate, the open key request and the keys loaded.
        private byte[] rkiSessionId, rkiServerRandom, rkiReaderNonce;
        private byte rkiKeyCommand;
        private readonly List<byte[]> rkiLoaded = new List<byte[]>();
        // Symmetric exchange: what the reader sent first (nonce or certificate) and the KTK.
        private byte[] symMaterial, symKtk;
        private byte[] readerCertificate;

        private byte[] answerRki(ReaderMessage m)
        {
            byte[] data;
            byte status;
            if (m.IsFrame)
            {
                if (m.Command != 0x4D)
                    return null;
                switch (m.SubCommand)
                {
                    case 0x41: status = acceptHostCertificate(m.Data); data = null; break;
                    case 0x24: status = keyRequest(m.Data, out data); break;
                    case 0x29: status = loadKey(m.Data, out data); break;
                    case 0x2E: status = endSecureTask(out data); break;
                    default: return null;
                }
                return ReplyFrame(0x4D, status, data);
            }
            byte[] raw = m.Raw;
            if (raw.Length >= 10 && raw[0] == 0x48 && raw[1] == 0x58)
                return answerNga(raw);
            if (raw.Length == 1 && raw[0] == 0x56)
            {
                if (readerCertificate == null)
                    readerCertificate = Der.Sequence(Der.Name("Reader stand-in"), Der.Tlv(0x04, RkiCrypto.Random(32)));
                symMaterial = readerCertificate;
                symKtk = null;
                return readerCertificate;
            }
            if (raw.Length < 2)
                return null;
            int op = (raw[0] << 8) + raw[1];
            byte[] body = raw.Skip(2).ToArray();
            switch (op)
            {
                case 0x4A01: case 0x5001: case 0x5101:
                    if (body.Length != 0)
                        return null;
                    symMaterial = RkiCrypto.Random(16);
                    symKtk = null;
                    return symMaterial;
                case 0x4C02: case 0x5002: case 0x5103:
                    return loadKtk(body);
                case 0x4903: case 0x5003: case 0x5105:
                    return loadSymmetricKey(body);
            }
            return null;
        }

        // Host certificate: tag A1, session id (8), server random (16), check (first 4 bytes of SHA-256).
        private byte acceptHostCertificate(byte[] cert)
        {
            if (cert == null || cert.Length != 29 || cert[0] != 0xA1 || !RkiCrypto.Sha(cert.Take(25).ToArray()).Take(4).SequenceEqual(cert.Skip(25)))
                return RkiBadData;
            rkiSessionId = cert.Skip(1).Take(8).ToArray();
            rkiServerRandom = cert.Skip(9).Take(16).ToArray();
            rkiReaderNonce = null;
            return 0;
        }

        // Key request: key command, CEK length (2) and CEK. The reply is key command, session id,
        // a fresh reader nonce, the CEK's hash (4) and a MAC (8) keyed with the server random.
        private byte keyRequest(byte[] data, out byte[] reply)
        {
            reply = null;
            if (rkiSessionId == null)
                return RkiWrongSequence;
            if (data == null || data.Length < 3 || data.Length != 3 + (data[1] << 8) + data[2])
                return RkiBadData;
            rkiKeyCommand = data[0];
            rkiReaderNonce = RkiCrypto.Random(16);
            byte[] request = new[] { data[0] }.Concat(rkiSessionId).Concat(rkiReaderNonce).Concat(RkiCrypto.Sha(data.Skip(3).ToArray()).Take(4)).ToArray();
            reply = request.Concat(RkiCrypto.Mac(rkiServerRandom, request)).ToArray();
            return 0;
        }

        // Key verification: key command, block length (2), block = wrapped key (16), MAC (8), key command.
        // The reply is key command, the key's check value (3) and the session id.
        private byte loadKey(byte[] data, out byte[] reply)
        {
            reply = null;
            if (rkiReaderNonce == null)
                return RkiWrongSequence;
            if (data == null || data.Length != 28 || (data[1] << 8) + data[2] != 25 || data[0] != rkiKeyCommand || data[27] != rkiKeyCommand)
                return RkiBadData;
            byte[] wrapKey = RkiCrypto.Derive(rkiServerRandom, rkiReaderNonce);
            byte[] wrapped = data.Skip(3).Take(16).ToArray();
            if (!RkiCrypto.Mac(wrapKey, wrapped).SequenceEqual(data.Skip(19).Take(8)))
                return RkiMacFailed;
            byte[] entry = new[] { rkiKeyCommand }.Concat(RkiCrypto.Kcv(RkiCrypto.Decrypt(wrapKey, wrapped))).ToArray();
            rkiLoaded.Add(entry);
            rkiReaderNonce = null;
            reply = entry.Concat(rkiSessionId).ToArray();
            return 0;
        }

        // Ends the task: the count of keys loaded, then each key command and check value.
        private byte endSecureTask(out byte[] reply)
        {
            reply = null;
            if (rkiSessionId == null)
                return RkiWrongSequence;
            reply = new[] { (byte)rkiLoaded.Count }.Concat(rkiLoaded.SelectMany(e => e)).ToArray();
            rkiLoaded.Clear();
            rkiSessionId = null;
            rkiReaderNonce = null;
            return 0;
        }

        // Raw NGA command: function 01 host certificate, 02 key request (key command), 03 key
        // verification. Success: 89 00 function, length (2), data; failure: 48 58 00, status (2), LRC.
        private byte[] answerNga(byte[] raw)
        {
            int length = (raw[8] << 8) + raw[9];
            byte function = raw[7];
            byte[] data = raw.Skip(10).Take(length).ToArray();
            byte[] reply = null;
            byte status;
            bool lrcOk = raw.Length == 11 + length && raw.Take(raw.Length - 1).Aggregate((byte)0, (x, b) => (byte)(x ^ b)) == raw[raw.Length - 1];
            if (raw.Length != 10 + length && !lrcOk)
                status = RkiBadData;
            else if (function == 0x01)
                status = acceptHostCertificate(data);
            else if (function == 0x02)
                status = data.Length == 1 ? keyRequest(new byte[] { data[0], 0, 0 }, out reply) : RkiBadData;
            else if (function == 0x03)
                status = loadKey(data, out reply);
            else
                status = RkiBadData;
            if (status != 0)
            {
                byte[] nak = { 0x48, 0x58, 0x00, (byte)((int)RETURN_CODE.IDG_STATUS_BASE >> 8), status, 0 };
                nak[5] = nak.Take(5).Aggregate((byte)0, (x, b) => (byte)(x ^ b));
                return nak;
            }
            reply = reply ?? new byte[0];
            return new byte[] { 0x89, 0x00, function, (byte)(reply.Length >> 8), (byte)reply.Length }.Concat(reply).ToArray();
        }

        // Key transport key: server nonce (16), KTK wrapped under a key from the reader's first
        // message and the server nonce (16), MAC (8). Reply: the KTK's check value.
        private byte[] loadKtk(byte[] body)
        {
            if (symMaterial == null)
                return new byte[] { 0x15, RkiWrongSequence };
            if (body.Length < 40)
                return new byte[] { 0x15, RkiBadData };
            byte[] transportKey = RkiCrypto.Derive(symMaterial, body.Take(16).ToArray());
            if (!RkiCrypto.Mac(transportKey, body.Take(32).ToArray()).SequenceEqual(body.Skip(32).Take(8)))
                return new byte[] { 0x15, RkiMacFailed };
            symKtk = RkiCrypto.Decrypt(transportKey, body.Skip(16).Take(16).ToArray());
            return RkiCrypto.Kcv(symKtk);
        }

        // Working key wrapped under the KTK (16) and its MAC (8). Reply: the key's check value.
        private byte[] loadSymmetricKey(byte[] body)
        {
            if (symKtk == null)
                return new byte[] { 0x15, RkiWrongSequence };
            if (body.Length < 24)
                return new byte[] { 0x15, RkiBadData };
            if (!RkiCrypto.Mac(symKtk, body.Take(16).ToArray()).SequenceEqual(body.Skip(16).Take(8)))
                return new byte[] { 0x15, RkiMacFailed };
            byte[] kcv = RkiCrypto.Kcv(RkiCrypto.Decrypt(symKtk, body.Take(16).ToArray()));
            symKtk = null;
            symMaterial = null;
            return kcv;
        }
    }

    /// <summary>The key wrapping that the key server stand-in and the reader stand-in both use.</summary>
    internal static class RkiCrypto
    {
        private static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

        public static byte[] Random(int count)
        {
            byte[] b = new byte[count];
            lock (rng)
                rng.GetBytes(b);
            return b;
        }

        public static byte[] Sha(params byte[][] parts)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(parts.SelectMany(p => p).ToArray());
        }

        /// <summary>A 16-byte key from two values.</summary>
        public static byte[] Derive(byte[] a, byte[] b)
        {
            return Sha(a, b).Take(16).ToArray();
        }

        public static byte[] Mac(byte[] key, byte[] data)
        {
            using (HMACSHA256 h = new HMACSHA256(key))
                return h.ComputeHash(data).Take(8).ToArray();
        }

        public static byte[] Encrypt(byte[] key, byte[] block)
        {
            return transform(key, block, true);
        }

        public static byte[] Decrypt(byte[] key, byte[] block)
        {
            return transform(key, block, false);
        }

        // One AES-ECB block with the key, either way.
        private static byte[] transform(byte[] key, byte[] block, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                return (encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor()).TransformFinalBlock(block, 0, 16);
            }
        }

        /// <summary>Key check value: the first 3 bytes of 16 zero bytes encrypted with the key.</summary>
        public static byte[] Kcv(byte[] key)
        {
            return Encrypt(key, new byte[16]).Take(3).ToArray();
        }
    }
}
