/*
 * Converts between decimal text, hex text and byte arrays, and builds a UTC stamp from hex fields.
 * Parsing methods keep only the characters that pass IsHexDigit, drop an odd trailing digit and
 * turn each pair into a byte with HexToByte. Formatting methods write each value as two lowercase
 * hex digits with "x2", except ASCIItoHex, which uses uppercase. The instance methods keep no
 * state between calls.
 */
using System;
using System.Linq;
using System.Text;

namespace PKIWeb
{
    public class StringHelper
    {
        /// <summary>
        /// Parses decimal text and formats it as lowercase hex with at least two digits, so "10"
        /// gives "0a" and "255" gives "ff". Non-numeric text throws FormatException.
        /// </summary>
        public string Formatx2(string value)
        {
            return Convert.ToInt32(value, 10).ToString("x2");
        }

        /// <summary>
        /// Reads '~'-separated decimal numbers and returns them as dot-separated two-digit hex, so
        /// "10~255~" gives "0a.ff". Blank pieces are skipped.
        /// </summary>
        public string CleanStringArray(string hexstring)
        {
            string[] values = hexstring.Split('~');

            string retval = "";
            StringBuilder sb = new StringBuilder();

            // cycle through ea. byte, convert to hex string, and append

            int i = 0;
            foreach (string tmpString in values)
            {
                if (!(string.IsNullOrEmpty(tmpString.Trim())))
                {
                    int tmpVal = Convert.ToInt32(tmpString.Trim(), 10);

                    sb.Append(tmpVal.ToString("x2") + ".");
                }
                i += 3;
            }


            retval = sb.ToString();
            // Drops the trailing dot. If no piece was non-blank the string is empty, so the length
            // is -1 and Substring throws ArgumentOutOfRangeException.
            retval = retval.Substring(0, retval.ToString().Length - 1);

            return retval;
        }


        /// <summary>
        /// Keeps only hex digits, discards an odd last digit and converts each pair. For example,
        /// "0A-1b-3" becomes "0A1b" and then the bytes 0x0A and 0x1B. Input with no hex digits
        /// gives an empty array.
        /// </summary>
        public byte[] GetBytes(string hexString)
        {
            string newString = "";
            char c;

            // remove all none A-F, 0-9, characters

            for (int i = 0; i < hexString.Length; i++)
            {
                c = hexString[i];
                if (IsHexDigit(c))
                    newString += c.ToString();
            }

            // if odd number of characters, discard last character
            if (newString.Length % 2 != 0)
            {
                newString = newString.Substring(0, newString.Length - 1);
            }

            byte[] retval = new byte[newString.Length / 2];

            int cnt = 0;
            for (int i = 0; i < retval.Length; i++)
            {
                char[] tempbytes = new char[2];
                tempbytes[0] = newString[cnt];
                tempbytes[1] = newString[cnt + 1];
                string tempstr = new string(tempbytes);
                retval[i] = HexToByte(tempstr);

                cnt += 2;
            }
            return retval;
        }

        /// <summary>
        /// Writes each char's numeric code in lowercase hex, so "AB" gives "4142". A char above
        /// 0xFF produces more than two digits.
        /// </summary>
        public string ConvertStringToHexString(string _regString)
        {
            string regmsg = _regString; // Parameter

            string newString = "";
            

            // create readerstring as hex
            for (int i = 0; i < regmsg.Length; i++) // for every letter
            {
                char c = regmsg[i];
                newString += ((int)c).ToString("x2");
            }

            return newString;
        } // end ConvertStringToHexString

        public byte ConvertHexToByte(string hex)
        {
            return HexToByte(hex);
        }

