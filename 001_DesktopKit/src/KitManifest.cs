using System.Text.Json;

namespace DesktopKit;

// 팩 하나 — zip 파일과 그 sha256, 마운트 팩이면 마운트 폴더
public sealed class KitPack {
	public string Name { get; set; }
	public string Sha256 { get; set; }
	public long Size { get; set; }
	public string File { get; set; }
	public string Mount { get; set; }
}

// 서명된 업데이트 정보 — 받는 파일은 {"manifest": "<매니페스트 JSON 문자열>", "signature": "<그 문자열의 서명>"}
public sealed class KitManifest {
	public string App { get; set; }
	public string Version { get; set; }
	public string MinVersion { get; set; } = "";
	public List<string> Notes { get; set; } = [];
	public FileSet Files { get; set; } = new();
	public List<KitPack> Packs { get; set; } = [];

	public sealed class FileSet {
		public SetupFile Setup { get; set; }                  // 매니페스트 옆의 전체 설치본
	}

	public sealed class SetupFile {
		public string Name { get; set; }
	}

	sealed class SignedFile {
		public string Manifest { get; set; }
		public string Signature { get; set; }
	}

	string text, signature;

	// 그런 파일이 아니면 null
	public static KitManifest Parse(string json) {
		try {
			var file = JsonSerializer.Deserialize<SignedFile>(json, KitRules.Opts);
			if (file?.Manifest == null) return null;
			var m = JsonSerializer.Deserialize<KitManifest>(file.Manifest, KitRules.Opts);
			if (m == null) return null;
			m.MinVersion ??= "";
			m.Files ??= new();
			m.text = file.Manifest;
			m.signature = file.Signature;
			return m;
		} catch (JsonException) { return null; }
	}

	// 이 앱의 것이고 이 앱의 키로 서명됐으면 null, 아니면 까닭
	public string Check(string appId, string publicKey) =>
		!KitSign.Verify(text, signature, publicKey) ? "업데이트 정보의 서명이 맞지 않아요."
		: App != appId ? "다른 앱의 업데이트 정보예요." : null;
}
