/*
 * Holds process-wide PKI settings: the current user name, the key that CryptorEngine turns into
 * its Triple DES key, and test and production service addresses, where a _P suffix marks
 * production. The static constructor sets the values once, on first use of the class. The public
 * setters let other code replace them afterwards.
 */
using System;




namespace PKIWeb
{
    public static class SiteGlobal
    {

        static SiteGlobal()
        {
            // CAEngine settings
            
            // Test settings

            SiteGlobal.SiteUserName                 = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
            SiteGlobal.IDTechSecurityKey            = "YOUR_SECURITY_KEY"; // do not change

            SiteGlobal.WebSvcURI_Auth    = "https://pki-test.example:16000/MiddlewareV4/VTSvr"; // test server
            SiteGlobal.WebSvcURI_Auth_P  = "https://pki.example:16000/MiddlewareV4/VTSvr"; // prod server
            SiteGlobal.WebSvcURI_Reg     = "https://pki-test.example:16000/CertReqSignSrvr/srvr"; // test server
            SiteGlobal.WebSvcURI_Reg_P   = "https://pki.example:16000/CertReqSignSrvr/srvr"; // prod server
            SiteGlobal.WebSvcURI_CaSigning = "https://pki-test.example:16000/CertReqSignSrvr/srvr"; // test
            SiteGlobal.WebSvcURI_CaSigning_P = "https://pki.example:16000/CertReqSignSrvr/srvr"; // prod

        }
        /// <summary>
        /// Both flags start false and the constructor never reads them, so changing them does not
        /// change which addresses were stored.
        /// </summary>
        public static bool isProduction = false;
        public static bool isStageServer = false;


        public static string SiteUserName { get; set; }

        public static string IDTechSecurityKey { get; set; }

        public static string WebSvcURI_Auth { get; set; }

        public static string WebSvcURI_Auth_P { get; set; }

        public static string WebSvcURI_Reg { get; set; }

        public static string WebSvcURI_Reg_P { get; set; }

        public static string WebSvcURI_CaSigning { get; set; }
        
        public static string WebSvcURI_CaSigning_P { get; set; }

    }
}
