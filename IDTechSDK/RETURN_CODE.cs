/*
 * Return codes of the SDK and their texts. getErrorString first looks a code up in a fixed table.
 * Failing that, it treats codes just above IDG_STATUS_BASE as a reader status byte and names it
 * from a second table. Any other code is shown as its number in hex.
 */
using System;
using System.Collections.Generic;

namespace IDTechSDK
{
    /// <summary>Results of SDK calls. Codes IDG_STATUS_BASE + n carry the reader's status byte n.</summary>
    public enum RETURN_CODE
    {
        /// <summary>
        /// Four names share 0, so they compare equal and one dictionary entry covers all of them.
        /// ToString of a success value may give any of these names.
        /// </summary>
        RETURN_CODE_DO_SUCCESS = 0,
        SUCCESS = 0,
        DEVICE_SUCCESS = 0,
        RETURN_CODE_OK = 0,
        RETURN_CODE_DO_FAILURE = 1,
        RETURN_CODE_FAIL = 2,
        RETURN_CODE_ERROR = 3,
        RETURN_CODE_NAK = 4,
        RETURN_CODE_INVALID_PARAMETERS = 5,
        RETURN_CODE_RECEIVED_TIMEOUT = 6,
        INVALID_PARAMETERS = 0x10,
        INVALID_DATA_RETURNED = 0x11,
        DEVICE_RESPONSE_NAK = 0x12,
        DEVICE_RESPONSE_TIMEOUT = 0x13,
        BAD_RESPONSE = 0x14,
        BAD_ARGUMENT_USED = 0x15,
        BUFFER_NULL = 0x16,
        CFG_CASE_UNHANDLED = 0x17,
        CMD_EXECUTE_ERROR = 0x18,
        CMD_SEND_ERROR = 0x19,
        COMM_ERROR = 0x1A,
        ERROR_MODE_FLAG = 0x1B,
        GEN_ERR = 0x1C,
        KSN_ERR = 0x1D,
        MISSING_INPUTS = 0x1E,
        MISSING_PARAMS = 0x1F,
        NO_RESPONSE_RETURNED = 0x20,
        NULL = 0x21,
        PARAM_ERR = 0x22,
        POINTER_ERR = 0x23,
        RESPONSE_TIMEOUT = 0x24,
        STATUS_GENERIC_ERROR = 0x25,
        FAIL_GENERAL_ERROR = 0x30,
        FAIL_INVALID_PARAMETER_DATA = 0x31,
        FAIL_NOT_CONNECTED = 0x32,
        FAIL_NO_RESPONSE = 0x33,
        FAIL_TIMEOUT = 0x34,
        RETURN_ALREADY_IN_BOOTLOADER = 0x40,
        RETURN_ALREADY_UPDATED_TO_SHA256 = 0x41,
        DO_FIRMWARE_PROGRESS = 0x50,
        DO_FIRMWARE_PROGRESS_100 = 0x51,
        DO_FIRMWARE_COMPLETE = 0x52,
        /// <summary>
        /// A reader status byte n is reported as 0x0300 + n, so status 0x05 becomes 0x0305.
        /// </summary>
        IDG_STATUS_BASE = 0x0300
    }

    public static class errorCode
    {
        /// <summary>
        /// The dictionary is keyed by value, so adding a second alias of a code already present
        /// would throw at type initialization. Codes left out, such as BAD_ARGUMENT_USED, fall
        /// through to the hex text.
        /// </summary>
        private static readonly Dictionary<RETURN_CODE, string> texts = new Dictionary<RETURN_CODE, string>
        {
            { RETURN_CODE.RETURN_CODE_DO_SUCCESS, "Success" },
            { RETURN_CODE.RETURN_CODE_DO_FAILURE, "Failure" },
            { RETURN_CODE.RETURN_CODE_FAIL, "Failed" },
            { RETURN_CODE.RETURN_CODE_ERROR, "Error" },
            { RETURN_CODE.RETURN_CODE_NAK, "Not acknowledged" },
            { RETURN_CODE.INVALID_PARAMETERS, "Invalid parameters" },
            { RETURN_CODE.INVALID_DATA_RETURNED, "Invalid data returned by the reader" },
            { RETURN_CODE.DEVICE_RESPONSE_NAK, "The reader answered NAK" },
            { RETURN_CODE.DEVICE_RESPONSE_TIMEOUT, "The reader did not answer in time" },
            { RETURN_CODE.BAD_RESPONSE, "Bad response" },
            { RETURN_CODE.COMM_ERROR, "No connection to the reader" },
            { RETURN_CODE.CMD_SEND_ERROR, "The command could not be sent" },
            { RETURN_CODE.NO_RESPONSE_RETURNED, "No response returned" },
            { RETURN_CODE.RESPONSE_TIMEOUT, "Response timeout" },
            { RETURN_CODE.FAIL_GENERAL_ERROR, "General error" },
            { RETURN_CODE.FAIL_INVALID_PARAMETER_DATA, "Invalid parameter data" },
            { RETURN_CODE.FAIL_NOT_CONNECTED, "Not connected" },
            { RETURN_CODE.FAIL_NO_RESPONSE, "No response" },
            { RETURN_CODE.FAIL_TIMEOUT, "Timeout" },
        };

        /// <summary>
        /// Indexed by status byte from 0 to 0x0D. An empty entry means there is no text for that
        /// status.
        /// </summary>
        private static readonly string[] statusTexts =
        {
            "", "Incorrect frame", "Unknown command", "Unknown sub-command", "CRC error",
            "Incorrect parameter", "Parameter not supported", "Malformed data", "Timeout",
            "", "Failed", "Command not allowed", "Sub-command not allowed", "Buffer overflow"
        };

        public static string getErrorString(RETURN_CODE rt)
        {
            string text;
            if (texts.TryGetValue(rt, out text))
                return text;
            // For example, 0x0305 gives status 5 and "Reader status 0x05 Incorrect parameter".
            // 0x0309 gives only "Reader status 0x09" because its entry is empty. 0x0320 is past
            // the table and gives "Reader status 0x20".
            int status = (int)rt - (int)RETURN_CODE.IDG_STATUS_BASE;
            if (status > 0 && status <= 0xFF)
                return "Reader status 0x" + status.ToString("X2") + (status < statusTexts.Length && statusTexts[status].Length > 0 ? " " + statusTexts[status] : "");
            // IDG_STATUS_BASE itself (status 0) and codes past 0x03FF land here, with no padding.
            // For example, 0x15 gives "Error 0x15", RETURN_CODE_RECEIVED_TIMEOUT gives "Error 0x6"
            // and IDG_STATUS_BASE gives "Error 0x300".
            return "Error 0x" + ((int)rt).ToString("X");
        }
    }
}
