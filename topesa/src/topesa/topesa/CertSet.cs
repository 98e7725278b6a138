/*
 * Holds a filterable list of Certificate objects. Each by* method walks the list and returns a new
 * CertSet with the matches, leaving the original unchanged, so filters can be chained, for example
 * byIssuer(x).byValidity(). The key usage filters convert usage names into a bit mask through the
 * TCA constants and keep a certificate only when it has every requested bit. forSign and
 * forEncrypt are shortcuts for single-bit key usage filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace topesa.topesa
{
    public class CertSet
    {
        private List<Certificate> innerList ;

        public CertSet(List<Certificate> certlist)
        {
            // Copies the caller's list, so later changes to that list do not reach this set; a
            // null list throws.
            innerList = new List<Certificate>(certlist.ToArray());
        }
        public CertSet()
        {
            innerList = new List<Certificate>();
        }

        public int size()
        {
            return innerList.Count;
        }

        /// <summary>
        /// idx must be in the range 0 to size()-1, otherwise the List indexer throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Certificate get(int idx)
        {
            return innerList[idx];
        }

        /// <summary>
        /// Compares serial numbers without regard to case by upper-casing both sides. It returns a
        /// set holding only the first match, or an empty set when nothing matches.
        /// </summary>
        public CertSet bySerialnumber(string sn)
        {
            foreach (Certificate cert in innerList)
            {
                if (cert.serialNumber().ToUpper() == sn.ToUpper())
                {
                    return new CertSet(new List<Certificate>() { cert });
                }
            }
            return new CertSet();
        }

        public CertSet bySubject(string subject)
        {
            List<Certificate> retList = new List<Certificate>();
            foreach (Certificate cert in innerList)
            {
                // Plain substring test, case-sensitive. An empty filter string matches every
                // certificate, because IndexOf of an empty string returns 0.
                if (cert.subject().IndexOf(subject) != -1)
                {
                    retList.Add(cert);
                }
            }
            return new CertSet(retList);
        }

        public CertSet byIssuer(string issuer)
        {
            List<Certificate> retList = new List<Certificate>();
            foreach (Certificate cert in innerList)
            {
                // Same substring rule as bySubject: case-sensitive, and an empty string keeps
                // every certificate.
                if (cert.issuer().IndexOf(issuer) != -1)
                {
                    retList.Add(cert);
                }
            }
            return new CertSet(retList);
        }

        public CertSet byValidity(DateTime date)
        {
            List<Certificate> retList = new List<Certificate>();
            foreach (Certificate cert in innerList)
            {
                DateTime notAfter = cert.notAfter();
                
                // Both bounds are inclusive, so a date equal to notBefore or to notAfter still
                // counts as valid.
                if ((DateTime.Compare(cert.notBefore(), date) <= 0)&&
                    (DateTime.Compare(date, notAfter) <= 0))
                {
                    retList.Add(cert);
                }
            }
            return new CertSet(retList);
        }

        public CertSet byValidity()
        {
            // Uses local time, which matches CertInfo storing notBefore and notAfter after
            // ToLocalTime.
            return byValidity(DateTime.Now);
        }

        public CertSet byKeyUsage(int keyUsages)
        {
            List<Certificate> retList = new List<Certificate>();
            foreach (Certificate cert in innerList)
            {
                // Subset test on bit masks: if the caller asks for
                // digitalSignature|keyEncipherment, a certificate that has only digitalSignature
                // gives (mask & request) != request and is dropped. A request of 0 keeps every
                // certificate.
                if ((convKeyUsageArr2Num(cert.keyUsage()) & keyUsages) == keyUsages)
                {
                    retList.Add(cert);
                }
            }
            return new CertSet(retList);
        }

        /// <summary>
        /// Names that convKeyUsageArr2Num does not recognise add no bits, so a list made only of
        /// unknown names becomes 0 and matches all certificates.
        /// </summary>
        public CertSet byKeyUsage(List<string> keyUsagesStrArr)
        {
            int keyUsages = convKeyUsageArr2Num(keyUsagesStrArr);
            return byKeyUsage(keyUsages);
        }

        public CertSet forSign(string s)
        {
            // The string argument is ignored.
            return byKeyUsage(TCA.digitalSignature);
        }

        public CertSet forEncrypt(string s)
        {
            // The string argument is ignored.
            return byKeyUsage(TCA.keyEncipherment);
        }


        /// <summary>
        /// ORs together the TCA flag for each recognised name. Matching is exact and
        /// case-sensitive, unknown names are skipped, and duplicates are harmless because OR-ing
        /// the same bit twice changes nothing. Certificate.keyUsage supplies names in this form,
        /// converted from the stored number.
        /// </summary>
        private int convKeyUsageArr2Num(List<string> strArr)
        {
            int ku = 0;
            foreach(string strKu in strArr)
            {
                if (strKu == "digitalSignature")
                {
                    ku |= TCA.digitalSignature;
                }
                else if (strKu == "nonRepudiation")
                {
                    ku |= TCA.nonRepudiation;
                }
                else if (strKu == "keyEncipherment")
                {
                    ku |= TCA.keyEncipherment;
                }
                else if (strKu == "dataEncipherment")
                {
                    ku |= TCA.dataEncipherment;
                }
                else if (strKu == "keyAgreement")
                {
                    ku |= TCA.keyAgreement;
                }
                else if (strKu == "keyCertSign")
                {
                    ku |= TCA.keyCertSign;
                }
                else if (strKu == "cRLSign")
                {
                    ku |= TCA.cRLSign;
                }
                else if (strKu == "encipherOnly")
                {
                    ku |= TCA.encipherOnly;
                }
                else if (strKu == "decipherOnly")
                {
                    ku |= TCA.decipherOnly;
                }
                else if(strKu == "contentCommitment")
                {
                    ku |= TCA.contentCommitment;
                }
            }

            return ku;
        }
    }
}
