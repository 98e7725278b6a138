/*
 * Holds the trusted CA settings parsed from a JSON object. The constructor sets only the CA
 * certificate, parsed from the "cert" key through CertInfo.CertInfoByB64, and the "checkRevoke"
 * flag. The URL and path properties stay null, RetryPolicy stays an empty list and RevokeMode
 * stays Nocheck. All properties are read-only.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using topesa.topesa;

namespace topesa_CSharp.topesa
{
    class CrlInfo
    {
        public CrlInfo()
        {

        }

    }

    internal class TrustCAConfig
    {
        private string baseCrlUrl;

        private string daltaUrl;

        private string savePath;

        private List<int> retryPolicy = new List<int>();

        private bool checkRevoke;

        private CertInfo caCertInfo;

        private RevokeMode revokeMode = RevokeMode.Nocheck;

        public string BaseCrlUrl
        {
            get
            {
                return baseCrlUrl;
            }
        }


        public string DaltaUrl
        {
            get
            {
                return daltaUrl;
            }
        }

        public string SavePath
        {
            get
            {
                return savePath;
            }
        }

        /// <summary>
        /// Returns the stored list itself, so changes made by the caller alter this configuration.
        /// </summary>
        public List<int> RetryPolicy
        {
            get
            {
                return retryPolicy;
            }
        }

        public bool CheckRevoke
        {
            get
            {
                return checkRevoke;
            }
        }

        public CertInfo CaCertInfo
        {
            get
            {
                return caCertInfo;
            }
        }

        public RevokeMode RevokeMode
        {
            get
            {
                return revokeMode;
            }
        }

        public TrustCAConfig(string jsonTrustConfig)
        {
            JObject joTrustConfig = JObject.Parse(jsonTrustConfig);
            // The "cert" value must be a Base64 certificate; parsing goes through
            // ComBrg.parseCert, and a missing key throws.
            caCertInfo = CertInfo.CertInfoByB64(joTrustConfig["cert"].ToString());
            // Value<bool> needs a JSON boolean or a convertible value; a missing key throws.
            checkRevoke = joTrustConfig["checkRevoke"].Value<bool>();
        }

    }
}
