namespace topesa_CSharp.topesa
{
	/// <summary>
	/// Values count up from zero; inserting a member renumbers every later one.
	/// </summary>
	enum RevokeMode
	{
		OnlyCaCert = 0,			// 0，表示采用仅检查CA证书
		Crl,							// 1，表示采用CRL检查模式
		Crlex,						// 2，表示采用CRL EX检查模式
		Ocsp,							// 3，表示采用OCSP检查模式
		Nocheck							// 4，表示配置为不进行证书链检查
	}
}
