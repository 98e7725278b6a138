/*
 * Defines key-usage bit values, both as an enum and as int constants on TCA that tcu uses for
 * masking, and the TcaAlg algorithm list. TCA.config checks the license in a JSON config before
 * installing the trusted CA certificate.
 */
using System;

namespace topesa.topesa
{
	public enum TcaKeyUsage
	{
		digitalSignature = 0X00000080,
		nonRepudiation = 0X00000040,
		keyEncipherment = 0X00000020,
		dataEncipherment = 0X00000010,
		keyAgreement = 0X00000008,
		keyCertSign = 0X00000004,
		cRLSign = 0X00000002,
		encipherOnly = 0X00000001,
		decipherOnly = 0X00008000,
		/// <summary>
		/// Shares 0x40 with nonRepudiation, so the two names are the same value.
		/// </summary>
		contentCommitment = 0X00000040
	};

	public enum TcaAlg
	{
		SM1      = 0,
		SM4      = 1,
		DES      = 2,
		DES3     = 3,
		AES      = 4,
		RC4      = 5,
		SM2      = 6,
		RSA1024  = 7,
		RSA2048  = 8,
		SHA256   = 9,
		SHA1     = 10,
		SM3      = 11,
		MD5      = 12,
		RSA_SIGN = 13,
		SM2_SIGN = 14,
		RSA_ENC  = 15,
		SM2_KEY_EXC = 16
	};

	public class TCA
	{
		public static readonly int digitalSignature     = 0X00000080;
		public static readonly int nonRepudiation       = 0X00000040;
		public static readonly int keyEncipherment      = 0X00000020;
		public static readonly int dataEncipherment     = 0X00000010;
		public static readonly int keyAgreement         = 0X00000008;
		public static readonly int keyCertSign          = 0X00000004;
		public static readonly int cRLSign              = 0X00000002;
		public static readonly int encipherOnly         = 0X00000001;
		public static readonly int decipherOnly         = 0X00008000;
		public static readonly int contentCommitment    = 0X00000040;

		private TCA()
		{
		}

		public static void config(String config)
		{
			// The config text must be JSON with a license field; a missing field throws on
			// ToString, and a failed check throws before any verifyUtil call is made.
			if (!tcu.verifyLic(Newtonsoft.Json.Linq.JObject.Parse(config)["license"].ToString()))
			{
				throw new Exception("verify license failed !");
			}
			topesa_CSharp.topesa.verifyUtil.setpolicy(null);
			var trustCAConfig = new topesa_CSharp.topesa.TrustCAConfig(config);
			topesa_CSharp.topesa.verifyUtil.setcacert(trustCAConfig.CaCertInfo.getB64Cert());
		}
	}
}
