/*
 * Holds a CSR as base64 text, encoding binary input first; subject() returns an empty string
 * because neither constructor sets it.
 */
using System;

namespace topesa.topesa
{
	class Csr
	{
		private string _b64Csr;
		private string _subject;

		public Csr(string b64Csr)
		{
			_b64Csr = b64Csr;
			_subject = "";
		}

		public Csr(byte[] binCsr)
		{
			var b64Csr = System.Convert.ToBase64String(binCsr);
			_b64Csr = b64Csr;
			_subject = "";
		}

		public string subject()
		{
			return _subject;
		}

		public string toBase64()
		{
			return _b64Csr;
		}
	}
}
