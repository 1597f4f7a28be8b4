// Service stand-in (a plain stand-in): answers, on the ServiceHost address, for the servers that
// PKIWeb and RKIWeb call - the SOAP cert service (CertService.asmx, both the test and the MFG one),
// the login service (the auth web services and the auth servlet) and, through KeyServerStub, the key server.
// The cert service signs with an RSA key made at start; the login service knows the user tokens it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using PKIWeb;

namespace Stubs
{
    public class ServiceStub
    {
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string ServiceNamespace = "http://tempuri.org/";

        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> knownUserTokens;
        private readonly RSA caKey = new RSACryptoServiceProvider(2048);
        private readonly byte[] caName;
        private readonly byte[] caCert;
        private readonly Dictionary<string, List<string>> clientCerts = new Dictionary<string, List<string>>();
        private int nextCertSerial = 1;

        public ServiceStub(string prefix, IEnumerable<string> knownUserTokens)
        {
            listener.Prefixes.Add(prefix);
            this.knownUserTokens = new HashSet<string>(knownUserTokens);
            caName = Der.Name("Cert Service Stand-in CA");
            caCert = IssueCertificate(caName, Der.RsaPublicKeyInfo(caKey.ExportParameters(false)), 0);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(Listen) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string path = context.Request.Url.AbsolutePath;
            int status = 200;
            string contentType = "text/xml; charset=utf-8";
            string reply;
            try
            {
                if (path.EndsWith(".asmx", StringComparison.OrdinalIgnoreCase) || path == "/service")
                {
                    reply = AnswerSoap(body);
                }
                else if (path == "/servlet")
                {
                    reply = AnswerServletLogin(body);
                    contentType = "text/plain; charset=utf-8";
                }
                else
                {
                    reply = KeyServerStub.Answer(path, body);
                    contentType = "text/plain; charset=utf-8";
                    if (reply == null)
                    {
                        status = 404;
                        reply = "No service at " + path;
                    }
                }
            }
            catch (Exception ex)
            {
                status = 500;
                reply = SoapFault(ex.Message);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // A SOAP 1.1 call: the method is the body's element; the header fields and the call's
        // parameters are read alike by their names.
        private string AnswerSoap(string body)
        {
            XDocument envelope = XDocument.Parse(body);
            XNamespace soap = SoapNamespace;
            XElement call = envelope.Root.Element(soap + "Body").Elements().First();
            Dictionary<string, string> fields = new Dictionary<string, string>();
            XElement header = envelope.Root.Element(soap + "Header");
            IEnumerable<XElement> headerFields = header == null ? Enumerable.Empty<XElement>() : header.Elements().SelectMany(h => h.Elements());
            foreach (XElement field in headerFields.Concat(call.Elements()))
            {
                fields[field.Name.LocalName] = field.Value;
            }
            string method = call.Name.LocalName;
            string result;
            switch (method)
            {
                case "Signing":
                case "PKISigning":
                    // PKISigning carries the user's password; the service refuses a call without one
                    if (method == "PKISigning" && Field(fields, "Password").Length == 0)
                    {
                        throw new InvalidOperationException("Login failed: no password given for user " + Field(fields, "UserName"));
                    }
                    result = SignCsr(fields, true);
                    break;
                case "SigningSingleCert":
                case "PKISigningSingleCert":
                    result = SignCsr(fields, false);
                    break;
                case "MFGCommandSigning":
                case "PKIMFGCommandSigning":
                case "MSGSigning":
                    result = SignCommand(Field(fields, "DataContent"));
                    break;
                case "DeviceClientCerts":
                    result = ListClientCerts(Field(fields, "DeviceSerialNumber"));
                    break;
                case "AuthenticateUser":
                case "Auth_DeviceID":
                case WebServiceAuth.PARM_ADDCERTJOB:
                    result = Login(Field(fields, "UserToken", WebParamAuth.PARM_USERTOKEN),
                        Field(fields, "OperatorSecurity", WebParamAuth.PARM_OPERATOR),
                        Field(fields, "SupervisorSecurity", WebParamAuth.PARM_SUPERVISOR));
                    break;
                default:
                    throw new InvalidOperationException("Server did not recognize the method " + method);
            }
            XNamespace svc = ServiceNamespace;
            XElement response = new XElement(svc + (method + "Response"), new XElement(svc + (method + "Result"), result));
            XElement replyEnvelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SoapNamespace), new XElement(soap + "Body", response));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + replyEnvelope.ToString(SaveOptions.DisableFormatting);
        }

