using System.Security.Cryptography;
using System.Text;

namespace Tortarix.Catalog.Security;

// XOR-obfuscates the API key across two byte arrays. The obfuscation is a roadblock; readers of the
// assembly can still recover the key.
public static class ApiKeyStore
{
	// Placeholder pair; both halves must have the same length (output of GenerateObfuscatedPair).
	private static readonly byte[] _obfuscatedKey = [0x00, 0x00, 0x00, 0x00];

	private static readonly byte[] _keyMask = [0x00, 0x00, 0x00, 0x00];

	// Produces an obfuscated (Left, Right) pair from a caller-supplied plaintext: Right is random,
	// Left is the plaintext XOR Right.
	public static (byte[] Left, byte[] Right) GenerateObfuscatedPair(string apiKey)
	{
		byte[] plain = Encoding.UTF8.GetBytes(apiKey);
		// Lengths follow the UTF-8 byte count, so a non-ASCII key gives arrays longer than
		// apiKey.Length.
		byte[] right = new byte[plain.Length];
		RandomNumberGenerator.Fill(right);
		byte[] left = new byte[plain.Length];
		for (int i = 0; i < plain.Length; i++)
		{
			// XOR undoes itself, so GetApiKey recovers each plain byte as left ^ right.
			left[i] = (byte)(plain[i] ^ right[i]);
		}

		return (left, right);
	}

	// Reconstructs the catalog API key. Called per outgoing request via CatalogAuthHandler.
	internal static string GetApiKey()
	{
		byte[] buf = new byte[_obfuscatedKey.Length];
		for (int i = 0; i < buf.Length; i++)
		{
			buf[i] = (byte)(_obfuscatedKey[i] ^ _keyMask[i]);
		}

		return Encoding.UTF8.GetString(buf);
	}
}
