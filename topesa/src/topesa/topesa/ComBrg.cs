/*
 * Wraps one COM control object behind static methods, one per service route. Each method writes
 * its arguments as a flat JSON object with JsonTextWriter and sends the text through callCom. Most
 * methods return the raw JSON reply; the certificate-store, key-store and CSR calls parse the
 * reply and extract fields. The IO_ and VERIFYOPT_ constants are bit flags that callers OR
 * together into the inType, outType and verifyOption fields. Every call shares the control
 * instance created in the static constructor.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using TopCertKitLib;

namespace topesa.topesa
{
	class ComBrg
	{
		/// <summary>
		/// Runs once before any member is first used, so every request goes through the same
		/// control instance held in topCertKitCom.
		/// </summary>
		static ComBrg()
		{
			topCertKitCom = new TopCertKitCtlClass();
		}

		/// <summary>
		/// Bits 0 to 2 pick the kind of input or output (IO_MSG, IO_FILE, IO_SELFILE), and bit 16
		/// and up pick its encoding; a field combines one of each, e.g. IO_MSG | IO_B64 = 1 |
		/// 131072 = 131073 for an in-memory base64 string.
		/// </summary>
		public static readonly int IO_MSG = 1;
		public static readonly int IO_FILE = 2;
		public static readonly int IO_SELFILE = 4;
		public static readonly int IO_BIN = (1 << 16);
		public static readonly int IO_B64 = (2 << 16);
		public static readonly int IO_HEX = (1 << 18);
		public static readonly int IO_U8 = (1 << 19);

		/// <summary>
		/// Flags for the verifyOption field: Pkcs7.verify() sends CONTEXT_IN_P7 | CERT_IN_P7 when
		/// the signed content is inside the PKCS#7, and CONTEXT_IN_INPUT | CERT_IN_P7 when the
		/// plain data is passed separately.
		/// </summary>
		public static readonly int VERIFYOPT_CONTEXT_IN_P7  = 0x01;				
		public static readonly int VERIFYOPT_CONTEXT_IN_INPUT = 0x02;				
		public static readonly int VERIFYOPT_CERT_IN_P7  = 0x10;					
		public static readonly int VERIFYOPT_CERT_IN_INPUT  = 0x20;				

		private static readonly TopCertKitCtlClass topCertKitCom;
		private ComBrg()
		{

		}

		/// <summary>
		/// Prefixes the route with a slash, so "rand/rand" is sent as "/rand/rand", and returns the
		/// reply string as is; nothing here checks it, so callers that index into a reply lacking
		/// an expected key throw a NullReferenceException.
		/// </summary>
		private static string callCom(string req, string paramJson)
		{
			return topCertKitCom.reqHdl("/" + req, paramJson);

		}

		//随机数相关接口
		public static string random(int byteLen)
		{
			StringWriter sw = new StringWriter();
			JsonTextWriter jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			writeInt(jw, "byteLen", byteLen);
			jw.WriteEndObject();
			// Flush pushes any buffered JSON into the StringWriter before its builder is read;
			// every request builder below keeps this write, end, flush, read order.
			jw.Flush();

			return callCom("rand/rand", sw.GetStringBuilder().ToString());
		}

		//对称加密相关接口
		public static string symm(string key, string iv, int algId, int inType, string inParam, int outType, string outParam, bool isEnc)
		{
			// isEnc chooses encryption or decryption, key and IV travel as base64 text, and
			// inParam/outParam hold data or file paths depending on the inType/outType flags.
			StringWriter sw = new StringWriter();
			JsonTextWriter jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			writeBoolean(jw, "isEnc", isEnc);
			writeStr(jw, "b64Key", key);
			writeStr(jw, "b64IV", iv);
			writeInt(jw, "algId", algId);
			writeInt(jw, "inType", inType);
			writeStr(jw, "inParam", inParam);
			writeInt(jw, "outType", outType);
			writeStr(jw, "outParam", outParam);
			jw.WriteEndObject();
			jw.Flush();

			return callCom("symm/symm", sw.GetStringBuilder().ToString());
		}

		//证书解析有关接口
		public static string parseCert(string b64Cert)
		{
			StringWriter sw = new StringWriter();
			JsonTextWriter jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			// The store list is fixed to MY and Address; callers cannot change it.
			writeStrArr(jw, "certStoreNameArr", new List<string> { "MY", "Address" });
			writeStr(jw, "b64Cert", b64Cert);
			jw.WriteEndObject();
			jw.Flush();

			return callCom("Certificate/parseCert", sw.GetStringBuilder().ToString());
		}

		//证书库列表相关接口
		public static List<Certificate> listCert(string storeName)
		{
			StringWriter sw = new StringWriter();
			JsonTextWriter jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			writeStr(jw, "certStoreName", storeName);
			// Each entry's b64 field is read below, so this flag stays true.
			writeBoolean(jw, "needB64", true);
			jw.WriteEndObject();
			jw.Flush();

			var r = JObject.Parse(callCom("CertStore/listCerts", sw.GetStringBuilder().ToString()));
			// Walks the certArr children with First/Next; an empty array yields an empty list,
			// while a reply without certArr throws here because the indexer returns null.
			var arrNode = r["certArr"].First;
			var l = new List<Certificate>();
			while (arrNode!=null)
			{
				// Each element is re-parsed as its own JObject before its b64 field is wrapped in
				// a Certificate.
				var a = JObject.Parse(arrNode.ToString());
				var cert = new Certificate(a["b64"].ToString());
				l.Add(cert);

				arrNode = arrNode.Next;
			}

			return l;
		}

		//密钥库列表相关接口
		public static Dictionary<string, int> listKeyStore()
		{
			StringWriter sw = new StringWriter();
			JsonTextWriter jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			writeInt(jw, "mode", 1);
			jw.WriteEndObject();
			jw.Flush();

			var r = JObject.Parse(callCom("KeyStore/listKeyStore", sw.GetStringBuilder().ToString()));
			var arrNode = r["keyStoreArr"].First;
			var l = new Dictionary<string, int>();
			while (arrNode!=null)
			{
				var a = JObject.Parse(arrNode.ToString());
				// Keys are store names and values their numeric type; Dictionary.Add throws if the
				// reply repeats a name, which aborts the whole listing.
				l.Add(a["name"].ToString(), a["type"].Value<int>());

				arrNode = arrNode.Next;
			}

			return l;
		}

		//CSR生成的有关接口
		public static string genCsr(string subject, string provName, int provType, string containerName, int keySpec, int keyAlg, int hashAlg)
		{
			var sw = new StringWriter();
			JsonTextWriter jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			writeInt(jw, "mode", 1);
			writeStr(jw, "subject", subject);
			writeStr(jw, "provName", provName);
			writeInt(jw, "provType", provType);
			writeStr(jw, "containerName", containerName);
			writeInt(jw, "keySpec", keySpec);
			writeInt(jw, "keyAlg", keyAlg);
			writeInt(jw, "hashAlg", hashAlg);
			writeInt(jw, "opation", 1);
			jw.WriteEndObject();
			jw.Flush();

			// Only cerInfo.b64 is taken from the reply; a reply without cerInfo throws here.
			return JObject.Parse(callCom("Csr/genCsr", sw.GetStringBuilder().ToString()))["cerInfo"]["b64"].ToString();
		}

		//PKCS7相关接口
		public static string parsePkcs7(string b64Pkcs7)
		{
			var sw = new StringWriter();
			var jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			// Input is an in-memory base64 string; content asks for the embedded data that Pkcs7's
			// constructors read from pkcs7Info.content.
			writeInt(jw, "inType", IO_MSG | IO_B64);
			writeStr(jw, "inParam", b64Pkcs7);
			writeBoolean(jw, "certs", true);
			writeBoolean(jw, "content", true);
			writeBoolean(jw, "b64", false);
			jw.WriteEndObject();
			jw.Flush();

			var req = sw.GetStringBuilder().ToString();
			return callCom("Pkcs7/parsePkcs7", req);
		}

		//签名和验证相关接口
		public static string sign(List<string> certStoreNameArr, List<string> certIdArr, int hashAlg, bool signHash, bool signP7, bool needAttr, 
			                      bool incCtx, bool incCert, int inType, string inParam, int outType, string outParam)
		{
			StringWriter sw = new StringWriter();
			JsonTextWriter jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			// Both lists become JSON arrays under certStore and certIDArr; an empty list is sent
			// as [], and a null list throws in writeStrArr.
			writeStrArr(jw, "certStore", certStoreNameArr);
			writeStrArr(jw, "certIDArr", certIdArr);
			writeInt(jw, "hash", hashAlg);
			writeBoolean(jw, "bSignHash", signHash);
			writeBoolean(jw, "bSignP7", signP7);
			writeBoolean(jw, "bAttr", needAttr);
			writeBoolean(jw, "bIncCtx", incCtx);
			writeBoolean(jw, "bIncCert", incCert);
			writeInt(jw, "inType", inType);
			writeStr(jw, "inParam", inParam);
			writeInt(jw, "outType", outType);
			writeStr(jw, "outParam", outParam);
			jw.WriteEndObject();
			jw.Flush();

			return callCom("Sign/sign", sw.GetStringBuilder().ToString());
		}

		public static string verify(string b64Cert, bool isHashSign, bool isP7, int hashAlg, int verifyOpt, 
			                        int signInType, string signInParam, int plainInType, string plainInParam)
		{
			var sw = new StringWriter();
			var jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			// b64Cert may be empty when verifyOpt includes VERIFYOPT_CERT_IN_P7, as in both
			// Pkcs7.verify overloads.
			writeStr(jw, "b64Cert", b64Cert);
			writeBoolean(jw, "isHashSign", isHashSign);
			writeBoolean(jw, "isPkcs7", isP7);
			writeInt(jw, "hash", hashAlg);
			writeInt(jw, "verifyOption", verifyOpt);
			writeInt(jw, "signInType", signInType);
			writeStr(jw, "signInParam", signInParam);
			writeInt(jw, "plainInType", plainInType);
			writeStr(jw, "plainInParam", plainInParam);
			jw.WriteEndObject();
			jw.Flush();

			return callCom("Verify/verify", sw.GetStringBuilder().ToString());
		}

		//加密相关接口
		public static string enc(List<string> b64CertArr, int symmAlg, bool encP7, int inType, string inParam, int outType, string outParam)
		{
			var sw = new StringWriter();
			var jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			// Recipients are given as base64 certificates, whereas dec names stores and
			// certificate ids.
			writeStrArr(jw, "certArr", b64CertArr);
			writeInt(jw, "symmAlg", symmAlg);
			writeBoolean(jw, "bEncP7", encP7);
			writeInt(jw, "inType", inType);
			writeStr(jw, "inParam", inParam);
			writeInt(jw, "outType", outType);
			writeStr(jw, "outParam", outParam);
			jw.WriteEndObject();
			jw.Flush();

			return callCom("Enc/enc", sw.GetStringBuilder().ToString());
		}

		public static string dec(List<string> certStoreNameArr, List<string> certIdArr, bool isP7, int inType, string inParam, int outType, string outParam)
		{
			var sw = new StringWriter();
			var jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			// Pkcs7.decrypt() calls this with the MY and Address stores and an empty id list.
			writeStrArr(jw, "certStore", certStoreNameArr);
			writeStrArr(jw, "certIDArr", certIdArr);
			writeBoolean(jw, "bIsP7", isP7);
			writeInt(jw, "inType", inType);
			writeStr(jw, "inParam", inParam);
			writeInt(jw, "outType", outType);
			writeStr(jw, "outParam", outParam);
			jw.WriteEndObject();
			jw.Flush();

			return callCom("Dec/dec", sw.GetStringBuilder().ToString());
		}

		//校验证书有关接口
		public static string verifyCert(string b64Cert, string b64CaCert)
		{
			var sw = new StringWriter();
			var jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			writeStr(jw, "b64Cert", b64Cert);
			writeStr(jw, "b64CaCert", b64CaCert);
			jw.WriteEndObject();
			jw.Flush();

			return callCom("VerifyCert/verifyCert", sw.GetStringBuilder().ToString());
		}

		//校验CRL有关接口
		public static string verifyCrl(string b64Crl, string b64CaCert)
		{
			var sw = new StringWriter();
			var jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			writeStr(jw, "b64Crl", b64Crl);
			writeStr(jw, "b64CaCert", b64CaCert);
			jw.WriteEndObject();
			jw.Flush();

			return callCom("VerifyCrl/verifyCrl", sw.GetStringBuilder().ToString());
		}

		//解析CRL有关接口
		public static string parseCrl(string b64Crl)
		{
			var sw = new StringWriter();
			var jw = new JsonTextWriter(sw);

			jw.WriteStartObject();
			writeStr(jw, "b64Crl", b64Crl);
			jw.WriteEndObject();
			jw.Flush();

			// This route is Crl/parse, unlike the Name/name pattern of the other routes.
			return callCom("Crl/parse", sw.GetStringBuilder().ToString());
		}

		/// <summary>
		/// Writes keyName, then the strings in list order as a JSON array.
		/// </summary>
		static private void writeStrArr(JsonWriter jw, string keyName, List<string> strArr)
		{
			jw.WritePropertyName(keyName);
			jw.WriteStartArray();
			foreach (var s in strArr)
			{
				jw.WriteValue(s);
			}
			jw.WriteEndArray();
		}

		/// <summary>
		/// Each helper writes a property name and then its value, so it must be called between
		/// WriteStartObject and WriteEndObject; a null string is written as JSON null.
		/// </summary>
		static private void writeStr(JsonWriter jw, string keyName, string value) { jw.WritePropertyName(keyName); jw.WriteValue(value); }
		static private void writeInt(JsonWriter jw, string keyName, int value) { jw.WritePropertyName(keyName); jw.WriteValue(value); }
		static private void writeBoolean(JsonWriter jw, string keyName, bool value) { jw.WritePropertyName(keyName); jw.WriteValue(value); }
	}
}
