/*
 * Loads a configuration file and a data file, lists the key stores and every certificate, then
 * runs a PKCS#7 sign and verify, a PKCS#7 encrypt and decrypt, a raw sign and verify and a CA
 * check with the first signing certificate from the first key store.
 */
using System;
using System.IO;
using System.Linq;
using topesa.topesa;

namespace example
{
	class Program
	{
		// dotnet run --project topesa/example -- <config.json> <file>, with TOPCERTKIT_STORE set
		static void Main(string[] args)
		{
			TCA.config(File.ReadAllText(args[0]));
			byte[] data = File.ReadAllBytes(args[1]);

			var stores = CertStore.listStore();
			Console.WriteLine("key stores: " + string.Join(", ", stores));
			CertSet all = CertStore.listAllCerts();
			for (int i = 0; i < all.size(); i++)
			{
				Certificate c = all.get(i);
				Console.WriteLine("cert: " + c.subject() + " | SN " + c.serialNumber() + " | " + c.notBefore() + " - " + c.notAfter()
					+ " | " + string.Join(",", c.keyUsage()));
			}

			// stores[0] throws when TOPCERTKIT_STORE holds no key store; the first key store must
			// also hold a certificate that can sign.
			Certificate cert = CertStore.byName(stores[0]).listCerts().forSign("").get(0);
			Console.WriteLine("signer: " + cert.subject());
			Certificate p7Signer = new Pkcs7(cert.signP7(data)).verify();
			Console.WriteLine("signP7 verified, signer: " + (p7Signer == null ? "none" : p7Signer.subject()));
			byte[] decrypted = new Pkcs7(cert.encryptP7(data)).decrypt();
			Console.WriteLine("encryptP7 -> decrypt gives the data: " + decrypted.SequenceEqual(data));
			Console.WriteLine("signRaw -> verifyRaw: " + cert.verifyRaw(cert.signRaw(data), data));
			Console.WriteLine("verify against the trusted CA: " + cert.verify());
		}
	}
}
