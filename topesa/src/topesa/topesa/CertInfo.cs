/*
 * Builds a read-only record of a certificate's attributes from a JSON description. CertInfoByB64
 * sends the Base64 certificate to ComBrg.parseCert, takes the "certInfo" object from the JSON
 * reply and passes it to CertInfoByJson together with the original Base64 text. CertInfoByJson
 * copies each value into a private field. The constructor is private, so these two factory methods
 * are the only way to create an instance. There are no setters, so values stay fixed once built
 * and are read through the get methods by Certificate, CertStore and the verification code.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace topesa.topesa
{
    class CertInfo
    {
        private string serialNumber;
        private string subject;
        private string issuer;
        private string crlUrl;
        /// <summary>
        /// Numeric codes as they come from the JSON; Certificate turns them into names and sizes
        /// through tcu conversions.
        /// </summary>
        private int signAlg;
        private int publicKeyAlg;
        private int keyUsage;
        /// <summary>
        /// Holds the extended key usage entries exactly as tcu.jsonArr2List returned them;
        /// Certificate converts them with tcu.convExtKeyUsageOID2Name.
        /// </summary>
        private List<string> extededKeyUsage;
        private DateTime notBefore;
        private DateTime notAfter;
        /// <summary>
        /// The certificate text the caller supplied, used later for encryption, raw verification
        /// and as the CA certificate handed to ComBrg.verifyCert.
        /// </summary>
        private string b64Cert;
        /// <summary>
        /// Identifier that Certificate passes to ComBrg.sign and ComBrg.dec to pick the matching
        /// private key in the MY and Address stores.
        /// </summary>
        private string certId;
        /// <summary>
        /// The key store fields below are read by CertStore to group certificates by store and to
        /// build a CertStore from a certificate.
        /// </summary>
        private string _keyStoreName;
        private int _keyStoreType;
        private string _keyStoreContainer;
        private int _keySpec;
        private string _certStoreName;

        private CertInfo()
        {

        }

        /// <summary>
        /// Every key read here must be present: a missing key yields a null token, and calling
        /// ToString or Value&lt;int&gt; on it throws, so no partial object is ever returned.
        /// JObject.Parse throws on malformed JSON.
        /// </summary>
        public static CertInfo CertInfoByJson(String jsonCertInfo, String b64Cert)
        {
            JObject joCertInfo = JObject.Parse(jsonCertInfo);
            CertInfo certInfo = new CertInfo()
            {
                serialNumber = joCertInfo["SN"].ToString(),
                subject = joCertInfo["subject"]["winDn"].ToString(),
                issuer = joCertInfo["issuer"]["winDn"].ToString(),
                crlUrl = joCertInfo["crlUrl"].ToString(),
                signAlg = joCertInfo["signAlg"].Value<int>(),
                publicKeyAlg = joCertInfo["pubKeyAlg"].Value<int>(),
                keyUsage = joCertInfo["keyUsage"].Value<int>(),
                extededKeyUsage = tcu.jsonArr2List(joCertInfo["extKeyUsage"])
            };

            // The en-US culture makes the English month abbreviations parse no matter what culture
            // the machine uses.
            CultureInfo provider = CultureInfo.CreateSpecificCulture("en-US");
            // A single-digit day arrives padded with a space, leaving two spaces after the month,
            // so the "MMM  d" pattern is chosen; a two-digit day has one space and uses "MMM dd".
            // ParseExact gives an Unspecified kind here, which ToLocalTime treats as UTC, so the
            // stored value is the GMT time shifted to local time.
            certInfo.notBefore = DateTime.ParseExact(joCertInfo["notBefore"].ToString(),
                                                     joCertInfo["notBefore"].ToString().IndexOf("  ") != -1 ? "MMM  d HH:mm:ss yyyy 'GMT'" : "MMM dd HH:mm:ss yyyy 'GMT'",
                                                    provider)
                                                     .ToLocalTime();
            certInfo.notAfter = DateTime.ParseExact(joCertInfo["notAfter"].ToString(),
                                                    joCertInfo["notAfter"].ToString().IndexOf("  ") != -1 ? "MMM  d HH:mm:ss yyyy 'GMT'" : "MMM dd HH:mm:ss yyyy 'GMT'",
                                                    provider)
                                                    .ToLocalTime();
            // Kept as passed in, not read from the JSON, so it is exactly the text that
            // ComBrg.parseCert received.
            certInfo.b64Cert = b64Cert;
            certInfo.certId = joCertInfo["certID"].ToString();
            certInfo._keyStoreName = joCertInfo["keyStoreName"].ToString();
            certInfo._keyStoreType = joCertInfo["keyStoreType"].Value<int>();
            certInfo._keyStoreContainer = joCertInfo["certContainerName"].ToString();
            certInfo._keySpec = joCertInfo["certKeySpec"].Value<int>();
            certInfo._certStoreName = joCertInfo["certStoreName"].ToString();

            return certInfo;
        }

        /// <summary>
        /// Makes one ComBrg.parseCert call per certificate; the reply must contain a "certInfo"
        /// object, or the indexer yields null and ToString throws.
        /// </summary>
        public static CertInfo CertInfoByB64(string b64Cert)
        {
            string jsonCertParseResult =  ComBrg.parseCert(b64Cert);
            return CertInfoByJson(JObject.Parse(jsonCertParseResult)["certInfo"].ToString(), b64Cert);
        }

        public string getSerialNumber()
        {
            return serialNumber;
        }

        public string getSubject()
        {
            return subject;
        }

        public string getIssuer()
        {
            return issuer;
        }

        public string getCrlUrl()
        {
            return crlUrl;
        }

        public int getSignAlg()
        {
            return signAlg;
        }

        public int getPublicKeyAlg()
        {
            return publicKeyAlg;
        }

        public int getKeyUsage()
        {
            return keyUsage;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, so any change the caller makes to it also
        /// changes this record.
        /// </summary>
        public List<string> getExtededKeyUsage()
        {
            return extededKeyUsage;
        }

        public DateTime getNotBefore()
        {
            return notBefore;
        }

        public DateTime getNotAfter()
        {
            return notAfter;
        }

        public string getB64Cert()
        {
            return b64Cert;
        }

        public string getCertId()
        {
            return certId;
        }

        public string getKeyStoreName()
        {
            return _keyStoreName;
        }

        public int getKeyStoreType()
        {
            return _keyStoreType;
        }

        public string getKeyStoreContainer()
        {
            return _keyStoreContainer;
        }

        public int getKeySpec()
        {
            return _keySpec;
        }

        public string getCertStoreName()
        {
            return _certStoreName;
        }
    }

}
