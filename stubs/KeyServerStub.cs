// Key server stand-in (a plain stand-in for the remote key injection servers that RKIWeb posts
// to): AKOWebservice.svc/AKO (PKI steps 1/2/3 and NGA steps 3D/4E/4F), AKOWebservice.svc/GetCustomKeys,
// LegacyWebservice.svc/RKI (5101/5102, 5104, 5106), RKIWebservice.svc/SYM (4901, 4C02/5002,
// 4903/5003) and the CALE gateway (certificate JSON, 4901, 4902). Each post is
// op + serial number + hex; the reply is status "89" and the fields at the offsets the calling flow
// reads (most behind a 100-character header). It opens a session per device, makes the host
// certificate, the keys and the 48-character key identifier per request, and checks each post
// against what it issued and what the reader sent before; a mismatch is refused with another
// status, the text, and the 100-character reference block last (a gateway request without a serial
// number or certificate names no session and gets the status and text alone). A device certificate
// whose issuer names MFG is a manufacturing unit: its first reply carries the model block (the
// subject's name).
// GetCustomKeys lists the key sets (KSIDs) made at start for the users "operator" and "demo"; a
// KSID given to the symmetric flows must be one of them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using IDTechSDK;

namespace Stubs
{
    public static class KeyServerStub
    {
        private const string Ako = "/AuthorizationServer/AKOWebservice.svc/AKO";
        private const string CustomKeys = "/AuthorizationServer/AKOWebservice.svc/GetCustomKeys";
        private const string Legacy = "/RKIServer/LegacyWebservice.svc/RKI";
        private const string Sym = "/RKIServer/RKIWebservice.svc/SYM";
        private const string Gateway = "/ENDPOINT_ID_PLACEHOLDER";
        private const string PadMethod = "02";

        private class Session
        {
            public string Path, Serial, Model, Kind;
            public byte[] SessionId = RkiCrypto.Random(8), ServerRandom = RkiCrypto.Random(16), CekHash, Kcv, Ktk, Key, Material, Nonce;
            public byte KeyCommand;
            public bool Nga;
        }

        private static readonly object sync = new object();
        private static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        // Key sets per user, made at start: KSID => name.
        private static readonly Dictionary<string, Dictionary<string, string>> keySets = new[] { "operator", "demo" }.ToDictionary(
            u => u, u => new[] { "Data key", "PIN key" }.ToDictionary(n => "KS" + Common.getHexStringFromBytes(RkiCrypto.Random(4)), n => n));

        /// <summary>The reply to a post on one of the key server's paths, or null for other paths.</summary>
        public static string Answer(string path, string body)
        {
            lock (sync)
            {
                switch (path)
                {
                    case CustomKeys: return customKeys(body);
                    case Ako: return ako(body);
                    case Gateway: return body.StartsWith("{") ? gatewayStart(body) : pki(path, body, 4, false);
                    case Sym: return symmetric(path, body, new[] { "4901" }, new[] { "4C02", "5002" }, new[] { "4903", "5003" });
                    case Legacy: return symmetric(path, body, new[] { "5101", "5102" }, new[] { "5104" }, new[] { "5106" });
                }
                return null;
            }
        }

        private static string customKeys(string body)
        {
            string user = Json(body, "Username");
            if (!keySets.ContainsKey(user))
                return Refuse("94", "Unknown user " + user);
            return "{\"Status\":\"89\",\"Username\":\"" + user + "\",\"Keys\":[" +
                string.Join(",", keySets[user].Select(k => "{\"KSID\":\"" + k.Key + "\",\"Name\":\"" + k.Value + "\"}")) + "]}";
        }

        // A post that continues a session this device has open keeps that session's form; any other
        // post is NGA when it starts 3D, 4E or 4F.
        private static string ako(string body)
        {
            Session open = sessions.Values.FirstOrDefault(x => x.Path == Ako && (x.Nga ? new[] { "4E", "4F" } : new[] { "2", "3" }).Any(op => body.StartsWith(op + x.Serial)));
            bool nga = open != null ? open.Nga : body.StartsWith("3D") || body.StartsWith("4E") || body.StartsWith("4F");
            return pki(Ako, body, nga ? 2 : 1, nga);
        }

