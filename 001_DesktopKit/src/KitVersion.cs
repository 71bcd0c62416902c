namespace DesktopKit;

public static class KitVersion {
	public static bool TryParse(string text, out Version version) => Version.TryParse(text, out version);

	// a 가 버전이고 b 보다 높은지 — b 가 버전이 아니어도 true
	public static bool Newer(string a, string b) =>
		TryParse(a, out var x) && (!TryParse(b, out var y) || x > y);
}
