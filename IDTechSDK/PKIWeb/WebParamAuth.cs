/*
 * Plain holder of authentication values together with the Auth_ parameter names. The constants and
 * properties do not pair one to one: Price, Device_Serial_Number, Manufacturing_Info and several
 * other names have no property, and ProductName has no constant.
 */
using System;

namespace PKIWeb
{
    public class WebParamAuth
    {
        public const string PARM_USERTOKEN = "Auth_User_Token";
        public const string PARM_PASSWORD = "Auth_Password";
        public const string PARM_PRICE = "Auth_Price";
        public const string PARM_VERSION = "Auth_Version";
        public const string PARM_DEVSERIAL = "Auth_Device_Serial_Number";
        public const string PARM_MANUFACTURINGINFO = "Auth_Manufacturing_Info";
        public const string PARM_CONFIGUUID = "Auth_Configuration_UUID";
        public const string PARM_MANUFACTURINGDATE = "Auth_Manufacturing_Date";
        public const string PARM_SUPERVISOR = "Auth_Supervisor_Security";
        public const string PARM_OPERATOR = "Auth_Operator_Security";

        /// <summary>
        /// These are auto-properties with no checks, so unset values stay null.
        /// </summary>
        public string UserToken { get; set; }

        public string ProductName { get; set; }

        public string SupervisorSecurity { get; set; }

        public string OperatorSecurity { get; set; }

        public string Version { get; set; }
    }
}
