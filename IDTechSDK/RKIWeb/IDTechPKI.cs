using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using IDTechSDK;

namespace IDTechPKI
{
    /// <summary>
    /// Builders for the reader's RKI commands (command 4D) and the certificate check that picks
    /// the test or the production key server.
    /// </summary>
    public static class RKI
    {
        /// <summary>
        /// The data of the key request command (4D/24): the key command byte, then the length
        /// (2 bytes, big-endian) and bytes of the CEK certificate (length 0 when there is none).
        /// </summary>
        public static RETURN_CODE Create_KeyRequestCommandString(string keyCommand, string cekHex, ref string command)
        {
            if (!isHex(keyCommand) || keyCommand.Length != 2)
                return RETURN_CODE.INVALID_PARAMETERS;
            if (cekHex == null)
                cekHex = "";
            if (!isHex(cekHex) || cekHex.Length % 2 != 0 || cekHex.Length / 2 > 0xFFFF)
                return RETURN_CODE.INVALID_PARAMETERS;
            command = (keyCommand + (cekHex.Length / 2).ToString("X4") + cekHex).ToUpper();
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// The data of the key verification command (4D/29): the key command byte and the key
        /// block the server sent. keyData starts with the block's length (2 bytes, big-endian)
        /// followed by the block; what the server put after the block is not part of it.
        /// </summary>
        public static RETURN_CODE Create_KeyVerificationCommandString(string keyCommand, string keyData, ref string command)
        {
            if (!isHex(keyCommand) || keyCommand.Length != 2 || keyData == null || keyData.Length < 4)
                return RETURN_CODE.INVALID_PARAMETERS;
            if (!isHex(keyData.Substring(0, 4)))
                return RETURN_CODE.INVALID_PARAMETERS;
            int length = int.Parse(keyData.Substring(0, 4), NumberStyles.HexNumber);
            if (length == 0 || keyData.Length < 4 + length * 2 || !isHex(keyData.Substring(4, length * 2)))
                return RETURN_CODE.INVALID_PARAMETERS;
            command = (keyCommand + keyData.Substring(0, 4 + length * 2)).ToUpper();
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// True when the certificate was issued by a test authority (its issuer names TEST), or
        /// when it cannot be read as a certificate: only a readable production certificate is
        /// sent to the production servers.
        /// </summary>
        public static bool isTestCert(byte[] certificate)
        {
            if (certificate == null || certificate.Length == 0)
                return true;
            try
            {
                X509Certificate2 cert = new X509Certificate2(certificate);
                return cert.Issuer.ToUpperInvariant().Contains("TEST");
            }
            catch (Exception)
            {
                return true;
            }
        }

        internal static bool isHex(string text)
        {
            if (text == null)
                return false;
            foreach (char c in text)
            {
                if (!Uri.IsHexDigit(c))
                    return false;
            }
            return true;
        }
    }

    /// <summary>The reader's secure (key loading) task.</summary>
    public static class UMFG
    {
        public const byte EndSecureTaskCommand = 0x2E;

        /// <summary>
        /// Closes the reader's secure task (4D/2E). The reader answers with the record of the
        /// keys it loaded in the task, which replaces text (hex); the result is the reader's status.
        /// </summary>
        public static RETURN_CODE EndSecureTask(ref string text)
        {
            byte[] response = null;
            RETURN_CODE rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(0x4D, EndSecureTaskCommand, null, ref response, 0, false, "");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                text = Common.getHexStringFromBytes(response);
            return rt;
        }
    }
}
