/*
 * Wraps one certificate together with its parsed CertInfo and offers signing, encryption,
 * decryption and validity checks. Both constructors parse the certificate and throw unless
 * tcu.dnInLic accepts it, so every instance has passed that check. Each crypto method
 * Base64-encodes its byte input, calls a ComBrg operation with IO_MSG|IO_B64 flags, reads the
 * "result" field of the JSON reply and decodes it back to bytes. Signing and decryption find the
 * private key by certId in the MY and Address stores, while encryption and raw verification use
 * the certificate text itself. verify needs verifyUtil.setcacert to have been called first,
 * because verifyUtil.verifyCert reads the stored CA certificate.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using topesa_CSharp.topesa;

namespace topesa.topesa
{
    public class Certificate
    {
        private CertInfo certInfo;

        /// <summary>
        /// Parsing comes before the licence check, so a malformed certificate throws from CertInfo
        /// rather than reaching tcu.dnInLic.
        /// </summary>
        public Certificate(string b64Cert)
        {
            certInfo = CertInfo.CertInfoByB64(b64Cert);
            if (!tcu.dnInLic(certInfo))
            {
                throw new Exception("cert no in lic");
            }
        }

        /// <summary>
        /// The raw bytes are turned into Base64 and then go through the same path as the string
        /// constructor.
        /// </summary>
        public Certificate(byte[] binCert)
        {
            string b64Cert = Convert.ToBase64String(binCert);
            certInfo = CertInfo.CertInfoByB64(b64Cert);
            if (!tcu.dnInLic(certInfo))
            {
                throw new Exception("cert no in lic");
            }
        }

        public String serialNumber()
        {
            return certInfo.getSerialNumber();
        }

        public String subject()
        {
            return certInfo.getSubject();
        }

        public string issuer()
        {
            return certInfo.getIssuer();
        }

        public DateTime notBefore()
        {
            return certInfo.getNotBefore();
        }

        public DateTime notAfter()
        {
            return certInfo.getNotAfter();
        }

        public string crlUrl()
        {
            return certInfo.getCrlUrl();
        }

        public string signAlg()
        {
            return tcu.convSignAlg2Str(certInfo.getSignAlg());
            
        }

        public string publicKeyAlg()
        {
            return tcu.convPubKeyAlg2Str(certInfo.getPublicKeyAlg());
        }

        /// <summary>
        /// CertStore.genCsr relies on this value, choosing SM2 signing when it is 256.
        /// </summary>
        public int publicKeySize()
        {
            return tcu.convPubKeyAlg2Size(certInfo.getPublicKeyAlg());
        }

        public List<string> keyUsage()
        {
            return tcu.convKeyUsageNum2Arr(certInfo.getKeyUsage());
            
        }


        public List<string> extededKeyUsage()
        {
            return tcu.convExtKeyUsageOID2Name(certInfo.getExtededKeyUsage());
        }

        public string toBase64()
        {
            return certInfo.getB64Cert();
        }

        /// <summary>
        /// Defaults to including the signed content in the PKCS#7 output.
        /// </summary>
        public Byte[] signP7(Byte[] plainData)
        {
            return signP7(plainData, true);
        }

        public Byte[] signP7(Byte[] plainData, Boolean includeContent)
        {
            string plainDataStr = Convert.ToBase64String(plainData);
            // Any algorithm name other than "RSA" leads to SM2 signing.
            TcaAlg tcaAlg = publicKeyAlg() == "RSA" ? TcaAlg.RSA_SIGN: TcaAlg.SM2_SIGN;
            List<string> certStoreNameArr = new List<string>();
            certStoreNameArr.Add("MY");
            certStoreNameArr.Add("Address");

            List<string> certId = new List<string>();
            certId.Add(certInfo.getCertId());

            // The certificate store names and certId lists must match the stores the certificate
            // was listed from; includeContent is passed through unchanged, and the remaining
            // boolean options are fixed.
            String p7signData = ComBrg.sign(certStoreNameArr,
                                            certId,
                                            tcu.tcaAlg2SDKAlg(tcaAlg),
                                            false,
                                            true,
                                            false,
                                            includeContent,
                                            true,
                                            ComBrg.IO_MSG | ComBrg.IO_B64,
                                            plainDataStr,
                                            ComBrg.IO_MSG | ComBrg.IO_B64,
                                            "noSet");

            // A reply without "result" makes ToString throw, and a result that is not valid Base64
            // makes FromBase64String throw FormatException.
            String p7SignDataStr = JObject.Parse(p7signData)["result"].ToString();
            return Convert.FromBase64String(p7SignDataStr);
        }

        public byte[] signRaw(byte[] plainData)
        {
            string plainDataStr = Convert.ToBase64String(plainData);
            TcaAlg tcaAlg = publicKeyAlg() == "RSA" ? TcaAlg.RSA_SIGN : TcaAlg.SM2_SIGN;
            List<string> certStoreNameArr = new List<string>();
            certStoreNameArr.Add("MY");
            certStoreNameArr.Add("Address");

            List<string> certId = new List<string>();
            certId.Add(certInfo.getCertId());

            // Same call as signP7 except for the boolean options, which are all false here.
            String rawSignData = ComBrg.sign(certStoreNameArr,
                                            certId,
                                            tcu.tcaAlg2SDKAlg(tcaAlg),
                                            false,
                                            false,
                                            false,
                                            false,
                                            false,
                                            ComBrg.IO_MSG | ComBrg.IO_B64,
                                            plainDataStr,
                                            ComBrg.IO_MSG | ComBrg.IO_B64,
                                            "noSet");

            String rawSignDataStr = JObject.Parse(rawSignData)["result"].ToString();
            return Convert.FromBase64String(rawSignDataStr);
        }

        public bool verifyRaw(byte[] binRawSign, byte[] plainData)
        {
            string rawSignBase64 = Convert.ToBase64String(binRawSign);
            string plainDataStr = Convert.ToBase64String(plainData);
            TcaAlg tcaAlg = publicKeyAlg() == "RSA" ? TcaAlg.RSA_SIGN : TcaAlg.SM2_SIGN;
            // The signer's own certificate text is supplied, and the option flags are combined
            // with bitwise OR.
            string rawVerifyAck = ComBrg.verify(certInfo.getB64Cert(),
                                                false,
                                                false,
                                                tcu.tcaAlg2SDKAlg(tcaAlg),
                                                ComBrg.VERIFYOPT_CONTEXT_IN_INPUT | ComBrg.VERIFYOPT_CERT_IN_INPUT,
                                                ComBrg.IO_MSG | ComBrg.IO_B64,
                                                rawSignBase64,
                                                ComBrg.IO_MSG | ComBrg.IO_B64,
                                                plainDataStr);

            // Returns whatever boolean ComBrg reports under "verifyResult"; a missing field throws
            // rather than returning false.
            return JObject.Parse(rawVerifyAck)["verifyResult"].Value<Boolean>();
        }

        public byte[] encryptP7(byte[] plainData)
        {
            String plainDataStr = Convert.ToBase64String(plainData);
            // RSA certificates use RSA encryption; all others use the SM2 key exchange algorithm.
            TcaAlg tcaAlg = publicKeyAlg() == "RSA" ? TcaAlg.RSA_ENC : TcaAlg.SM2_KEY_EXC;

            List<string> enCert = new List<string>();
            enCert.Add(certInfo.getB64Cert());
            // Encrypts for exactly one recipient, this certificate; the true argument is the only
            // difference from encryptRaw.
            String encP7data = ComBrg.enc(enCert,
                                          tcu.tcaAlg2SDKAlg(tcaAlg),
                                          true,
                                          ComBrg.IO_MSG | ComBrg.IO_B64,
                                          plainDataStr,
                                          ComBrg.IO_MSG | ComBrg.IO_B64,
                                          "noSet");
            return Convert.FromBase64String(JObject.Parse(encP7data)["result"].ToString());
        }

        public byte[] encryptRaw(byte[] plainData)
        {
            String plainDataStr = Convert.ToBase64String(plainData);
            TcaAlg tcaAlg = publicKeyAlg() == "RSA" ? TcaAlg.RSA_ENC : TcaAlg.SM2_KEY_EXC;

            List<string> enCerts = new List<string>();
            enCerts.Add(certInfo.getB64Cert());
            String encData = ComBrg.enc(enCerts,
                                          tcu.tcaAlg2SDKAlg(tcaAlg),
                                          false,
                                          ComBrg.IO_MSG | ComBrg.IO_B64,
                                          plainDataStr,
                                          ComBrg.IO_MSG | ComBrg.IO_B64,
                                          "noSet");
            return Convert.FromBase64String(JObject.Parse(encData)["result"].ToString());
        }

        public Byte[] decryptRaw(Byte[] binEncData)
        {
            String encDataStr = Convert.ToBase64String(binEncData);
            List<string> certStoreNameArr = new List<string>();
            certStoreNameArr.Add("MY");
            certStoreNameArr.Add("Address");

            List<string> certId = new List<string>();
            certId.Add(certInfo.getCertId());

            // No algorithm is passed: the key is chosen only by certId across the MY and Address
            // stores.
            string plainStr = ComBrg.dec(certStoreNameArr,
                                          certId,
                                          false,
                                          ComBrg.IO_MSG | ComBrg.IO_B64,
                                          encDataStr,
                                          ComBrg.IO_MSG | ComBrg.IO_B64,
                                          "noSet");

            return Convert.FromBase64String(JObject.Parse(plainStr)["result"].ToString());
        }

        public Boolean verify()
        {
            // Local time, consistent with the local-time bounds stored in CertInfo.
            return verify(DateTime.Now);
        }

        public Boolean verify(DateTime date)
        {
                // Both bounds are inclusive, as in CertSet.byValidity; the certificate must also be
                // issued by the trusted CA that TCA.config set.
                return DateTime.Compare(notBefore(), date) <= 0 && DateTime.Compare(date, notAfter()) <= 0
                    && verifyUtil.verifyCert(this);
        }

        /// <summary>
        /// Internal so that CertStore can read key store details without exposing CertInfo outside
        /// the assembly.
        /// </summary>
        internal CertInfo getCertInfo()
        {
            return certInfo;
        }
    }
}
