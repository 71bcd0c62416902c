/*
 * Drives the update kit end to end inside one temp folder: pack rules and builds, signing, and
 * KitUpdater runs against a loopback HttpListener that serves the Server folder. KIT_MANIFEST_URL
 * points every updater at that listener, so the updates.invalid address in Install is never
 * fetched. Publish writes the packs and a signed manifest, and Install lays out a version folder
 * with an optional app link. Each test then checks states, errors, requested files and the
 * resulting folders.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DesktopKit;

namespace Tests;

// 업데이트 서버는 이 컴퓨터의 HttpListener, 매니페스트 주소는 KIT_MANIFEST_URL 로
public sealed class DesktopKitTests : IDisposable {
	/// <summary>
	/// Files under runtime go to a mount pack, everything else goes to "app", and *.pdb files are
	/// dropped. The trailing comment is part of the file that every test loads.
	/// BuildWritesOneContentAddressedPackARule expects runtime/core.dll to land in runtime even
	/// though ** also matches it.
	/// </summary>
	const string PacksJson = """
		{ "Packs": [ { "Name": "runtime", "Match": ["runtime/**"], "Mount": "runtime" }, { "Name": "app", "Match": ["**"] } ],
		  "Skip": ["*.pdb"] } // 주석도 돼요
		""";
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own folder, key pair and
	/// listener, and Dispose removes them all.
	/// </summary>
	readonly string work = Directory.CreateTempSubdirectory("kit-test-").FullName;
	/// <summary>
	/// Publish signs with priv by default, and Install hands pub to the app, so the updater accepts
	/// only manifests signed with this pair.
	/// </summary>
	readonly (string priv, string pub) key = KitSign.NewKey();
	readonly HttpListener listener = new();
	/// <summary>
	/// Holds the file name of every request, in arrival order. It is locked because the listener
	/// loop runs on another thread.
	/// </summary>
	readonly List<string> requests = [];
	readonly string baseUrl;

	string Server => Path.Combine(work, "server");

	public DesktopKitTests() {
		File.WriteAllText(Path.Combine(work, "packs.json"), PacksJson);
		// Same free-port probe as the example: the port is read and then released for
		// HttpListener.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
		probe.Stop();
		listener.Prefixes.Add(baseUrl);
		listener.Start();
		_ = Task.Run(async () => {
			// Dispose closes the listener, which ends this loop through the failing
			// GetContextAsync.
			while (true) {
				var ctx = await listener.GetContextAsync();
				var file = Path.Combine(Server, Path.GetFileName(ctx.Request.Url!.AbsolutePath));
				// The name is recorded before the existence check, so 404 requests count too; an
				// empty list therefore means no request at all.
				lock (requests) requests.Add(Path.GetFileName(file));
				if (File.Exists(file)) await ctx.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
				else ctx.Response.StatusCode = 404;
				ctx.Response.Close();
			}
		});
		// EffectiveManifestUrl prefers this variable over ManifestUrl. Because it is set for the
		// whole process, Dispose clears it again.
		Environment.SetEnvironmentVariable("KIT_MANIFEST_URL", baseUrl + "manifest.json");
	}

	public void Dispose() {
		Environment.SetEnvironmentVariable("KIT_MANIFEST_URL", null);
		listener.Close();
		Directory.Delete(work, true);
	}

	static void Write(string dir, string rel, string text) {
		Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, rel))!);
		File.WriteAllText(Path.Combine(dir, rel), text);
	}

	string PublishDir(string version, string appText) {
		var dir = Path.Combine(work, "publish-" + version);
		Write(dir, "App.dll", appText);
		Write(dir, "lib/Helper.dll", "helper");
		Write(dir, "runtime/core.dll", "core");
		Write(dir, "App.pdb", "symbols");
		// A shell script named after ExeName that writes its own arguments to Test.args beside
		// itself; RestartNowStartsTheNewVersion reads that file.
		Write(dir, "Test", "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
		return dir;
	}

	// 팩을 짓고 서명된 매니페스트를 서버 폴더에
	List<KitPack> Publish(string version, string appText = "app", string appId = "test", string minVersion = "", string privateKey = null) {
		// Every call rebuilds the publish folder for this version and writes the pack zips into
		// Server.
		var packs = KitRules.Load(Path.Combine(work, "packs.json")).Build(PublishDir(version, appText), Server);
		// The manifest is serialized once and signed as that exact text, then stored as a string
		// inside the wrapper, which is the shape KitManifest.Parse expects.
		var text = JsonSerializer.Serialize(new KitManifest { App = appId, Version = version, MinVersion = minVersion,
			Notes = ["개선"], Files = new() { Setup = new() { Name = "Setup.exe" } }, Packs = packs });
		File.WriteAllText(Path.Combine(Server, "manifest.json"),
			JsonSerializer.Serialize(new { manifest = text, signature = KitSign.Sign(text, privateKey ?? key.priv) }));
		return packs;
	}

	/// <summary>
	/// Creates only the empty version folder and, when link is true, the app link; no install.json
	/// is written.
	/// </summary>
	KitApp Install(string version, bool link = true) {
		var app = new KitApp { Id = "test", ExeName = "Test", InstallDir = Path.Combine(work, "install"),
			ManifestUrl = "https://updates.invalid/test/manifest.json", PublicKey = key.pub };
		Directory.CreateDirectory(app.VersionDir(version));
		if (link) KitLayout.PointAppTo(app, app.VersionDir(version));
		return app;
	}

	/// <summary>
	/// A one-hour interval and an always-on switch, so the tests drive each check through
	/// CheckNowAsync.
	/// </summary>
	static KitUpdater Updater(KitApp app, string version) => new(app, version, app.AppDir, TimeSpan.FromHours(1), () => true);

	static List<string> Entries(string zip) {
		using var za = ZipFile.OpenRead(zip);
		return [.. za.Entries.Select(e => e.FullName)];
	}

	[Theory]
	[InlineData("**", "a/b.txt", true)]
	[InlineData("runtime/**", @"runtime\x\y.dll", true)]
	[InlineData("runtime/**", "lib/runtime/y.dll", false)]
	[InlineData("*.pdb", "a/b/App.PDB", true)]
	[InlineData("App.???", "sub/App.dll", true)]
	[InlineData("App.?", "App.dll", false)]
	[InlineData("a.b", "axb", false)]
	public void RulePatterns(string pattern, string rel, bool matches) => Assert.Equal(matches, KitRules.Matches(pattern, rel));

	[Fact]
	public void BuildWritesOneContentAddressedPackARule() {
		var rules = KitRules.Load(Path.Combine(work, "packs.json"));
		Assert.True(rules.Skipped("sub/App.pdb"));
		Assert.Equal("runtime", rules.RuleOf("runtime/core.dll").Name);
		Assert.Equal("app", rules.RuleOf("App.dll").Name);

		var lines = new List<string>();
		// The trailing slash on the publish folder must not change the relative paths. Each pack
		// writes one line to the log.
		var packs = rules.Build(PublishDir("1.0.0", "app") + "/", Server, lines.Add);
		Assert.Equal(["runtime", "app"], packs.Select(p => p.Name));
		Assert.Equal(2, lines.Count);
		foreach (var p in packs) {
			// Zips are named after their own SHA-256, and Size is the length of the zip on disk.
			Assert.Equal("pack-" + p.Sha256 + ".zip", p.File);
			Assert.Equal(p.Sha256, KitSign.Sha256Hex(Path.Combine(Server, p.File)));
			Assert.Equal(new FileInfo(Path.Combine(Server, p.File)).Length, p.Size);
		}
		Assert.Equal("runtime", packs[0].Mount);
		Assert.Null(packs[1].Mount);
		// Entries of the mount pack are relative to the mount folder, and App.pdb is in neither
		// zip. The app entries are expected in ordinal order.
		Assert.Equal(["core.dll"], Entries(Path.Combine(Server, packs[0].File)));
		Assert.Equal(["App.dll", "Test", "lib/Helper.dll"], Entries(Path.Combine(Server, packs[1].File)));

		// Building the same input into another folder yields the same file names, so the zip bytes
		// do not depend on when or where they are built.
		var again = rules.Build(Path.Combine(work, "publish-1.0.0"), Path.Combine(work, "again"));
		Assert.Equal(packs.Select(p => p.File), again.Select(p => p.File));

		// Without the catch-all rule, files outside runtime match no pack, and Build throws
		// instead of leaving them out.
		rules.Packs.RemoveAt(1);
		Assert.Throws<InvalidDataException>(() => rules.Build(Path.Combine(work, "publish-1.0.0"), Path.Combine(work, "none")));
	}

	[Fact]
	public void SignAndVerify() {
		Assert.Equal(key.pub, KitSign.PublicOf(key.priv));
		var signature = KitSign.Sign("매니페스트", key.priv);
		Assert.True(KitSign.Verify("매니페스트", signature, key.pub));
		Assert.False(KitSign.Verify("매니페스트!", signature, key.pub));
		Assert.False(KitSign.Verify("매니페스트", signature, KitSign.NewKey().pub));
		// A signature that is not base64 makes Verify return false rather than throw.
		Assert.False(KitSign.Verify("매니페스트", "not base64", key.pub));

		var file = Path.Combine(work, "abc.txt");
		File.WriteAllText(file, "abc");
		const string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
		Assert.Equal(abc, KitSign.Sha256Hex(file));
		// The file overload and the stream overload of Sha256Hex must agree.
		Assert.Equal(abc, KitSign.Sha256Hex(new MemoryStream("abc"u8.ToArray())));
	}

	/// <summary>
	/// The first round downloads everything. The second round should request only the manifest and
	/// the changed app pack, because the runtime store is reused.
	/// </summary>
	[Fact]
	public async Task CheckNowPreparesTheNewVersionAndLaterOnlyTheChangedPack() {
		Publish("1.1.0");
		var app = Install("1.0.0");
		using var updater = Updater(app, "1.0.0");
		var states = new List<KitUpdateState>();
		updater.Changed += () => states.Add(updater.State);
		await updater.CheckNowAsync();

		Assert.Equal(KitUpdateState.Ready, updater.State);
		// Changed can fire repeatedly in one state while progress moves, so only the first two
		// distinct states are compared.
		Assert.Equal([KitUpdateState.Checking, KitUpdateState.Downloading], states.Distinct().Take(2));
		Assert.Equal("1.1.0", updater.NewVersion);
		Assert.Equal(["개선"], updater.NewNotes);
		// At Ready the progress counters must meet.
		Assert.Equal(updater.Progress.total, updater.Progress.done);
		Assert.Equal(app.VersionDir("1.1.0"), KitLayout.CurrentVersionDir(app));
		Assert.Equal("app", File.ReadAllText(Path.Combine(app.AppDir, "App.dll")));
		Assert.Equal("core", File.ReadAllText(Path.Combine(app.AppDir, "runtime", "core.dll")));
		Assert.False(File.Exists(Path.Combine(app.AppDir, "App.pdb")));
		Assert.Equal("1.1.0", KitLayout.InstalledVersion(app));

		// Index 1 is the app pack; only App.dll changes, so the runtime pack keeps its SHA-256 and
		// its store.
		var changed = Publish("1.2.0", "app 1.2")[1];
		lock (requests) requests.Clear();
		using var next = Updater(app, "1.1.0");
		await next.CheckNowAsync();
		Assert.Equal(KitUpdateState.Ready, next.State);
		// Helper.dll still comes from the newly downloaded app zip, because it belongs to the
		// changed pack.
		Assert.Equal(["manifest.json", changed.File], requests);
		Assert.Equal("app 1.2", File.ReadAllText(Path.Combine(app.AppDir, "App.dll")));
		Assert.Equal("helper", File.ReadAllText(Path.Combine(app.AppDir, "lib", "Helper.dll")));
		Assert.Equal("core", File.ReadAllText(Path.Combine(app.AppDir, "runtime", "core.dll")));
	}

	/// <summary>
	/// One updater is reused, so each check must replace the state and error left by the check
	/// before it.
	/// </summary>
	[Fact]
	public async Task CheckNowRefusesOrRedirectsWhatItCannotInstall() {
		var app = Install("1.0.0");
		using var updater = Updater(app, "1.0.0");

		// Signed with a fresh key, so the signature check fails before the app id is compared.
		Publish("1.1.0", privateKey: KitSign.NewKey().priv);
		await updater.CheckNowAsync();
		Assert.Equal((KitUpdateState.Failed, "업데이트 정보의 서명이 맞지 않아요."), (updater.State, updater.Error));

		Publish("1.1.0", appId: "other");
		await updater.CheckNowAsync();
		Assert.Equal((KitUpdateState.Failed, "다른 앱의 업데이트 정보예요."), (updater.State, updater.Error));

		// Not JSON at all, so Parse returns null and the updater reports that it could not read
		// the update information.
		File.WriteAllText(Path.Combine(Server, "manifest.json"), "<html>");
		await updater.CheckNowAsync();
		Assert.Equal((KitUpdateState.Failed, "업데이트 정보를 읽지 못했어요."), (updater.State, updater.Error));

		// Same version as the running one: UpToDate with no error.
		Publish("1.0.0");
		await updater.CheckNowAsync();
		Assert.Equal((KitUpdateState.UpToDate, null), (updater.State, updater.Error));

		// MinVersion 1.5.0 is above the running 1.0.0, so the updater asks for a reinstall instead
		// of building a folder. SetupUrl is the folder part of the manifest address plus
		// Setup.exe, and the app link stays on 1.0.0.
		Publish("2.0.0", minVersion: "1.5.0");
		await updater.CheckNowAsync();
		Assert.Equal(KitUpdateState.Reinstall, updater.State);
		Assert.Equal(baseUrl + "Setup.exe", updater.SetupUrl);
		Assert.Equal(app.VersionDir("1.0.0"), KitLayout.CurrentVersionDir(app));

		Publish("1.1.0");
		// All pack zips are overwritten after publishing. runtime comes first in the manifest, so
		// its hash mismatch is the one reported, and the build in the .part folder never replaces
		// the link.
		foreach (var zip in Directory.GetFiles(Server, "pack-*.zip")) File.WriteAllText(zip, "바뀐 팩");
		await updater.CheckNowAsync();
		Assert.Equal((KitUpdateState.Failed, "팩 runtime 이 매니페스트의 sha256 과 달라요."), (updater.State, updater.Error));
		Assert.Equal(app.VersionDir("1.0.0"), KitLayout.CurrentVersionDir(app));

		lock (requests) requests.Clear();
		// publish-2.0.0 is neither an app link nor under versions, so InstallRootOf returns null.
		// The updater must report NotInstalled without making a single request.
		using var outside = new KitUpdater(app, "1.0.0", Path.Combine(work, "publish-2.0.0"), TimeSpan.FromHours(1), () => true);
		await outside.CheckNowAsync();
		Assert.Equal(KitUpdateState.NotInstalled, outside.State);
		Assert.Empty(requests);
		// With the switch off, the state is already Off right after construction.
		Assert.Equal(KitUpdateState.Off, new KitUpdater(app, "1.0.0", app.AppDir, TimeSpan.FromHours(1), () => false).State);
	}

	/// <summary>
	/// Start must tidy the install folder and rewrite install.json before its first check. The test
	/// then turns the switch off and expects the updater to go quiet.
	/// </summary>
	[Fact]
	public async Task StartTidiesUpThenChecksWhileEnabled() {
		Publish("1.1.0");
		var app = Install("1.0.0");
		using (var first = Updater(app, "1.0.0")) await first.CheckNowAsync();
		// These extra version folders are neither the link target nor kept, so Cleanup should
		// delete them.
		Directory.CreateDirectory(app.VersionDir("0.9.0"));
		Directory.CreateDirectory(app.VersionDir("0.8.0"));
		// No kit-packs.json names "stale", so its store must go; the single real store is still
		// used by 1.1.0.
		var stale = Path.Combine(app.InstallDir, "packs", "stale");
		Directory.CreateDirectory(stale);
		var store = Directory.GetDirectories(Path.Combine(app.InstallDir, "packs")).Single(d => d != stale);
		// With install.json gone, the test expects it back with version 1.1.0 and a newly made
		// install id.
		File.Delete(Path.Combine(app.InstallDir, "install.json"));

		var enabled = true;
		var updater = new KitUpdater(app, "1.1.0", app.AppDir, TimeSpan.FromSeconds(1), () => enabled);
		var states = new List<KitUpdateState>();
		updater.Changed += () => { lock (states) states.Add(updater.State); };
		updater.Start();
		// Waits up to 100 × 200 ms = 20 s for install.json to reappear.
		for (var i = 0; i < 100 && KitLayout.InstalledVersion(app) == null; i++) await Task.Delay(200);
		Assert.Equal("1.1.0", KitLayout.InstalledVersion(app));
		Assert.NotNull(KitLayout.InstallId(app));
		// Only 1.0.0 and 1.1.0 may remain; 0.9.0 and 0.8.0 must be gone.
		Assert.Equal(["1.0.0", "1.1.0"], Directory.GetFileSystemEntries(app.VersionsDir).Select(Path.GetFileName).Order());
		Assert.True(Directory.Exists(store));
		Assert.False(Directory.Exists(stale));

		// 첫 확인은 시작 1분 뒤
		for (var i = 0; i < 150 && updater.State != KitUpdateState.UpToDate; i++) await Task.Delay(500);
		// The wait above allows up to 150 × 500 ms = 75 s, which covers the first check a minute
		// after start.
		Assert.Equal(KitUpdateState.UpToDate, updater.State);
		enabled = false;
		// With a one-second interval, Off is expected within 50 × 100 ms = 5 s.
		for (var i = 0; i < 50 && updater.State != KitUpdateState.Off; i++) await Task.Delay(100);
		Assert.Equal(KitUpdateState.Off, updater.State);
		updater.Dispose();
		var seen = states.Count;
		// 2.5 s spans more than two intervals, so any timer left running after Dispose would add a
		// state change.
		await Task.Delay(2500);
		Assert.Equal(seen, states.Count);
	}

	[Fact]
	public async Task RestartNowStartsTheNewVersion() {
		Publish("1.1.0");
		// app 링크 없이 버전 폴더에서 실행 중
		var app = Install("1.0.0", link: false);
		// Runs from the version folder itself, with a trailing slash and no app link, so
		// InstallRootOf goes through its versions branch.
		using var updater = new KitUpdater(app, "1.0.0", app.VersionDir("1.0.0") + "/", TimeSpan.FromHours(1), () => true);
		var shutdown = false;
		// Nothing is ready before a check, so RestartNow returns false.
		Assert.False(updater.RestartNow(() => shutdown = true));
		await updater.CheckNowAsync();
		var exe = Path.Combine(app.AppDir, "Test");
		// The script comes out of a zip, so the execute bit has to be set by hand before it can
		// run.
		File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);

		Assert.True(updater.RestartNow(() => shutdown = true, "--open x"));
		Assert.True(shutdown);
		for (var i = 0; i < 50 && !File.Exists(exe + ".args"); i++) await Task.Delay(100);
		await Task.Delay(100);
		// The new process gets --wait-pid with this process id, followed by the extra arguments.
		// The extra 100 ms delay gives the script time to finish writing.
		Assert.Equal($"--wait-pid {Environment.ProcessId} --open x", File.ReadAllText(exe + ".args").Trim());
	}
}
