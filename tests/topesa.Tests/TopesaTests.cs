/*
 * A fixture builds RSA certificates with .NET's CertificateRequest, writes them as PKCS#12 and
 * certificate files into a temporary folder named by TOPCERTKIT_STORE, and calls TCA.config once.
 * IClassFixture makes xUnit share that one instance across all tests in TopesaTests, so every test
 * reads the same store and trusted CA. The tests then use topesa's Certificate, CertStore, CertSet
 * and Pkcs7 types against those files. The config test switches the trusted CA to another one and
 * restores it in a finally block, so the CA in effect for later tests does not depend on test
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using topesa.topesa;
using Xunit;

namespace topesa.Tests
{
	// Makes a CA, two holders it issues (with keys, in key stores ks1 and ks2) and another CA's
	// certificate, writes them to a temporary TOPCERTKIT_STORE and configures the CA as trusted.
	public class StoreFixture
	{
		public readonly X509Certificate2 Ca, Holder1, Holder2, Other;

		public StoreFixture()
		{
			string dir = Path.Combine(Path.GetTempPath(), "topcertkit-" + Guid.NewGuid().ToString("N"));
			// The variable is process-wide and is set before any store is read, so every test in
			// the process reads this folder.
			Environment.SetEnvironmentVariable("TOPCERTKIT_STORE", dir);
			DateTimeOffset now = DateTimeOffset.UtcNow;
			// Both CAs start ten days back and last one year, so each holder's validity window
			// lies wholly inside theirs.
			Ca = SelfSigned("CN=Test CA, O=Test, C=CN", now.AddDays(-10));
			Other = SelfSigned("CN=Other CA, O=Other, C=CN", now.AddDays(-10));
			// Holder1's window, from two days back to 30 days ahead, starts latest and ends
			// earliest of the four certificates; CertSetFilters relies on this: at Holder1's
			// notBefore all four are valid, and one second earlier only three.
			Holder1 = Issue("CN=Holder One, O=Test, C=CN", 2048, now.AddDays(-2), now.AddDays(30),
				X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, 0xAB);
			Holder2 = Issue("CN=Holder Two, O=Test, C=CN", 1024, now.AddDays(-5), now.AddDays(60),
				X509KeyUsageFlags.DigitalSignature, 0x0C);
			// Exported with an empty password, matching how the store opens its .pfx files.
			Write(Path.Combine(dir, "MY", "ks1", "holder1.pfx"), Holder1.Export(X509ContentType.Pfx, ""));
			Write(Path.Combine(dir, "MY", "ks2", "holder2.pfx"), Holder2.Export(X509ContentType.Pfx, ""));
			Write(Path.Combine(dir, "Address", "ca.cer"), Ca.RawData);
			// The CA is stored as DER and the other CA as PEM, so both encodings in the Address
			// folder are read.
			Write(Path.Combine(dir, "Address", "other.cer"), Encoding.ASCII.GetBytes(Other.ExportCertificatePem()));
			// Makes Ca the trusted certificate, with revocation checking off.
			TCA.config(Config(Ca));
		}

		public static string Config(X509Certificate2 ca)
		{
			return "{\"license\":\"test\",\"cert\":\"" + Convert.ToBase64String(ca.RawData) + "\",\"checkRevoke\":false}";
		}

		private static void Write(string path, byte[] data)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, data);
		}

		private static X509Certificate2 SelfSigned(string dn, DateTimeOffset notBefore)
		{
			using RSA key = RSA.Create(2048);
			var req = new CertificateRequest(dn, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
			req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
			return req.CreateSelfSigned(notBefore, notBefore.AddYears(1));
		}

		private X509Certificate2 Issue(string dn, int bits, DateTimeOffset notBefore, DateTimeOffset notAfter,
			X509KeyUsageFlags usages, byte serial)
		{
			using RSA key = RSA.Create(bits);
			var req = new CertificateRequest(dn, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			req.CertificateExtensions.Add(new X509KeyUsageExtension(usages, true));
			req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
				new OidCollection { new Oid("1.3.6.1.5.5.7.3.2"), new Oid("1.3.6.1.5.5.7.3.4") }, false));
			req.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { "http://crl.test/ca.crl" }));
			using X509Certificate2 issued = req.Create(Ca, notBefore, notAfter, new byte[] { serial, 0x01, 0xEF });
			// Attaching the key is what makes the later PFX export carry a private key.
			return issued.CopyWithPrivateKey(key);
		}
	}

	public class TopesaTests : IClassFixture<StoreFixture>
	{
		private readonly StoreFixture f;
		private static readonly byte[] data = Encoding.UTF8.GetBytes("投标文件 bid 42");
		private static readonly byte[] changed = Encoding.UTF8.GetBytes("投标文件 bid 43");

		public TopesaTests(StoreFixture fixture)
		{
			f = fixture;
		}

		private static Certificate Cert(X509Certificate2 c)
		{
			return new Certificate(Convert.ToBase64String(c.RawData));
		}

		[Fact]
		public void ConfigSetsTheTrustedCaThatVerifyChecks()
		{
			Certificate holder = Cert(f.Holder1);
			Certificate other = Cert(f.Other);
			Assert.True(holder.verify());
			// The validity bounds count as inclusive: verify passes at notBefore and at notAfter,
			// and fails one second outside either.
			Assert.True(holder.verify(holder.notBefore()));
			Assert.True(holder.verify(holder.notAfter()));
			Assert.False(holder.verify(holder.notBefore().AddSeconds(-1)));
			Assert.False(holder.verify(holder.notAfter().AddSeconds(1)));
			// Other is not issued by the trusted CA, so it fails until it is made the trusted one
			// itself.
			Assert.False(other.verify());

			try
			{
				TCA.config(StoreFixture.Config(f.Other));
				Assert.True(other.verify());
				Assert.False(holder.verify());
				// A configuration with no cert field is expected to throw.
				Assert.ThrowsAny<Exception>(() => TCA.config("{\"license\":\"test\",\"checkRevoke\":false}"));
			}
			finally
			{
				// Puts the fixture's CA back so other tests in the class still trust it.
				TCA.config(StoreFixture.Config(f.Ca));
			}
		}

		[Fact]
		public void CertificateFieldsFromBase64AndDer()
		{
			// The base64 and DER constructors must yield the same field values.
			foreach (Certificate c in new[] { Cert(f.Holder1), new Certificate(f.Holder1.RawData) })
			{
				Assert.Equal(f.Holder1.Subject, c.subject());
				Assert.Equal("CN=Test CA, O=Test, C=CN", c.issuer());
				Assert.Equal(f.Holder1.SerialNumber, c.serialNumber());
				Assert.Equal(f.Holder1.NotBefore, c.notBefore());
				Assert.Equal(f.Holder1.NotAfter, c.notAfter());
				Assert.Equal("http://crl.test/ca.crl", c.crlUrl());
				Assert.Equal("RSA", c.publicKeyAlg());
				Assert.Equal(2048, c.publicKeySize());
				Assert.Equal(new List<string> { "digitalSignature", "keyEncipherment" }, c.keyUsage());
				Assert.Equal(new List<string> { "clientAuth", "emailProtection" }, c.extededKeyUsage());
				Assert.Equal(Convert.ToBase64String(f.Holder1.RawData), c.toBase64());
			}
			Certificate holder2 = Cert(f.Holder2);
			Assert.Equal(1024, holder2.publicKeySize());
			// Holder1 is signed with SHA-256 and RSA, which the test expects to be reported as
			// unknownSignAlg.
			Assert.Equal("unknownSignAlg", Cert(f.Holder1).signAlg());
			Assert.Equal(new List<string> { "keyCertSign", "cRLSign" }, Cert(f.Ca).keyUsage());
		}

		[Fact]
		public void StoresListAndFindCertificates()
		{
			// Key store names are the folder names under MY, in ordinal order.
			Assert.Equal(new List<string> { "ks1", "ks2" }, CertStore.listStore());
			Assert.Null(CertStore.byName("nope"));

			CertSet ks1 = CertStore.byName("ks1").listCerts();
			Assert.Equal(1, ks1.size());
			Assert.Equal(f.Holder1.SerialNumber, ks1.get(0).serialNumber());

			CertSet all = CertStore.listAllCerts();
			// Four certificates: the two holders from the key stores, then ca.cer and other.cer
			// from Address in file name order.
			Assert.Equal(4, all.size());
			Assert.Equal(new[] { f.Holder1.Subject, f.Holder2.Subject, f.Ca.Subject, f.Other.Subject },
				Enumerable.Range(0, all.size()).Select(i => all.get(i).subject()));

			CertSet byCert = CertStore.byCert(Cert(f.Holder2)).listCerts();
			Assert.Equal(f.Holder2.SerialNumber, byCert.get(0).serialNumber());
		}

		[Fact]
		public void CertSetFilters()
		{
			CertSet all = CertStore.listAllCerts();
			Certificate holder = Cert(f.Holder1);

			// Serial matching ignores case, and a serial that no certificate has gives an empty
			// set.
			Assert.Equal(f.Holder1.SerialNumber, all.bySerialnumber(f.Holder1.SerialNumber.ToLower()).get(0).serialNumber());
			Assert.Equal(0, all.bySerialnumber("00").size());
			// Subject matching is a case-sensitive substring test; the issuer filter matches both
			// holders and Ca, whose self-signed issuer is itself.
			Assert.Equal(2, all.bySubject("Holder").size());
			Assert.Equal(0, all.bySubject("holder").size());
			Assert.Equal(3, all.byIssuer("CN=Test CA").size());

			Assert.Equal(4, all.byValidity(holder.notBefore()).size());
			Assert.Equal(3, all.byValidity(holder.notBefore().AddSeconds(-1)).size());
			Assert.Equal(4, all.byValidity(holder.notAfter()).size());
			Assert.Equal(3, all.byValidity(holder.notAfter().AddSeconds(1)).size());

			Assert.Equal(1, all.byKeyUsage(TCA.digitalSignature | TCA.keyEncipherment).size());
			Assert.Equal(2, all.byKeyUsage(new List<string> { "digitalSignature" }).size());
			// Only the two holders carry a private key and digitalSignature; Ca may only sign
			// certificates and CRLs.
			Assert.Equal(2, all.forSign("").size());
			Assert.Equal(f.Holder1.SerialNumber, all.forEncrypt("").get(0).serialNumber());
			Assert.Equal(1, all.forEncrypt("").size());
		}

		[Fact]
		public void SignP7AttachedAndDetachedVerify()
		{
			Certificate holder = Cert(f.Holder1);

			// An attached signature carries its content, so verify needs no data and returns the
			// signer's certificate.
			Certificate signer = new Pkcs7(holder.signP7(data)).verify();
			Assert.Equal(f.Holder1.SerialNumber, signer.serialNumber());

			Pkcs7 detached = new Pkcs7(Convert.ToBase64String(holder.signP7(data, false)));
			Assert.Equal(f.Holder1.SerialNumber, detached.verify(data).serialNumber());
			// Changed data makes verify return null rather than throw.
			Assert.Null(detached.verify(changed));

			// Ca has no private key in the store, so signing with it throws.
			Assert.ThrowsAny<Exception>(() => Cert(f.Ca).signP7(data));
		}

		[Fact]
		public void SignRawAndVerifyRaw()
		{
			Certificate holder = Cert(f.Holder2);
			byte[] sig = holder.signRaw(data);
			Assert.True(holder.verifyRaw(sig, data));
			Assert.False(holder.verifyRaw(sig, changed));
			// Holder1's public key cannot verify a signature made with Holder2's key.
			Assert.False(Cert(f.Holder1).verifyRaw(sig, data));
		}

		[Fact]
		public void EncryptAndDecrypt()
		{
			Certificate holder = Cert(f.Holder1);
			Assert.Equal(data, new Pkcs7(holder.encryptP7(data)).decrypt());
			Assert.Equal(data, holder.decryptRaw(holder.encryptRaw(data)));
			// No stored private key matches Other, so decrypting its envelope throws.
			Assert.ThrowsAny<Exception>(() => new Pkcs7(Cert(f.Other).encryptP7(data)).decrypt());
		}
	}
}
