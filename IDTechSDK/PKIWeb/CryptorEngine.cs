using System;
using System.Text;
using System.Security.Cryptography;


namespace PKIWeb
{
    /// <summary>
    /// Triple DES in ECB mode with PKCS7 padding, keyed from SiteGlobal.IDTechSecurityKey. Both
    /// ends must pass the same useHashing value to derive the same key.
    /// </summary>
    public class CryptorEngine
    {
        public static string Encrypt(string toEncrypt, bool useHashing)
        {
            byte[] keyByte;

            //If hashing use get hashcode regards to your key
            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                // MD5 yields 16 bytes, which is a valid two-key Triple DES key.
                keyByte = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(SiteGlobal.IDTechSecurityKey));
                //Always release the resources and flush data of the Cryptographic service provide, Best Practice
                hashmd5.Clear();
            }
            else
            {
                // Raw key bytes must be 16 or 24 long, or assigning Key throws.
                keyByte = UTF8Encoding.UTF8.GetBytes(SiteGlobal.IDTechSecurityKey);
            }
            //set the secret key for the triple des algorithim

            //mode of operation. there are other 4 modes.
            //We choose ECB(electronic code book)
            //padding mode(if pay of is required so a full block is sent)

            byte[] toEncryptBytes = Encoding.UTF8.GetBytes(toEncrypt);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider() { Key = keyByte, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
            ICryptoTransform cTransform = tdes.CreateEncryptor();
            byte[] cipher = cTransform.TransformFinalBlock(toEncryptBytes, 0, toEncryptBytes.Length);
            tdes.Clear();
            // Base64 is the only form Decrypt accepts.
            return Convert.ToBase64String(cipher, 0, cipher.Length);
        }

        public static string EncryptHEX(string toEncrypt, bool useHashing)
        {
            byte[] keyByte;

            //If hashing use get hashcode regards to your key
            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyByte = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(SiteGlobal.IDTechSecurityKey));
                //Always release the resources and flush data of the Cryptographic service provide, Best Practice
                hashmd5.Clear();
            }
            else
            {
                keyByte = UTF8Encoding.UTF8.GetBytes(SiteGlobal.IDTechSecurityKey);
            }
            //set the secret key for the triple des algorithim

            //mode of operation. there are other 4 modes.
            //We choose ECB(electronic code book)
            //padding mode(if pay of is required so a full block is sent)

            byte[] toEncryptBytes = Encoding.UTF8.GetBytes(toEncrypt);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyByte;

            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = tdes.CreateEncryptor();

            byte[] cipher = cTransform.TransformFinalBlock(toEncryptBytes, 0, toEncryptBytes.Length);
            tdes.Clear();
            // Decrypt reads Base64 only, so it cannot take this hex output.
            return IDTechSDK.Common.getHexStringFromBytes(cipher);
        }

        public static string Decrypt(string cipherString, bool useHashing)
        {
            byte[] keyArray;
            // Spaces are turned back into '+', since form decoding turns '+' into spaces. Missing
            // '=' padding is then restored to reach a multiple of 4; for example, 22 characters
            // gain two '=' to make 24.
            string cipherString2 = cipherString.Trim().Replace(" ", "+");

            if (cipherString2.Length % 4 > 0)
            {
                cipherString2 = cipherString2.PadRight((cipherString2.Length + (4 - (cipherString2.Length % 4))),
             '=');
            }


            byte[] tdeCipherBytes = Convert.FromBase64String(cipherString2);

            //get the byte code of the string
            string key = SiteGlobal.IDTechSecurityKey;

            if (useHashing)
            {
                //if hashing was used get the hash code with regards to your key
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));
                //release any resource held by the MD5CryptoServiceProvider

                hashmd5.Clear();
            }
            else
            {
                //if hashing was not implemented get the byte code of the key
                keyArray = UTF8Encoding.UTF8.GetBytes(key);
            }

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider(){Key = keyArray, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7};
            ICryptoTransform cTransform = tdes.CreateDecryptor();
            // Throws CryptographicException on invalid padding, which is the usual result of a key
            // mismatch.
            byte[] resultArray = cTransform.TransformFinalBlock(tdeCipherBytes, 0, tdeCipherBytes.Length);
            tdes.Clear();

            //return the Clear decrypted TEXT
            return UTF8Encoding.UTF8.GetString(resultArray);
        }
    }

    // End Class
}
