/*
 * Converts the certificate service's numeric codes into readable names or SDK ids. Key-usage bit
 * masks become name lists, algorithm ids become names and key sizes, and extended-key-usage OIDs
 * are looked up in a static map. TcaAlg values become SDK ids for ComBrg requests.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace topesa.topesa
{
	class tcu
	{
		private tcu()
		{

		}

		static tcu()
		{
			// The map is filled once, when the type is first used; Dictionary.Add throws on a
			// repeated OID, so each key here must be unique.
			extKeyUsageMap = new Dictionary<string, string>();
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.1", "serverAuth");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.2", "clientAuth");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.3", "codeSigning");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.4", "emailProtection");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.5", "ipsecEndSystem");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.6", "ipsecTunnel");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.7", "ipsecUser");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.8", "timeStamping");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.9", "OCSPSigning");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.10", "dvcs");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.11", "sbgpCertAAServerAuth");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.12", "scvpResponder");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.13", "eapOverPPP");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.14", "eapOverLAN");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.15", "scvpServer");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.16", "scvpClient");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.17", "ipsecIKE");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.18", "capwapAC");
			extKeyUsageMap.Add("1.3.6.1.5.5.7.3.19", "capwapWTP");
			extKeyUsageMap.Add("1.3.6.1.4.1.311.20.2.2", "smartcardlogon");
		}

		public static List<string> convKeyUsageNum2Arr(int keyUsages)
		{
			var ls = new List<string>();
			if (keyUsages == 0)
			{
				return ls;
			}

			// Bits are tested in a fixed order, and because nonRepudiation and contentCommitment
			// share 0x40, both names are added; e.g. 0xC0 gives digitalSignature, nonRepudiation,
			// contentCommitment.
			if ((keyUsages & TCA.digitalSignature) != 0)
			{
				ls.Add("digitalSignature");
			}

			if ((keyUsages & TCA.nonRepudiation) != 0)
			{
				ls.Add("nonRepudiation");
			}

			if ((keyUsages & TCA.keyEncipherment) != 0)
			{
				ls.Add("keyEncipherment");
			}

			if ((keyUsages & TCA.dataEncipherment) != 0)
			{
				ls.Add("dataEncipherment");
			}

			if ((keyUsages & TCA.keyAgreement) != 0)
			{
				ls.Add("keyAgreement");
			}

			if ((keyUsages & TCA.keyCertSign) != 0)
			{
				ls.Add("keyCertSign");
			}

			if ((keyUsages & TCA.cRLSign) != 0)
			{
				ls.Add("cRLSign");
			}

			if ((keyUsages & TCA.encipherOnly) != 0)
			{
				ls.Add("encipherOnly");
			}

			if ((keyUsages & TCA.decipherOnly) != 0)
			{
				ls.Add("decipherOnly");
			}

			if ((keyUsages & TCA.contentCommitment) != 0)
			{
				ls.Add("contentCommitment");
			}

			return ls;
		}

		public static String convSignAlg2Str(int signAlgId)
		{
			// Only 81 and 98 have names; every other id gives unknownSignAlg.
			switch (signAlgId)
			{
				case 81:
					return "SM3WithSM2";
				case 98:
					return "SHA1WithRSA";
				default:
					return "unknownSignAlg";
			}
		}

		public static String convPubKeyAlg2Str(int pubKeyAlgId)
		{
			switch (pubKeyAlgId)
			{
				// Ids 1, 2, 3 and 16 all report RSA, but convPubKeyAlg2Size gives a size only for
				// 1, 2 and 3 and returns -1 for 16.
				case 1:
				case 2:
				case 3:
				case 16:
					return "RSA";
				case 17:
					return "SM2";
				default:
					return "UnknownAlg";
			}
		}

		public static int convPubKeyAlg2Size(int pubKeyAlgId)
		{
			switch (pubKeyAlgId)
			{
				case 1:
					return 1024;
				case 2:
					return 2048;
				case 3:
					return 4096;
				case 17:
					return 256;
				default:
					return -1;
			}
		}

		public static List<string> convExtKeyUsageOID2Name(List<string> extKeyUsage)
		{
			var lsNames = new List<string>();
			for (int i = 0; i < extKeyUsage.Count; i++)
			{
				string n;
				// An unknown OID leaves n null, and null is still added, so the output keeps the
				// input's length and order.
				extKeyUsageMap.TryGetValue(extKeyUsage[i], out n);
				lsNames.Add(n);
			}

			return lsNames;
		}

		public static int convKeySize2CSP(TcaAlg alg)
		{
			switch (alg)
			{
				case TcaAlg.RSA1024:
					return 0X04000000;
				case TcaAlg.RSA2048:
					return 0X08000000;
				case TcaAlg.SM2:
					return 0X01000000;
			}
			// Returns -1 for any algorithm other than RSA1024, RSA2048 and SM2.
			return -1;
		}

		public static int tcaAlg2SDKAlg(TcaAlg alg)
		{
			// SM1 and the RSA_SIGN, SM2_SIGN, RSA_ENC and SM2_KEY_EXC values fall to default and
			// map to 0; e.g. TcaAlg.AES (4) becomes 69.
			switch (alg)
			{
				case TcaAlg.SM4:
					return 65;
				case TcaAlg.DES:
					return 67;
				case TcaAlg.DES3:
					return 68;
				case TcaAlg.AES:
					return 69;
				case TcaAlg.RC4:
					return 70;
				case TcaAlg.SM2:
					return 17;
				case TcaAlg.RSA1024:
					return 1;
				case TcaAlg.RSA2048:
					return 2;
				case TcaAlg.SHA256:
					return 50;
				case TcaAlg.SHA1:
					return 49;
				case TcaAlg.SM3:
					return 33;
				case TcaAlg.MD5:
					return 51;
				default:
					return 0;
			}
		}

		public static List<string> jsonArr2List(JToken jsonArr)
		{
			var l = new List<String>();
			// Collects each child's ToString, so string values come out without quotes and nested
			// objects as JSON text; a null token throws here.
			var t = jsonArr.First;
			while (t != null)
			{
				l.Add(t.ToString());
				t = t.Next;
			}

			return l;
		}

		public static bool verifyLic(string lic)
		{
			return true;
		}

		public static bool dnInLic(CertInfo certInfo)
		{
			return true;
		}

		private static Dictionary<string, string> extKeyUsageMap;
		private static string licRegex;
	}
}
