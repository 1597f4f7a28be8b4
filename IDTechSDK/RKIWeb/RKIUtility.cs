using System;

namespace RKIUtility
{
    /// <summary>Builds the raw commands of the NGA readers' key injection.</summary>
    public class RKI
    {
        /// <summary>
        /// The NGA key request command: the function ID (8 bytes), the data length (2 bytes,
        /// big-endian) and the key command byte. False when the key command or the function ID
        /// is not hex of its size.
        /// </summary>
        public bool cmdStringKeyRequestWithFunctionID(string keyCommand, string functionId, ref string command)
        {
            if (!IDTechPKI.RKI.isHex(keyCommand) || keyCommand.Length != 2)
                return false;
            if (!IDTechPKI.RKI.isHex(functionId) || functionId.Length != 16)
                return false;
            command = (functionId + "0001" + keyCommand).ToUpper();
            return true;
        }
    }
}