        /// <summary>Gets hex string from an array of bytes.</summary>
        /// <param name="arrayByte">array of bytes.</param>
        /// <returns>Returns true if succeeded, false otherwise.</returns>
        public bool getHexStringFromBytes(byte[] arrayByte, ref string HexString)
        {
            string tempHex;
            try
            {
                {
                    tempHex = "";
                    // Appends to whatever HexString already holds instead of starting empty, so
                    // pass an empty string for a plain conversion. A null array throws here and
                    // the method returns false.
                    for (int i = 0; i < arrayByte.Count(); i++)
                    {
                        tempHex = arrayByte[i].ToString("x2");
                        
                        HexString += tempHex;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string ArrayToString(string[] arrayString)
        {
            string newString = "";
            for (int i = 0; i < arrayString.Count(); i++)
            {
                newString += arrayString[i].ToString();
            }
            return newString;
        }

        /// <summary>
        /// Appends each byte's two hex digits to the matching slot of arrayHex, which must already
        /// have at least as many entries as arrayByte. A shorter array throws inside the try and
        /// gives false, and an empty byte array also gives false.
        /// </summary>
        public bool ArrayByteToArrayHex(byte[] arrayByte, ref string[] arrayHex)
        {
            try
            {
                int cnt = arrayByte.Count();
                for (int i = 0; i < cnt; i++)
                {
                    arrayHex[i] += arrayByte[i].ToString("x2");
                }
                if (cnt > 0)
                    return true;
                
            }
            catch (Exception)
            {
                return false;

            }

            return false;
        }

        /// <summary>
        /// Filters and pairs digits like GetBytes but returns the pairs as comma-separated text, so
        /// "0a 1b 2" gives "0a,1b".
        /// </summary>
        public string ParseHexWithComma(string hexString)
        {
            string newString = "";
            string fixString = "";

            char c;

            // remove all none A-F, 0-9, characters

            for (int i = 0; i < hexString.Length; i++)
            {
                c = hexString[i];
                if (IsHexDigit(c))
                    newString += c.ToString();
            }

            // if odd number of characters, discard last character
            if (newString.Length % 2 != 0)
            {
                newString = newString.Substring(0, newString.Length - 1);
            }

            string[] retval = new string[newString.Length / 2];


            int cnt = 0;
            for (int i = 0; i < retval.Length; i++)
            {
                char[] tempbytes = new char[2];
                tempbytes[0] = newString[cnt];
                tempbytes[1] = newString[cnt + 1];
                string tempstr = new string(tempbytes);

                fixString = fixString + tempstr + ",";

                cnt += 2;
            }

            // Removes the trailing comma. With no complete pair fixString is empty, and Substring
            // throws ArgumentOutOfRangeException.
            fixString = fixString.Substring(0, fixString.Length - 1);
            return fixString;
        }

        /// <summary>
        /// Input of exactly 32 characters becomes a single element with "95" in front. Any other
        /// length is split into two-character pieces taken from the unfiltered input, dropping an
        /// odd last character, so "a1b2c" gives {"a1","b2"}. Both branches return true.
        /// </summary>
        public bool StringToArray(string hexString, ref string[] arrayString)
        {
            string newString = "";
            bool result = false;

            if (hexString.Length == 32)
            // this is used to cycle through hex string and get hex strings as two digits
            // this is used to transform the 32 or 64 hex character into an array;

            {
                Array.Resize(ref arrayString, 1);
                arrayString[0] = "95" + hexString;
                result = true;
            }
            else
            {

                newString = hexString;
                if (newString.Length % 2 != 0)
                {
                    newString = newString.Substring(0, newString.Length - 1);
                }


                int tmp = newString.Length / 2;
                Array.Resize(ref arrayString, tmp);

                char[] s = hexString.ToCharArray();

                string valtemp;
                string valtemp2;
                int cnt1 = 0; // this is for using character in loop
                for (int cnt = 0; cnt < tmp; cnt++) // use tmp for correct range of for
                {
                    valtemp = s[cnt1].ToString();
                    valtemp2 = s[cnt1 + 1].ToString();
                    if (String.IsNullOrEmpty(valtemp))
                        break;
                    else if (String.IsNullOrEmpty(valtemp2))
                        break;
                    else
                    {
                        char[] tmpbytes = new char[2];
                        tmpbytes[0] = s[cnt1];
                        tmpbytes[1] = s[cnt1 + 1];

                        string tmpstr = new string(tmpbytes);

                        arrayString[cnt] = tmpstr.ToString();
                    }
                    cnt1 += 2;
                }
                result = true;
            } // end length check

            return result;

        } // end function StringToArray

        /// <summary>
        /// Accepts 0-9 and A-F in either case, because the char is upper-cased before the range
        /// checks.
        /// </summary>
        private static bool IsHexDigit(Char c)
        {
            int numChar;
            int numA = Convert.ToInt32('A');
            int num1 = Convert.ToInt32('0');
            c = Char.ToUpper(c);
            numChar = Convert.ToInt32(c);
            if (numChar >= numA && numChar < (numA + 6))
                return true;
            if (numChar >= num1 && numChar < (num1 + 10))
                return true;
            return false;
        }
        private static byte HexToByte(string hex)
        {
            // Allows one or two characters. byte.Parse with HexNumber then throws FormatException
            // on any non-hex character.
            if (hex.Length > 2 || hex.Length <= 0)
                throw new ArgumentException("hex must be 1 or 2 characters in length");
            byte newByte = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            return newByte;
        }

        /// <summary>
        /// Formats each char as two uppercase hex digits, so "Hi" gives "4869".
        /// </summary>
        public static string ASCIItoHex(string Value)
        {
            StringBuilder stringBuilder = new StringBuilder();

            foreach (byte byteValue in Value)
                stringBuilder.Append(String.Format("{0:X2}", byteValue));

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Builds lowercase two-digit hex fields in this order: hour, minute, the last two year
        /// digits twice, month and day. For example, hour 13 and minute 5 give "0d05", a year
        /// ending in 24 gives "18" twice, and month 3 with day 9 gives "0309".
        /// </summary>
        public static string getUTCDateString()
        {
            DateTime utcDateTime = DateTime.UtcNow;
            string year, hr, min, yr, utctime, month, day;

            year = utcDateTime.Year.ToString();

            hr = utcDateTime.Hour.ToString("x2");
            min = utcDateTime.Minute.ToString("x2");

            yr = utcDateTime.Year.ToString();

            utctime = "";
            utctime = Int16.Parse(year.Substring(2, year.Length - 2)).ToString("x2");
            yr = Int16.Parse(year.Substring(2, year.Length - 2)).ToString("x2");

            month = utcDateTime.Month.ToString("x2");
            day = utcDateTime.Day.ToString("x2");

            return hr + min + yr + utctime + month + day;
        }

    }
}