        // Step 1 of the PKI flows: op, serial, CSK certificate and, with a CEK, "1" (IDG) or "010" (NGA) and the CEK.
        private static string pkiStart(string path, string serial, string csk, string cek, bool nga)
        {
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(Common.getByteArray(csk));
            }
            catch (Exception)
            {
                return Refuse("95", "The device certificate cannot be read");
            }
            Session s = open(path, serial, cek == null ? "PKI" : "PKI2");
            s.Nga = nga;
            if (cert.Issuer.ToUpperInvariant().Contains("MFG"))
                s.Model = cert.GetNameInfo(X509NameType.SimpleName, false).ToUpperInvariant();
            s.KeyCommand = (byte)(cek == null ? 0x11 : 0x12);
            s.CekHash = RkiCrypto.Sha(nga || cek == null ? new byte[0] : Common.getByteArray(cek)).Take(4).ToArray();
            string hostCert = hex(hostCertificate(s));
            string kc = hex(s.KeyCommand);
            if (nga)
                return Ok(s) + (cek == null ? "" : "0002") + PadMethod + kc + ngaCommand(0x01, Common.getByteArray(hostCert));
            string model = s.Model == null ? "" : s.Model.Length.ToString("D2") + s.Model;
            return Ok(s) + model + PadMethod + kc + hostCert;
        }

        private static string gatewayStart(string body)
        {
            string cek = Json(body, "ServerSessionKey");
            if (Json(body, "SerialNumber").Length == 0 || Json(body, "Certificate").Length == 0)
                return "95 A serial number and a certificate are required.";
            Session s = open(Gateway, Json(body, "SerialNumber"), cek.Length == 0 ? "CALE" : "CALE2");
            s.KeyCommand = 0x21;
            s.CekHash = RkiCrypto.Sha(Common.getByteArray(cek)).Take(4).ToArray();
            string hostCert = hex(hostCertificate(s));
            // Without a server session key the key command is at 154; with one at 152 and a CRC follows.
            if (cek.Length == 0)
                return "89" + Block(s, 152) + hex(s.KeyCommand) + hostCert;
            return "89" + Block(s, 150) + hex(s.KeyCommand) + hostCert + Crc(hostCert);
        }

        // Steps of the PKI flows (AKO and gateway): the first, the key request, the key verification.
        private static string pki(string path, string body, int opLength, bool nga)
        {
            string op = body.Substring(0, Math.Min(opLength, body.Length));
            if (op == "1" || op == "3D")
            {
                // The serial ends where the certificate (DER) starts that runs to the end or to the CEK.
                string separator = nga ? "010" : "1";
                for (int i = opLength + 1; i < body.Length; i++)
                {
                    string h = body.Substring(i);
                    int end = h.StartsWith("30") ? derEnd(h) : -1;
                    if (end == h.Length)
                        return pkiStart(path, body.Substring(opLength, i - opLength), h, null, nga);
                    string rest = end > 0 && end < h.Length ? h.Substring(end) : "";
                    if (rest.StartsWith(separator + "30") && derEnd(rest.Substring(separator.Length)) == rest.Length - separator.Length)
                        return pkiStart(path, body.Substring(opLength, i - opLength), h.Substring(0, end), rest.Substring(separator.Length), nga);
                }
                return Refuse("95", "No device certificate in the request");
            }
            string data;
            Session s = find(path, body, opLength, out data);
            if (s == null)
                return Refuse("94", "No key injection was started for this device");
            byte[] reply = Common.getByteArray(data);
            if (nga)
            {
                if (reply.Length < 5 || reply[0] != 0x89)
                    return Refuse("95", "The reader did not accept the step: " + data);
                reply = reply.Skip(5).ToArray();
            }
            if (op == "2" || op == "4E" || op == "4901")
                return keyDelivery(s, reply, nga);
            if (op == "3" || op == "4F" || op == "4902")
                return keyConfirmation(path, s, reply, nga);
            return Refuse("95", "Unknown operation " + op);
        }

