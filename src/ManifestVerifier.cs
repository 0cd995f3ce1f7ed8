/*
 * Checks RSA signatures over manifest bytes (SHA-256, PKCS#1 padding) against a PEM public key
 * embedded in the assembly and loaded once through Lazy.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace RPLauncher;

public static class ManifestVerifier
{
	private static readonly Lazy<RSA> PublicKey = new(LoadPublicKey);

	public static bool Verify(byte[] payload, string signatureBase64)
	{
		try
		{
			var signature = Convert.FromBase64String(signatureBase64);
			// Bad base64, a missing key resource or a failed import end in the catch below and
			// return false.
			return PublicKey.Value.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}
		catch (Exception ex)
		{
			Log.Warn("Не удалось проверить подпись манифеста.", ex);
			return false;
		}
	}

	private static RSA LoadPublicKey()
	{
		using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RPLauncher.Resources.ixdenia-public.pem")
			?? throw new InvalidOperationException("Встроенный ключ проверки подписи не найден.");
		using var reader = new StreamReader(stream);
		var rsa = RSA.Create();
		rsa.ImportFromPem(reader.ReadToEnd());
		return rsa;
	}
}
