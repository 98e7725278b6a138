/*
 * Represents a named key store and lists the certificates found through ComBrg. listAllCerts
 * gathers the certificates from the "MY" and "Address" stores. listCerts narrows them to those
 * whose CertInfo key store name equals this store's name. byName looks the name up in
 * ComBrg.listKeyStore to get the store type, and byCert takes both name and type straight from a
 * certificate's CertInfo.
 */
using System.Collections.Generic;

namespace topesa.topesa
{
    public class CertStore
    {
        

        private string storeName;
        private int storeType;

        /// <summary>
        /// Internal, so callers outside the assembly get instances only through byName or byCert.
        /// </summary>
        internal CertStore(string storeName, int storeType)
        {
            this.storeName = storeName;
            this.storeType = storeType;
        }


        /// <summary>
        /// Builds a signing request for an existing key by passing the certificate's own key
        /// container and its stored public key algorithm code.
        /// </summary>
        private string genCsr(Certificate cert)
        {
            int publicKeyAlg = cert.getCertInfo().getPublicKeyAlg();
            // A public key size of 256 selects SM2 signing; any other size selects RSA signing.
            int sigAlg = tcu.tcaAlg2SDKAlg(cert.publicKeySize()==256? TcaAlg.SM2_SIGN : TcaAlg.RSA_SIGN);
            return ComBrg.genCsr("peldador",
                                  storeName, 
                                  storeType, 
                                  cert.getCertInfo().getKeyStoreContainer(), 
                                  2, 
                                  publicKeyAlg, 
                                  sigAlg);
        }

        private string genCsr(TcaAlg alg)
        {
            return genCsr(alg, "peldador");
        }

        private string genCsr(TcaAlg alg, string subjectDn)
        {
            int publicKeyAlg = tcu.tcaAlg2SDKAlg(alg);
            // Only TcaAlg.SM2 gets SM2 signing; every other algorithm value falls through to RSA
            // signing.
            int sigAlg = tcu.tcaAlg2SDKAlg(alg == TcaAlg.SM2 ? TcaAlg.SM2_SIGN : TcaAlg.RSA_SIGN);
            return ComBrg.genCsr(subjectDn,
                                  storeName,
                                  storeType,
                                  "",
                                  2,
                                  publicKeyAlg,
                                  sigAlg);

        }

        public CertSet listCerts()
        {
            // Calls ComBrg for the full list on every call, then filters; store names are compared
            // exactly and case-sensitively.
            CertSet all = listAllCerts();
            List<Certificate> retList = new List<Certificate>();
            for (int i = 0; i < all.size(); i++)
            {
                if (all.get(i).getCertInfo().getKeyStoreName() == storeName)
                {
                    retList.Add(all.get(i));
                }
            }

            return new CertSet(retList);
        }

        public static CertSet listAllCerts()
        {
            // The MY certificates come first, followed by the Address certificates; a certificate
            // present in both lists appears twice.
            List<Certificate> certs = ComBrg.listCert("MY");
            List<Certificate> addressCerts = ComBrg.listCert("Address");
            certs.AddRange(addressCerts);

            return new CertSet(certs);
        }

        public static List<string> listStore()
        {
            Dictionary<string, int> keyStores = ComBrg.listKeyStore();
            
            return new List<string>(keyStores.Keys);
        }

        public static CertStore byName(string storeName)
        {
            // Queries ComBrg.listKeyStore on every call; an unknown or differently cased name
            // returns null, so callers must check the result.
            if (ComBrg.listKeyStore().TryGetValue(storeName, out int keyStoreType))
            {
                return new CertStore(storeName, keyStoreType);
            }
            else
            {
                return null;
            }
        }

        public static CertStore byCert(Certificate certificate)
        {
            CertInfo certInfo = certificate.getCertInfo();
            // Does not query ComBrg, so it returns a CertStore even when that store is no longer
            // listed.
            return new CertStore(certInfo.getKeyStoreName(), certInfo.getKeyStoreType());
        }


        private static void installCert(string b64Cert)
        {
        }

        private static void installCert(string b64Cert, string encCert, string encryptedEncCertPrivateKey)
        {

        }
    }
}