        private static string Field(Dictionary<string, string> fields, params string[] names)
        {
            foreach (string name in names)
            {
                string value;
                if (fields.TryGetValue(name, out value) && !string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            return string.Empty;
        }

        private static string SoapFault(string message)
        {
            XNamespace soap = SoapNamespace;
            XElement fault = new XElement(soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", message));
            return new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SoapNamespace), new XElement(soap + "Body", fault)).ToString(SaveOptions.DisableFormatting);
        }

        private static string ErrorMessage(string message)
        {
            return new XElement("root", new XElement("errormessage", message)).ToString(SaveOptions.DisableFormatting);
        }

        private static string LoginError(string message)
        {
            return new XElement("Error_Info_Message", new XElement("Error_External_Interface_Message", message)).ToString(SaveOptions.DisableFormatting);
        }

        // Signs a PKCS#10 request (hex, SHA-256 with RSA) into a certificate for the device serial.
        // The chain call returns the device certificate followed by the stand-in's CA certificate.
        private string SignCsr(Dictionary<string, string> fields, bool withChain)
        {
            string serial = Field(fields, "DeviceSerialNumber");
            string csrHex = Field(fields, "deviceCSR", "FileContent");
            if (serial.Length == 0 || csrHex.Length == 0)
            {
                return ErrorMessage("A device serial number and a CSR are required");
            }
            byte[] certificate;
            try
            {
                byte[] csr = IDTechSDK.Common.getByteArray(csrHex);
                List<byte[]> request = Der.Children(csr);
                List<byte[]> info = Der.Children(request[0]);
                RSAParameters subjectKey = Der.ReadRsaPublicKeyInfo(info[2]);
                byte[] signature = Der.Content(request[2]).Skip(1).ToArray();
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(subjectKey);
                    if (!rsa.VerifyData(request[0], signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return ErrorMessage("The CSR signature does not verify");
                    }
                }
                int certSerial = Interlocked.Increment(ref nextCertSerial);
                certificate = IssueCertificate(info[1], info[2], certSerial);
            }
            catch (Exception)
            {
                return ErrorMessage("The CSR is not a valid PKCS#10 request");
            }
            string certificateHex = IDTechSDK.Common.getHexStringFromBytes(certificate).ToUpper();
            lock (clientCerts)
            {
                if (!clientCerts.ContainsKey(serial))
                {
                    clientCerts[serial] = new List<string>();
                }
                clientCerts[serial].Add(certificateHex);
            }
            XElement root = new XElement("root", new XElement(XmlConvert.EncodeLocalName("Cert_" + serial), certificateHex));
            if (withChain)
            {
                root.Add(new XElement("CA_Cert", IDTechSDK.Common.getHexStringFromBytes(caCert).ToUpper()));
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        // The signature (SHA-256 with RSA, hex) over the command data the caller built.
        private string SignCommand(string dataContentHex)
        {
            if (dataContentHex.Length == 0)
            {
                return ErrorMessage("No command data to sign");
            }
            byte[] data;
            try
            {
                data = IDTechSDK.Common.getByteArray(dataContentHex);
            }
            catch (Exception)
            {
                return ErrorMessage("The command data is not hex");
            }
            byte[] signature = caKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return IDTechSDK.Common.getHexStringFromBytes(signature).ToUpper();
        }

        private string ListClientCerts(string serial)
        {
            List<string> certificates;
            lock (clientCerts)
            {
                certificates = clientCerts.ContainsKey(serial) ? new List<string>(clientCerts[serial]) : new List<string>();
            }
            if (certificates.Count == 0)
            {
                return LoginError("No client certificate was issued for device " + serial);
            }
            return new XElement("PKI_Client_Info", certificates.Select(c => new XElement("Client_Cert", c))).ToString(SaveOptions.DisableFormatting);
        }

        // The login servlet's form: "<data><userToken><operatorSecurity><supervisorSecurity".
        private string AnswerServletLogin(string body)
        {
            const string start = "<data><";
            if (!body.StartsWith(start))
            {
                return LoginError("The request is not an authentication request");
            }
            string[] parts = body.Substring(start.Length).Split(new[] { "><" }, StringSplitOptions.None);
            return Login(parts[0], parts.Length > 1 ? parts[1] : string.Empty, parts.Length > 2 ? parts[2] : string.Empty);
        }

        // A known user gets the security levels asked for and a new session key, encrypted as CryptorEngine does.
        private string Login(string userToken, string operatorSecurity, string supervisorSecurity)
        {
            if (!knownUserTokens.Contains(userToken))
            {
                return LoginError("Unknown user token: " + userToken);
            }
            byte[] sessionKey = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(sessionKey);
            }
            XElement payload = new XElement("VTEncryptedPayload",
                new XElement("User_Token", userToken),
                new XElement("Operator", operatorSecurity),
                new XElement("Supervisor", supervisorSecurity),
                new XElement("Server_Session_Key", IDTechSDK.Common.getHexStringFromBytes(sessionKey).ToUpper()));
            return CryptorEngine.Encrypt(payload.ToString(SaveOptions.DisableFormatting), true);
        }

        // An X.509 v3 certificate for the given subject name and public key, signed by the stand-in's key.
        private byte[] IssueCertificate(byte[] subjectName, byte[] subjectPublicKeyInfo, int serial)
        {
            DateTime now = DateTime.UtcNow;
            byte[] tbs = Der.Sequence(
                Der.Tlv(0xA0, Der.Integer(new byte[] { 2 })),
                Der.Integer(BitConverter.GetBytes(serial).Reverse().ToArray()),
                Der.Sha256WithRsa,
                caName,
                Der.Sequence(Der.Time(now.AddMinutes(-5)), Der.Time(now.AddYears(10))),
                subjectName,
                subjectPublicKeyInfo);
            byte[] signature = caKey.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Der.Sequence(tbs, Der.Sha256WithRsa, Der.Tlv(0x03, new byte[] { 0 }.Concat(signature).ToArray()));
        }
    }

    // The few DER forms that certificates and certificate requests are made of.
    public static class Der
    {
        public static readonly byte[] Sha256WithRsa = Sequence(Tlv(0x06, new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x0B }), Tlv(0x05));
        private static readonly byte[] RsaEncryption = Sequence(Tlv(0x06, new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }), Tlv(0x05));

