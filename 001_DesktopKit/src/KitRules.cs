/*
 * Reads the pack rules from packs.json and turns a publish folder into content-addressed pack
 * zips. Build lists every file under the folder and drops those that match a Skip pattern. It
 * assigns each remaining file to the first pack whose pattern matches, and stops with an error if
 * a file matches no pack. Each pack is zipped in a fixed order with a fixed timestamp, hashed with
 * KitSign.Sha256Hex and renamed to pack-<sha>.zip, so the same contents always give the same file
 * name.
 */
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DesktopKit;

// 배포·업데이트의 기준(packs.json)
public sealed class KitRules {
	/// <summary>
	/// Shared parser settings that match property names in any letter case and allow comments
	/// inside packs.json.
	/// </summary>
	internal static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };

	public sealed class Rule {
		public string Name { get; set; } = "";
		public List<string> Match { get; set; } = [];
		/// <summary>
		/// A null or empty Mount means the pack's files keep their full relative paths inside the
		/// zip.
		/// </summary>
		public string Mount { get; set; }
	}

	public List<Rule> Packs { get; set; } = [];
	public List<string> Skip { get; set; } = [];

	public static KitRules Load(string path) =>
		JsonSerializer.Deserialize<KitRules>(File.ReadAllText(path), Opts) ?? throw new InvalidDataException("packs.json 을 읽지 못했어요.");

	// packs.json 패턴 한 줄(** · 폴더/** · glob *?)을 상대 경로에 비교
	public static bool Matches(string pattern, string rel) {
		// Backslashes are turned into '/' so that patterns written with '/' also match relative
		// paths taken from Windows.
		var r = rel.Replace('\\', '/');
		if (pattern == "**") return true;
		if (pattern.EndsWith("/**", StringComparison.Ordinal))
			return r.StartsWith(pattern[..^2], StringComparison.OrdinalIgnoreCase);
		// Every other pattern is tested against the file name only, so "*.pdb" matches
		// "sub/a.pdb".
		var fileName = r[(r.LastIndexOf('/') + 1)..];
		// Characters are escaped first and then * and ? are restored as wildcards, so "a?.txt"
		// becomes ^a.\.txt$.
		var rx = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
		return Regex.IsMatch(fileName, rx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	}

	public bool Skipped(string rel) => Skip.Any(p => Matches(p, rel));
	/// <summary>
	/// Packs are tried in list order and the first match wins; the result is null when no pack
	/// matches.
	/// </summary>
	public Rule RuleOf(string rel) => Packs.FirstOrDefault(p => p.Match.Any(m => Matches(m, rel)));

	// publish 결과를 팩 zip 으로 — (이름, sha256, size, 파일명). 파일명은 sha 가 드러나게 pack-<sha>.zip
	public List<KitPack> Build(string publishDir, string outDir, Action<string> log = null) {
		Directory.CreateDirectory(outDir);
		// The trailing separator makes f[root.Length..] a relative path with no leading separator.
		var root = Path.GetFullPath(publishDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		// Ordinal sorting keeps the order of zip entries, and so the zip bytes, the same from run
		// to run.
		var group = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
			.Select(f => f[root.Length..])
			.Where(r => !Skipped(r))
			.OrderBy(r => r, StringComparer.Ordinal)
			.GroupBy(r => RuleOf(r)?.Name ?? throw new InvalidDataException("어느 팩에도 들지 않는 파일: " + r))
			.ToDictionary(g => g.Key, g => g.ToList());

		var outPacks = new List<KitPack>();
		foreach (var p in Packs) {
			// A pack with no files produces no zip and no entry in the result.
			if (!group.TryGetValue(p.Name, out var files) || files.Count == 0) continue;
			// A temporary name is used because the final name depends on the hash, which is only
			// known after the archive is closed.
			var tmp = Path.Combine(outDir, "_" + p.Name + ".zip");
			using (var fs = File.Create(tmp))
			using (var za = new ZipArchive(fs, ZipArchiveMode.Create)) {
				// The mount prefix is normalized to end in one path separator so it lines up with the
				// relative paths.
				var mount = p.Mount is { Length: > 0 } ? p.Mount.TrimEnd('/', '\\') + Path.DirectorySeparatorChar : null;
				foreach (var rel in files) {
					// 마운트 팩은 마운트 폴더 아래 경로를 zip 루트에 둬요
					var entryRel = mount != null && rel.StartsWith(mount, StringComparison.OrdinalIgnoreCase)
						? rel[mount.Length..] : rel;
					var e = za.CreateEntry(entryRel.Replace('\\', '/'), CompressionLevel.SmallestSize);
					// All entries get the same fixed time, so the file's date on disk never
					// changes the hash.
					e.LastWriteTime = Fixed;
					using var src = File.OpenRead(Path.Combine(root, rel));
					using var dst = e.Open();
					src.CopyTo(dst);
				}
			}
			var sha = KitSign.Sha256Hex(tmp);
			var file = "pack-" + sha + ".zip";
			// Overwriting is allowed because a rebuild with the same contents produces the same
			// name.
			File.Move(tmp, Path.Combine(outDir, file), true);
			var size = new FileInfo(Path.Combine(outDir, file)).Length;
			outPacks.Add(new KitPack { Name = p.Name, Sha256 = sha, Size = size, File = file,
				Mount = string.IsNullOrEmpty(p.Mount) ? null : p.Mount });
			// 1048576 bytes is one MiB; the size is printed with one decimal place.
			log?.Invoke($"  {p.Name}: 파일 {files.Count}개, {size / 1048576.0:0.0} MB" + (p.Mount != null ? " (→ " + p.Mount + " 정션)" : ""));
		}
		return outPacks;
	}

	// zip 의 날짜까지 고정해서, 내용이 같으면 zip 도 바이트까지 같게
	static readonly DateTimeOffset Fixed = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
}
