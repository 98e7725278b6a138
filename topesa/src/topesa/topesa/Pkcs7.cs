/*
 * Wraps a base64 PKCS#7 and uses ComBrg for parsing, signature verification and decryption. Each
 * constructor parses once to cache the embedded content, and later calls resend the stored base64
 * text.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace topesa.topesa
{
	public class Pkcs7
	{
		private string b64Pkcs7;
		private string contentMsg;

		public Pkcs7(string b64Pkcs7)
		{
			var j = JObject.Parse(ComBrg.parsePkcs7(b64Pkcs7));
			// contentMsg is set only for signed data that carries content; otherwise it stays
			// null, and contentMessage() returns null.
			if (j["pkcs7Info"]["isSigned"].Value<Boolean>() && j["pkcs7Info"]["hasContent"].Value<Boolean>())
			{
				contentMsg = j["pkcs7Info"]["content"].ToString();
			}
			this.b64Pkcs7 = b64Pkcs7;
		}

		public Pkcs7(byte[] binPkcs7)
		{
			var b64Pkcs7 = System.Convert.ToBase64String(binPkcs7);

			var j = JObject.Parse(ComBrg.parsePkcs7(b64Pkcs7));
			if (j["pkcs7Info"]["isSigned"].Value<Boolean>() && j["pkcs7Info"]["hasContent"].Value<Boolean>())
			{
				contentMsg = j["pkcs7Info"]["content"].ToString();
			}
			this.b64Pkcs7 = b64Pkcs7;
		}

		public Certificate verify()
		{
			var j = JObject.Parse(ComBrg.verify("", false, true, 
				1, ComBrg.VERIFYOPT_CONTEXT_IN_P7 | ComBrg.VERIFYOPT_CERT_IN_P7, ComBrg.IO_MSG | ComBrg.IO_B64, this.b64Pkcs7, ComBrg.IO_MSG | ComBrg.IO_B64, "noSet"));

			// A failed verification returns null rather than throwing; on success the signer
			// certificate comes from the reply's b64Cert.
			if (!j["verifyResult"].Value<Boolean>())
			{
				return null;
			}

			return new Certificate(j["b64Cert"].ToString());
		}

		public Certificate verify(byte[] binPlain)
		{
			var b64Plain = System.Convert.ToBase64String(binPlain);
			// Detached form: the context flag points to the supplied plain data, passed as base64,
			// while the signer certificate is still taken from the PKCS#7.
			var j = JObject.Parse(ComBrg.verify("", false, true, 
				1, ComBrg.VERIFYOPT_CONTEXT_IN_INPUT | ComBrg.VERIFYOPT_CERT_IN_P7, ComBrg.IO_MSG | ComBrg.IO_B64, this.b64Pkcs7, ComBrg.IO_MSG | ComBrg.IO_B64, b64Plain));

			if (!j["verifyResult"].Value<Boolean>())
			{
				return null;
			}

			return new Certificate(j["b64Cert"].ToString());
		}

		public byte[] decrypt()
		{
			var certNameArr = new List<string> { "MY", "Address" };
			var certIdArr = new List<string> {  };
			var j = JObject.Parse(ComBrg.dec(certNameArr, certIdArr, true, ComBrg.IO_MSG | ComBrg.IO_B64, this.b64Pkcs7, ComBrg.IO_MSG | ComBrg.IO_B64, "noSet"));

			var b64 = j["result"].ToString();

			return System.Convert.FromBase64String(b64);
		}

		internal String contentMessage()
		{
			return contentMsg;
		}

		public String toBase64()
		{
			return b64Pkcs7;
		}
	}
}