        private static string keyDelivery(Session s, byte[] request, bool nga)
        {
            if (request.Length != 37 || request[0] != s.KeyCommand || !request.Skip(1).Take(8).SequenceEqual(s.SessionId)
                || !request.Skip(25).Take(4).SequenceEqual(s.CekHash) || !RkiCrypto.Mac(s.ServerRandom, request.Take(29).ToArray()).SequenceEqual(request.Skip(29)))
                return Refuse("96", "The key request does not match the session");
            byte[] readerNonce = request.Skip(9).Take(16).ToArray();
            byte[] wrapKey = RkiCrypto.Derive(s.ServerRandom, readerNonce);
            s.Key = RkiCrypto.Random(16);
            s.Kcv = RkiCrypto.Kcv(s.Key);
            byte[] wrapped = RkiCrypto.Encrypt(wrapKey, s.Key);
            byte[] block = wrapped.Concat(RkiCrypto.Mac(wrapKey, wrapped)).Concat(new[] { s.KeyCommand }).ToArray();
            string keyData = block.Length.ToString("X4") + hex(block);
            string kc = hex(s.KeyCommand);
            if (s.Kind.StartsWith("CALE"))
                return "89" + "00" + PadMethod + keyData + Crc(keyData) + Block(s, 50);
            if (nga)
                return Ok(s) + PadMethod + kc + ngaCommand(0x03, Common.getByteArray(kc + keyData));
            return Ok(s) + kc + PadMethod + keyData + Crc(keyData);
        }

        private static string keyConfirmation(string path, Session s, byte[] verification, bool nga)
        {
            if (s.Kcv == null || verification.Length != 12 || verification[0] != s.KeyCommand || !verification.Skip(4).SequenceEqual(s.SessionId))
                return Refuse("96", "The key verification does not match the session");
            if (!verification.Skip(1).Take(3).SequenceEqual(s.Kcv))
                return Refuse("96", "The key check value does not match the key sent");
            sessions.Remove(path + s.Serial);
            string id = hex(RkiCrypto.Random(24));
            string status = "99" + "00" + hex(s.KeyCommand);
            if (s.Kind.StartsWith("CALE"))
                return "89" + Block(s, 148) + id;
            if (nga)
                return Ok(s) + status.PadRight(50, '0') + id;
            return Ok(s) + status + id;
        }

        // Symmetric and legacy flows: start (the reader's nonce or certificate, optional KSID),
        // the KTK check value, the working key check value; replies are "89" and the body.
        private static string symmetric(string path, string body, string[] starts, string[] ktkSteps, string[] keySteps)
        {
            string op = body.Length < 4 ? body : body.Substring(0, 4);
            if (starts.Contains(op))
            {
                string ksid = null;
                Match k = Regex.Match(body, "KS[0-9A-F]{8}$", RegexOptions.IgnoreCase);
                if (k.Success && k.Index > 4)
                {
                    ksid = k.Value.ToUpperInvariant();
                    body = body.Substring(0, k.Index);
                    if (!keySets.Values.Any(v => v.ContainsKey(ksid)))
                        return Refuse("97", "Unknown key set " + ksid);
                }
                int split = op == "5101" ? -1 : body.Length - 32;
                for (int i = 5; i < body.Length && op == "5101"; i++)
                {
                    if (body.Substring(i).StartsWith("30") && derEnd(body.Substring(i)) == body.Length - i)
                    {
                        split = i;
                        break;
                    }
                }
                if (split < 5)
                    return Refuse("95", "No reader data in the request");
                Session s = open(path, body.Substring(4, split - 4), ksid ?? "SYM");
                s.Material = Common.getByteArray(body.Substring(split));
                s.Nonce = RkiCrypto.Random(16);
                s.Ktk = RkiCrypto.Random(16);
                byte[] transportKey = RkiCrypto.Derive(s.Material, s.Nonce);
                byte[] wrapped = s.Nonce.Concat(RkiCrypto.Encrypt(transportKey, s.Ktk)).ToArray();
                return "89" + hex(wrapped.Concat(RkiCrypto.Mac(transportKey, wrapped)).ToArray());
            }
            string data;
            Session session = find(path, body, 4, out data);
            if (session == null)
                return Refuse("94", "No key injection was started for this device");
            byte[] kcv = Common.getByteArray(data);
            if (ktkSteps.Contains(op))
            {
                if (!kcv.SequenceEqual(RkiCrypto.Kcv(session.Ktk)))
                    return Refuse("96", "The key transport key check value does not match: " + data);
                session.Key = RkiCrypto.Random(16);
                byte[] wrapped = RkiCrypto.Encrypt(session.Ktk, session.Key);
                return "89" + hex(wrapped.Concat(RkiCrypto.Mac(session.Ktk, wrapped)).ToArray());
            }
            if (keySteps.Contains(op) && session.Key != null)
            {
                if (!kcv.SequenceEqual(RkiCrypto.Kcv(session.Key)))
                    return Refuse("96", "The key check value does not match the key sent: " + data);
                sessions.Remove(path + session.Serial);
                return "89" + hex(RkiCrypto.Random(24));
            }
            return Refuse("95", "Unexpected step " + op);
        }

