/*
 * Turns ComBrg's random and symm replies into byte arrays or success flags. Keys, IVs and
 * in-memory data are base64-encoded on the way in, and TcaAlg values are translated with
 * tcu.tcaAlg2SDKAlg. The base64 result field is decoded on the way out.
 */
using Newtonsoft.Json.Linq;
using System;

namespace topesa.topesa
{
	class CryptoUtil
	{
		public static byte[] random(int byteLen)
		{
			var r = JObject.Parse(ComBrg.random(byteLen));

			var b64Rand = r["result"].ToString();
			// A reply without result makes ToString throw on null.
			return System.Convert.FromBase64String(b64Rand);
		}

		public static byte[] symmEnc(byte[] key, byte[] iv, TcaAlg alg, byte[] srcData)
		{
			var b64Key = System.Convert.ToBase64String(key);
			var b64Iv = System.Convert.ToBase64String(iv);
			var sdkAlg = tcu.tcaAlg2SDKAlg(alg);
			var inType = ComBrg.IO_B64 | ComBrg.IO_MSG;
			var b64Src = System.Convert.ToBase64String(srcData);
			var outType = ComBrg.IO_B64 | ComBrg.IO_MSG;
			// The encrypted bytes come back in the reply's result field, so outParam carries only
			// fixed text.
			const string outParam = "noset";

			var r = JObject.Parse(ComBrg.symm(b64Key, b64Iv, sdkAlg, inType, b64Src, outType, outParam, true));

			var b64OutData = r["result"].ToString();
			return System.Convert.FromBase64String(b64OutData);
		}

		public static Boolean symmEncFile2File(byte[] key, byte[] iv, TcaAlg alg, String srcPath, String dstPath)
		{
			var b64Key = System.Convert.ToBase64String(key);
			var b64Iv = System.Convert.ToBase64String(iv);
			var sdkAlg = tcu.tcaAlg2SDKAlg(alg);
			var inType = ComBrg.IO_BIN | ComBrg.IO_FILE;
			var outType = ComBrg.IO_BIN | ComBrg.IO_FILE;
			var r = JObject.Parse(ComBrg.symm(b64Key, b64Iv, sdkAlg, inType, srcPath, outType, dstPath, true));

			// True whenever the reply has a result key, whatever its value; a non-JSON reply
			// throws in JObject.Parse instead of returning false.
			return r["result"] != null;
		}

		public static Boolean symmDec(byte[] key, byte[] iv, TcaAlg alg, String srcPath, String dstPath)
		{
			var b64Key = System.Convert.ToBase64String(key);
			var b64Iv = System.Convert.ToBase64String(iv);
			var sdkAlg = tcu.tcaAlg2SDKAlg(alg);
			// The source file is read as base64 text (IO_B64 | IO_FILE) and written as binary,
			// whereas symmDecFile2File reads it as binary.
			var inType = ComBrg.IO_B64 | ComBrg.IO_FILE;
			var outType = ComBrg.IO_BIN | ComBrg.IO_FILE;
			var r = JObject.Parse(ComBrg.symm(b64Key, b64Iv, sdkAlg, inType, srcPath, outType, dstPath, false));

			return r["result"] != null;
		}

		public static Boolean symmDecFile2File(byte[] key, byte[] iv, TcaAlg alg, String srcPath, String dstPath)
		{
			var b64Key = System.Convert.ToBase64String(key);
			var b64Iv = System.Convert.ToBase64String(iv);
			var sdkAlg = tcu.tcaAlg2SDKAlg(alg);
			var inType = ComBrg.IO_BIN | ComBrg.IO_FILE;
			var outType = ComBrg.IO_BIN | ComBrg.IO_FILE;
			var r = JObject.Parse(ComBrg.symm(b64Key, b64Iv, sdkAlg, inType, srcPath, outType, dstPath, false));

			return r["result"] != null;
		}
	}
}
