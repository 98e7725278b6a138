// Stand-in for the TopCertKit COM control, which cannot be had here. It answers the routes that
// topesa's ComBrg sends to reqHdl, doing the real X.509, CMS and RSA work with BouncyCastle over a
// folder of certificate files: $TOPCERTKIT_STORE (else ~/.topcertkit), read afresh on each request.
//   MY/<key store>/<name>.pfx  certificate with its private key, PKCS#12, empty password
//   Address/<name>.cer         other parties' certificates, DER or PEM
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Utilities.Encoders;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace TopCertKitLib
{
	public class TopCertKitCtlClass
	{
		private class Entry
		{
			public X509Certificate cert;
			public AsymmetricKeyParameter key;
			public string certStoreName, keyStoreName, containerName;
		}

		public string reqHdl(string route, string paramJson)
		{
			try
			{
				JObject req = JObject.Parse(paramJson);
				switch (route)
				{
					case "/KeyStore/listKeyStore":
						return reply("keyStoreArr", new JArray(keyStores().Select(d => new JObject { ["name"] = Path.GetFileName(d), ["type"] = 1 })));
					case "/CertStore/listCerts":
						return reply("certArr", new JArray(loadStore((string)req["certStoreName"]).Select(e => new JObject { ["b64"] = b64(e.cert.GetEncoded()) })));
					case "/Certificate/parseCert":
						return reply("certInfo", parseCert(readCert((string)req["b64Cert"]), names(req["certStoreNameArr"])));
					case "/Sign/sign":
						return reply("result", b64(sign(req)));
					case "/Verify/verify":
						return verify(req);
					case "/Enc/enc":
						return reply("result", b64(enc(req)));
					case "/Dec/dec":
						return reply("result", b64(dec(req)));
					case "/Pkcs7/parsePkcs7":
						return reply("pkcs7Info", parsePkcs7(unb64(req["inParam"])));
					case "/VerifyCert/verifyCert":
						return reply("result", verifyCert(readCert((string)req["b64Cert"]), readCert((string)req["b64CaCert"])));
					default:
						throw new NotSupportedException("route not supported: " + route);
				}
			}
			catch (Exception e)
			{
				return new JObject { ["errorCode"] = 1, ["errorMsg"] = e.Message }.ToString(Newtonsoft.Json.Formatting.None);
			}
		}

		private static string reply(string name, JToken value)
		{
			return new JObject { [name] = value }.ToString(Newtonsoft.Json.Formatting.None);
		}

		private static string b64(byte[] data) { return Convert.ToBase64String(data); }
		private static byte[] unb64(JToken t) { return Convert.FromBase64String((string)t); }
		private static List<string> names(JToken arr) { return arr.Values<string>().ToList(); }
		private static X509Certificate readCert(string b64Cert) { return new X509Certificate(Convert.FromBase64String(b64Cert)); }

		private static string certId(X509Certificate cert)
		{
			return Hex.ToHexString(DigestUtilities.CalculateDigest("SHA-1", cert.GetEncoded())).ToUpperInvariant();
		}

		// ---- the certificate folder

		private static string root()
		{
			return Environment.GetEnvironmentVariable("TOPCERTKIT_STORE")
				?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".topcertkit");
		}

		private static string[] keyStores()
		{
			string my = Path.Combine(root(), "MY");
			return Directory.Exists(my) ? Directory.GetDirectories(my).OrderBy(d => d, StringComparer.Ordinal).ToArray() : new string[0];
		}

		private static IEnumerable<Entry> loadStore(string storeName)
		{
			if (storeName == "MY")
			{
				foreach (string ks in keyStores())
				{
					foreach (string file in Directory.GetFiles(ks, "*.pfx").OrderBy(f => f, StringComparer.Ordinal))
					{
						Pkcs12Store p12 = new Pkcs12StoreBuilder().Build();
						using (FileStream fs = File.OpenRead(file))
						{
							p12.Load(fs, new char[0]);
						}
						string alias = p12.Aliases.First(a => p12.IsKeyEntry(a));
						yield return new Entry
						{
							cert = p12.GetCertificate(alias).Certificate,
							key = p12.GetKey(alias).Key,
							certStoreName = "MY",
							keyStoreName = Path.GetFileName(ks),
							containerName = Path.GetFileNameWithoutExtension(file)
						};
					}
				}
			}
			else if (storeName == "Address")
			{
				string dir = Path.Combine(root(), "Address");
				if (!Directory.Exists(dir))
				{
					yield break;
				}
				foreach (string file in Directory.GetFiles(dir, "*.cer").OrderBy(f => f, StringComparer.Ordinal))
				{
					yield return new Entry { cert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(File.ReadAllBytes(file)),
						certStoreName = "Address", keyStoreName = "", containerName = "" };
				}
			}
		}

		private static IEnumerable<Entry> loadStores(List<string> storeNames)
		{
			return storeNames.SelectMany(loadStore);
		}

		private static Entry keyEntry(JObject req)
		{
			string id = names(req["certIDArr"])[0];
			Entry e = loadStores(names(req["certStore"])).FirstOrDefault(x => x.key != null && certId(x.cert) == id);
			if (e == null)
			{
				throw new KeyNotFoundException("no private key for certificate " + id);
			}
			return e;
		}

		// ---- Certificate/parseCert

		private static readonly int[] keyUsageBits = { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01, 0x8000 };

		private static JObject parseCert(X509Certificate cert, List<string> storeNames)
		{
			string id = certId(cert);
			Entry found = loadStores(storeNames).FirstOrDefault(e => certId(e.cert) == id);
			bool[] ku = cert.GetKeyUsage();
			int keyUsage = 0;
			for (int i = 0; ku != null && i < ku.Length && i < keyUsageBits.Length; i++)
			{
				if (ku[i]) keyUsage |= keyUsageBits[i];
			}
			var eku = cert.GetExtendedKeyUsage();
			return new JObject
			{
				["SN"] = Hex.ToHexString(cert.CertificateStructure.SerialNumber.Value.ToByteArray()).ToUpperInvariant(),
				["subject"] = new JObject { ["winDn"] = winDn(cert.SubjectDN) },
				["issuer"] = new JObject { ["winDn"] = winDn(cert.IssuerDN) },
				["crlUrl"] = crlUrl(cert),
				["signAlg"] = cert.SigAlgOid == "1.2.840.113549.1.1.5" ? 98 : cert.SigAlgOid == "1.2.156.10197.1.501" ? 81 : 0,
				["pubKeyAlg"] = pubKeyAlg(cert.GetPublicKey()),
				["keyUsage"] = keyUsage,
				["extKeyUsage"] = new JArray(eku == null ? new string[0] : eku.Select(o => o.Id).ToArray()),
				["notBefore"] = gmt(cert.NotBefore),
				["notAfter"] = gmt(cert.NotAfter),
				["certID"] = id,
				["certStoreName"] = found == null ? "" : found.certStoreName,
				["keyStoreName"] = found == null ? "" : found.keyStoreName,
				["keyStoreType"] = found == null || found.certStoreName != "MY" ? 0 : 1,
				["certContainerName"] = found == null ? "" : found.containerName,
				["certKeySpec"] = found != null && found.key != null ? 1 : 0
			};
		}

		// RDNs from last to first, as Windows writes them: "CN=..., O=..., C=..."
		private static string winDn(X509Name name)
		{
			var oids = name.GetOidList();
			var values = name.GetValueList();
			var parts = new List<string>();
			for (int i = oids.Count - 1; i >= 0; i--)
			{
				string symbol;
				if (!X509Name.DefaultSymbols.TryGetValue(oids[i], out symbol))
				{
					symbol = oids[i].Id;
				}
				parts.Add(symbol + "=" + values[i]);
			}
			return string.Join(", ", parts);
		}

		private static string crlUrl(X509Certificate cert)
		{
			Asn1OctetString ext = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints);
			if (ext == null)
			{
				return "";
			}
			foreach (DistributionPoint dp in CrlDistPoint.GetInstance(Asn1Object.FromByteArray(ext.GetOctets())).GetDistributionPoints())
			{
				if (dp.DistributionPointName != null && dp.DistributionPointName.Type == DistributionPointName.FullName)
				{
					foreach (GeneralName gn in GeneralNames.GetInstance(dp.DistributionPointName.Name).GetNames())
					{
						if (gn.TagNo == GeneralName.UniformResourceIdentifier)
						{
							return DerIA5String.GetInstance(gn.Name).GetString();
						}
					}
				}
			}
			return "";
		}

		private static int pubKeyAlg(AsymmetricKeyParameter key)
		{
			RsaKeyParameters rsa = key as RsaKeyParameters;
			if (rsa != null)
			{
				switch (rsa.Modulus.BitLength)
				{
					case 1024: return 1;
					case 2048: return 2;
					case 4096: return 3;
					default: return 16;
				}
			}
			ECPublicKeyParameters ec = key as ECPublicKeyParameters;
			return ec != null && GMObjectIdentifiers.sm2p256v1.Equals(ec.PublicKeyParamSet) ? 17 : 0;
		}

		private static string gmt(DateTime utc)
		{
			CultureInfo en = CultureInfo.GetCultureInfo("en-US");
			return utc.ToString("MMM", en) + " " + utc.Day.ToString(en).PadLeft(2) + utc.ToString(" HH:mm:ss yyyy", en) + " GMT";
		}

		// ---- Sign/sign, Verify/verify

		private static byte[] sign(JObject req)
		{
			Entry e = keyEntry(req);
			byte[] data = unb64(req["inParam"]);
			if (!(bool)req["bSignP7"])
			{
				ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
				signer.Init(true, e.key);
				signer.BlockUpdate(data, 0, data.Length);
				return signer.GenerateSignature();
			}
			CmsSignedDataGenerator gen = new CmsSignedDataGenerator();
			gen.AddSigner(e.key, e.cert, CmsSignedGenerator.DigestSha256);
			if ((bool)req["bIncCert"])
			{
				gen.AddCertificates(CollectionUtilities.CreateStore(new[] { e.cert }));
			}
			return gen.Generate(new CmsProcessableByteArray(data), (bool)req["bIncCtx"]).GetEncoded();
		}

		private static string verify(JObject req)
		{
			byte[] sig = unb64(req["signInParam"]);
			if (!(bool)req["isPkcs7"])
			{
				X509Certificate cert = readCert((string)req["b64Cert"]);
				byte[] plain = unb64(req["plainInParam"]);
				ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
				signer.Init(false, cert.GetPublicKey());
				signer.BlockUpdate(plain, 0, plain.Length);
				return verifyReply(signer.VerifySignature(sig), cert);
			}
			CmsSignedData sd = ((int)req["verifyOption"] & 0x02) == 0
				? new CmsSignedData(sig)
				: new CmsSignedData(new CmsProcessableByteArray(unb64(req["plainInParam"])), sig);
			SignerInformation si = sd.GetSignerInfos().GetSigners().First();
			X509Certificate signerCert = sd.GetCertificates().EnumerateMatches(si.SignerID).First();
			bool ok;
			try
			{
				ok = si.Verify(signerCert);
			}
			catch (Exception)
			{
				ok = false;
			}
			return verifyReply(ok, signerCert);
		}

		private static string verifyReply(bool ok, X509Certificate cert)
		{
			return new JObject { ["verifyResult"] = ok, ["b64Cert"] = b64(cert.GetEncoded()) }.ToString(Newtonsoft.Json.Formatting.None);
		}

		// ---- Enc/enc, Dec/dec

		private static byte[] enc(JObject req)
		{
			List<X509Certificate> certs = names(req["certArr"]).Select(readCert).ToList();
			byte[] data = unb64(req["inParam"]);
			if (!(bool)req["bEncP7"])
			{
				return rsa(true, certs[0].GetPublicKey(), data);
			}
			CmsEnvelopedDataGenerator gen = new CmsEnvelopedDataGenerator();
			foreach (X509Certificate cert in certs)
			{
				gen.AddKeyTransRecipient(cert);
			}
			return gen.Generate(new CmsProcessableByteArray(data), CmsEnvelopedGenerator.Aes256Cbc).GetEncoded();
		}

		private static byte[] dec(JObject req)
		{
			byte[] data = unb64(req["inParam"]);
			if (!(bool)req["bIsP7"])
			{
				return rsa(false, keyEntry(req).key, data);
			}
			RecipientInformationStore recipients = new CmsEnvelopedData(data).GetRecipientInfos();
			foreach (Entry e in loadStores(names(req["certStore"])).Where(x => x.key != null))
			{
				RecipientInformation ri = recipients.GetFirstRecipient(new RecipientID { Issuer = e.cert.IssuerDN, SerialNumber = e.cert.SerialNumber });
				if (ri != null)
				{
					return ri.GetContent(e.key);
				}
			}
			throw new KeyNotFoundException("no private key for any recipient of the envelope");
		}

		private static byte[] rsa(bool forEncryption, AsymmetricKeyParameter key, byte[] data)
		{
			Pkcs1Encoding engine = new Pkcs1Encoding(new RsaEngine());
			engine.Init(forEncryption, key);
			return engine.ProcessBlock(data, 0, data.Length);
		}

		// ---- Pkcs7/parsePkcs7, VerifyCert/verifyCert

		private static JObject parsePkcs7(byte[] data)
		{
			ContentInfo ci = ContentInfo.GetInstance(Asn1Object.FromByteArray(data));
			CmsProcessable content = CmsObjectIdentifiers.SignedData.Equals(ci.ContentType) ? new CmsSignedData(ci).SignedContent : null;
			MemoryStream text = new MemoryStream();
			content?.Write(text);
			return new JObject
			{
				["isSigned"] = CmsObjectIdentifiers.SignedData.Equals(ci.ContentType),
				["hasContent"] = content != null,
				["content"] = Encoding.UTF8.GetString(text.ToArray())
			};
		}

		private static bool verifyCert(X509Certificate cert, X509Certificate ca)
		{
			if (!cert.IssuerDN.Equivalent(ca.SubjectDN))
			{
				return false;
			}
			try
			{
				cert.Verify(ca.GetPublicKey());
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
