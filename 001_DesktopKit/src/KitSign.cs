/*
 * Provides ECDSA P-256 signing with SHA-256 over UTF-8 text, plus SHA-256 hashing of files. NewKey
 * returns a base64 PKCS#8 private key and a base64 SPKI public key. Sign uses the private key,
 * Verify checks the signature against the SPKI key, and PublicOf recovers the SPKI key from a
 * private key.
 */
using System.Security.Cryptography;
using System.Text;

namespace DesktopKit;

// 서명 검증, sha256, 키 도구 — 비대칭이라 앱에는 공개키만 실어도 돼요
public static class KitSign {
	// 서명 검증 — spki: 공개키(SPKI DER, base64)
	public static bool Verify(string text, string signatureBase64, string spkiBase64) {
		// Bad base64, an invalid point or null inputs make Verify return false instead of
		// throwing.
		try {
			var spki = Convert.FromBase64String(spkiBase64);
			// Only a 91-byte SPKI with 0x04 at offset 26 is accepted; after that byte come X at
			// offsets 27 to 58 and Y at 59 to 90.
			if (spki.Length != 91 || spki[26] != 0x04) return false; // 곡선(P-256) 고정 형식만
			var x = new byte[32]; var y = new byte[32];
			Buffer.BlockCopy(spki, 27, x, 0, 32);
			Buffer.BlockCopy(spki, 59, y, 0, 32);
			using var ec = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } });
			return ec.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signatureBase64 ?? ""), HashAlgorithmName.SHA256);
		} catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException or NullReferenceException) { return false; }
	}

	public static string Sha256Hex(Stream s) {
		using var h = SHA256.Create();
		// Returns 64 lowercase hex characters, which Build places in pack file names.
		return Convert.ToHexString(h.ComputeHash(s)).ToLowerInvariant();
	}

	public static string Sha256Hex(string path) { using var fs = File.OpenRead(path); return Sha256Hex(fs); }

	public static string Sign(string text, string privateKeyPkcs8Base64) {
		using var ec = ECDsa.Create();
		ec.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
		return Convert.ToBase64String(ec.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));
	}

	// (개인키 PKCS8, 공개키 SPKI) — base64
	public static (string priv, string pub) NewKey() {
		// Only this method fixes the curve to P-256; Sign takes its curve from the imported key.
		using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		return (Convert.ToBase64String(ec.ExportPkcs8PrivateKey()), Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()));
	}

	public static string PublicOf(string privateKeyPkcs8Base64) {
		using var ec = ECDsa.Create();
		ec.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
		return Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
	}
}
