/*
 * Keeps process-wide static verification settings. setcacert must run before verifyCert, which
 * otherwise dereferences a null caCertInfo. Each setter overwrites the shared value, so the last
 * call wins for every caller.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using topesa.topesa;

namespace topesa_CSharp.topesa
{
    class verifyUtil
    {
        static String crlurl;
        static List<int> policy;
        static CrlInfo crlInfo;
        static CertInfo caCertInfo;
        private verifyUtil() { }

        public static void setcrlurl(String crlurl)
        {
            verifyUtil.crlurl = crlurl;
        }

        public static void setpolicy(List<int> policy)
        {
            verifyUtil.policy = policy;
        }

        public static void setcacert(String b64CaCert)
        {
            // Only the stored Base64 text of the parsed CA certificate is later passed to
            // ComBrg.verifyCert.
            verifyUtil.caCertInfo = CertInfo.CertInfoByB64(b64CaCert);
        }

        public static Boolean verifyCert(Certificate cert)
        {
                // The control checks that the trusted CA issued and signed the certificate.
                return JObject.Parse(ComBrg.verifyCert(cert.toBase64(), caCertInfo.getB64Cert()))["result"].Value<Boolean>();
        }

    }
}