        public static byte[] Tlv(byte tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(p => p).ToArray();
            List<byte> tlv = new List<byte> { tag };
            if (content.Length < 0x80)
            {
                tlv.Add((byte)content.Length);
            }
            else
            {
                byte[] length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                tlv.Add((byte)(0x80 | length.Length));
                tlv.AddRange(length);
            }
            tlv.AddRange(content);
            return tlv.ToArray();
        }

        public static byte[] Sequence(params byte[][] parts)
        {
            return Tlv(0x30, parts);
        }

        // An unsigned big-endian number as an INTEGER.
        public static byte[] Integer(byte[] value)
        {
            byte[] trimmed = value.SkipWhile(b => b == 0).ToArray();
            if (trimmed.Length == 0 || trimmed[0] >= 0x80)
            {
                trimmed = new byte[] { 0 }.Concat(trimmed).ToArray();
            }
            return Tlv(0x02, trimmed);
        }

        public static byte[] Name(string commonName)
        {
            byte[] cn = Tlv(0x06, new byte[] { 0x55, 0x04, 0x03 });
            return Sequence(Tlv(0x31, Sequence(cn, Tlv(0x0C, Encoding.UTF8.GetBytes(commonName)))));
        }

        public static byte[] Time(DateTime utc)
        {
            return Tlv(0x17, Encoding.ASCII.GetBytes(utc.ToString("yyMMddHHmmss") + "Z"));
        }

        public static byte[] RsaPublicKeyInfo(RSAParameters key)
        {
            byte[] rsaKey = Sequence(Integer(key.Modulus), Integer(key.Exponent));
            return Sequence(RsaEncryption, Tlv(0x03, new byte[] { 0 }.Concat(rsaKey).ToArray()));
        }

        public static RSAParameters ReadRsaPublicKeyInfo(byte[] subjectPublicKeyInfo)
        {
            byte[] bits = Content(Children(subjectPublicKeyInfo)[1]);
            List<byte[]> numbers = Children(bits.Skip(1).ToArray());
            return new RSAParameters
            {
                Modulus = Content(numbers[0]).SkipWhile(b => b == 0).ToArray(),
                Exponent = Content(numbers[1]).SkipWhile(b => b == 0).ToArray()
            };
        }

        // The whole TLVs inside a constructed TLV.
        public static List<byte[]> Children(byte[] tlv)
        {
            byte[] content = Content(tlv);
            List<byte[]> children = new List<byte[]>();
            int position = 0;
            while (position < content.Length)
            {
                int length = Measure(content, position, out int header);
                children.Add(content.Skip(position).Take(header + length).ToArray());
                position += header + length;
            }
            return children;
        }

        public static byte[] Content(byte[] tlv)
        {
            int length = Measure(tlv, 0, out int header);
            return tlv.Skip(header).Take(length).ToArray();
        }

        private static int Measure(byte[] data, int position, out int header)
        {
            int first = data[position + 1];
            int count = first < 0x80 ? 0 : first & 0x7F;
            int length = first < 0x80 ? first : 0;
            for (int i = 0; i < count; i++)
            {
                length = (length << 8) | data[position + 2 + i];
            }
            header = 2 + count;
            if (position + header + length > data.Length)
            {
                throw new ArgumentException("DER length runs past the data");
            }
            return length;
        }
    }
}
