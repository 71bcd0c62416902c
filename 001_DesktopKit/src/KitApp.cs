namespace DesktopKit;

// 앱 하나의 신원과 설치 폴더 — 앱이 만들어 넘겨요
public sealed class KitApp {
	public string Id { get; init; }
	public string ExeName { get; init; }
	public string InstallDir { get; init; }
	public string ManifestUrl { get; init; }
	public string PublicKey { get; init; }                    // 공개키(SPKI DER, base64)

	public string AppDir => Path.Combine(InstallDir, "app");  // 지금 버전 폴더로 가는 링크 — 바로 가기는 이 경로로
	public string VersionsDir => Path.Combine(InstallDir, "versions");
	public string VersionDir(string version) => Path.Combine(VersionsDir, version);
	public string UninstallKey => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Id;

	// KIT_MANIFEST_URL 이 있으면 그 주소 — 설치된 앱을 이 컴퓨터의 서버로 돌릴 때
	public string EffectiveManifestUrl =>
		Environment.GetEnvironmentVariable("KIT_MANIFEST_URL") is { Length: > 0 } url ? url : ManifestUrl;

	// 주소의 폴더 부분 — 쿼리 앞 마지막 '/' 까지
	public static string BaseOf(string url) {
		var path = url.Split('?')[0];
		return path[..(path.LastIndexOf('/') + 1)];
	}
}