        private static Session open(string path, string serial, string kind)
        {
            Session s = new Session { Path = path, Serial = serial, Kind = kind };
            sessions[path + serial] = s;
            return s;
        }

        // The device's open session: the post is op + serial + data.
        private static Session find(string path, string body, int opLength, out string data)
        {
            data = null;
            Session s = sessions.Values.Where(x => x.Path == path && body.Substring(opLength).StartsWith(x.Serial))
                .OrderByDescending(x => x.Serial.Length).FirstOrDefault();
            if (s != null)
                data = body.Substring(opLength + s.Serial.Length);
            return s;
        }

        // Tag A1, session id, server random, first 4 bytes of the SHA-256 of those.
        private static byte[] hostCertificate(Session s)
        {
            byte[] c = new byte[] { 0xA1 }.Concat(s.SessionId).Concat(s.ServerRandom).ToArray();
            return c.Concat(RkiCrypto.Sha(c).Take(4)).ToArray();
        }

        // Raw NGA command: function ID, length, data, LRC.
        private static string ngaCommand(byte function, byte[] data)
        {
            byte[] cmd = new byte[] { 0x48, 0x58, 0x00, 0x04, 0x00, 0x01, 0x00, function, (byte)(data.Length >> 8), (byte)data.Length }.Concat(data).ToArray();
            return hex(cmd.Concat(new[] { cmd.Aggregate((byte)0, (x, b) => (byte)(x ^ b)) }).ToArray());
        }

        // End of a DER element at the start of hex, in characters (-1 when it is not one).
        private static int derEnd(string h)
        {
            if (h.Length < 4)
                return -1;
            int first = Convert.ToInt32(h.Substring(2, 2), 16);
            if (first < 0x80)
                return 4 + first * 2;
            int n = first & 0x7F;
            if (n > 3 || h.Length < 4 + n * 2)
                return -1;
            return 4 + n * 2 + Convert.ToInt32(h.Substring(4, n * 2), 16) * 2;
        }

        private static string Ok(Session s)
        {
            return "89" + Block(s, 98);
        }

        // The reference block: service, session id, time, padded to the length.
        private static string Block(Session s, int length)
        {
            return ("RKI" + s.Kind + hex(s.SessionId) + DateTime.UtcNow.ToString("yyyyMMddHHmmss")).PadRight(length, '0').Substring(0, length);
        }

        private static string Refuse(string status, string text)
        {
            return status + " " + text + "." + (" REF " + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")).PadRight(100, '0');
        }

        private static string Crc(string h)
        {
            byte[] b = Common.getByteArray(h);
            return Common.crc16(b, b.Length).ToString("X4");
        }

        private static string Json(string body, string name)
        {
            return Regex.Match(body, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
        }

        private static string hex(params byte[] b)
        {
            return Common.getHexStringFromBytes(b);
        }
    }
}
