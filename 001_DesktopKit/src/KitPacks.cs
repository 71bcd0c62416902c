using System.IO.Compression;
using System.Text.Json;

namespace DesktopKit;

// 팩으로 버전 폴더 만들기 — 폴더마다 어느 팩(sha256)이 어느 파일을 두었는지 적어 두고, 다음 갱신에서 그대로 쓸 수 있는 팩은 받지 않아요
public static class KitPacks {
	const string RecordName = "kit-packs.json";

	// sha256 → 그 팩이 둔 파일들. 기록이 없으면 빈 것
	public static Dictionary<string, List<string>> ReadRecord(string dir) {
		return dir != null && File.Exists(Path.Combine(dir, RecordName))
			? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(Path.Combine(dir, RecordName))) : new();
	}

	// 일반 팩은 기록에 있고 파일이 다 있으면, 마운트 팩은 공유 저장소가 있으면 다시 써요
	public static bool Reusable(KitApp app, KitPack pack, Dictionary<string, List<string>> have, string dir) =>
		!string.IsNullOrEmpty(pack.Mount) ? Directory.Exists(StoreOf(app, pack))
		: have.TryGetValue(pack.Sha256, out var files) && files.All(f => File.Exists(Path.Combine(dir, f)));

	// 옆 폴더에 만들고 다 되면 dir 로 옮겨요
	public static async Task BuildAsync(KitApp app, string dir, List<KitPack> packs, string currentDir, Func<KitPack, string, Task> download) {
		var have = ReadRecord(currentDir);
		var work = dir + ".part";
		if (Directory.Exists(work)) Directory.Delete(work, true);
		Directory.CreateDirectory(work);
		var record = new Dictionary<string, List<string>>();
		foreach (var p in packs) {
			var mount = string.IsNullOrEmpty(p.Mount) ? null : p.Mount.TrimEnd('/', '\\');
			if (!Reusable(app, p, have, currentDir)) {
				var zip = Path.GetTempFileName();
				try {
					await download(p, zip);
					if (!string.Equals(KitSign.Sha256Hex(zip), p.Sha256, StringComparison.OrdinalIgnoreCase))
						throw new InvalidDataException($"팩 {p.Name} 이 매니페스트의 sha256 과 달라요.");
					// 마운트 팩은 공유 저장소에 한 번만 풀어요
					var target = mount == null ? work : StoreOf(app, p) + ".part";
					ZipFile.ExtractToDirectory(zip, target, true);
					if (mount != null) Directory.Move(target, StoreOf(app, p));
					else using (var za = ZipFile.OpenRead(zip)) record[p.Sha256] = [.. za.Entries.Where(e => e.Name.Length > 0).Select(e => e.FullName)];
				} finally { File.Delete(zip); }
			} else if (mount == null) {
				record[p.Sha256] = have[p.Sha256];
				foreach (var f in have[p.Sha256]) Copy(Path.Combine(currentDir, f), Path.Combine(work, f));
			}
			if (mount != null) {
				// 버전 폴더의 마운트 자리에는 공유 저장소로 가는 링크(정션)
				var link = Path.Combine(work, mount);
				Directory.CreateDirectory(Path.GetDirectoryName(link));
				Directory.CreateSymbolicLink(link, StoreOf(app, p));
				record[p.Sha256] = [mount];
			}
		}
		File.WriteAllText(Path.Combine(work, RecordName), JsonSerializer.Serialize(record));
		if (Directory.Exists(dir)) Directory.Delete(dir, true);
		Directory.Move(work, dir);
	}

	internal static string StoresDir(KitApp app) => Path.Combine(app.InstallDir, "packs");

	static string StoreOf(KitApp app, KitPack pack) => Path.Combine(StoresDir(app), pack.Sha256);

	static void Copy(string from, string to) {
		Directory.CreateDirectory(Path.GetDirectoryName(to));
		File.Copy(from, to, true);
	}
}
