using System.Text.Json;

namespace DesktopKit;

// 설치 폴더 규칙 — <root>/app(지금 버전 폴더로 가는 링크), <root>/versions/<버전>, <root>/packs/<sha256>(공유 마운트), <root>/install.json
public static class KitLayout {
	// exe 폴더가 app 링크면 실제 버전 폴더, 아니면 그 폴더 그대로
	public static string ResolveVersionDir(string exeDir) => TargetOf(Full(exeDir)) ?? Full(exeDir);

	// exe 폴더가 <root>/app 이나 <root>/versions/<버전> 이면 root, 아니면 null
	public static string InstallRootOf(string exeDir) {
		var dir = Full(exeDir);
		var parent = Path.GetDirectoryName(dir);
		if (string.Equals(Path.GetFileName(dir), "app", StringComparison.OrdinalIgnoreCase)) return parent;
		return parent != null && string.Equals(Path.GetFileName(parent), "versions", StringComparison.OrdinalIgnoreCase)
			? Path.GetDirectoryName(parent) : null;
	}

	public static string CurrentVersionDir(KitApp app) => TargetOf(app.AppDir);

	// app 링크를 dir 로 바꿔 달아요
	public static void PointAppTo(KitApp app, string dir) {
		var link = new DirectoryInfo(app.AppDir);
		if (link.Exists || link.LinkTarget != null) link.Delete();
		Directory.CreateSymbolicLink(app.AppDir, dir);
	}

	public static string InstalledVersion(KitApp app) => ReadInstallJson(app)?.Version;
	public static string InstallId(KitApp app) => ReadInstallJson(app)?.Install;

	// 버전을 쓰고 설치 id 는 지켜요 — 없으면 새로
	public static void WriteInstallJson(KitApp app, string version) =>
		File.WriteAllText(InstallJsonPath(app), JsonSerializer.Serialize(new { version, install = InstallId(app) ?? Guid.NewGuid().ToString("N") }));

	// keep 도 app 링크 대상도 아닌 버전, 남은 버전이 쓰지 않는 공유 마운트를 지워요 — 지금 못 지우는 것은 다음 실행에
	public static void Cleanup(KitApp app, IEnumerable<string> keep) {
		if (!Directory.Exists(app.VersionsDir)) return;
		var kept = keep.Append(CurrentVersionDir(app)).Where(d => d != null).Select(Full).ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (var entry in Directory.GetFileSystemEntries(app.VersionsDir).Where(e => !kept.Contains(Full(e))))
			TryDelete(entry);
		var stores = KitPacks.StoresDir(app);
		if (!Directory.Exists(stores)) return;
		var used = Directory.GetDirectories(app.VersionsDir).SelectMany(d => KitPacks.ReadRecord(d).Keys).ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (var store in Directory.GetDirectories(stores).Where(s => !used.Contains(Path.GetFileName(s))))
			TryDelete(store);
	}

	sealed class InstallInfo {
		public string Version { get; set; }
		public string Install { get; set; }
	}

	static InstallInfo ReadInstallJson(KitApp app) {
		try { return JsonSerializer.Deserialize<InstallInfo>(File.ReadAllText(InstallJsonPath(app)), KitRules.Opts); }
		catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException or JsonException) { return null; }
	}

	static string InstallJsonPath(KitApp app) => Path.Combine(app.InstallDir, "install.json");

	static void TryDelete(string path) {
		try {
			if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}

	// 링크면 마지막 대상, 아니면(없어도) null
	static string TargetOf(string path) {
		var link = new DirectoryInfo(path);
		return link.LinkTarget == null ? null : link.ResolveLinkTarget(true).FullName;
	}

	static string Full(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');
}
