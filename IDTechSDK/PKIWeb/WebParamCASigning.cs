/*
 * Holds the values of a CA signing request together with the names used for them. The first group
 * of constants matches each property's name, and the second group names the remote methods.
 */
using System;

namespace PKIWeb
{
    public class WebParamCASigning
    {
        // parameter names
        public const string PARM_USERNAME = "UserName";
        public const string PARM_PASSWORD = "Password";
        public const string PARM_DEVSERIALNUMBER = "DeviceSerialNumber";
        public const string PARM_CERTSERIALNUMBER = "CertSerialNumber";
        public const string PARM_PRODUCT = "ProductName";
        public const string PARM_MODELNUMBER = "ModelNumber";
        public const string PARM_TOKEN = "AuthenticatedToken";
        public const string PARM_DATACONTENT = "DataContent";
        public const string PARM_ECHOMSG = "EchoMsg";
        /// <summary>
        /// IsTobeHashed is a string like every other value here, and this class does no conversion
        /// to bool.
        /// </summary>
        public const string PARM_ISTOBEHASHED = "IsTobeHashed";
        public const string PARM_FILECONTENT = "FileContent";

        // method names
        public const string PARM_PKISIGNING = "PKISigning";
        /// <summary>
        /// When a method name is passed to WebServiceBase.Invoke, it also forms the SOAPAction and
        /// the result element read back. For example, PKISigningSingleCert reads
        /// PKISigningSingleCertResult.
        /// </summary>
        public const string PARM_PKISIGNING_SINGLE = "PKISigningSingleCert";
        public const string PARM_PKISIGNING_MFGCOMMANDSIGNING = "PKIMFGCommandSigning";

        public string UserName { get; set; }

        public string Password { get; set; }

        public string DeviceSerialNumber { get; set; }

        public string CertSerialNumber { get; set; }

        public string ProductName { get; set; }

        public string ModelNumber { get; set; }

        public string AuthenticatedToken { get; set; }

        public string DataContent { get; set; }

        public string EchoMsg { get; set; }

        public string IsTobeHashed { get; set; }

        public string FileContent { get; set; }
    }
}
