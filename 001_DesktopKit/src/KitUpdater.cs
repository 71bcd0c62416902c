using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Win32;

namespace DesktopKit;

public enum KitUpdateState { NotInstalled, Off, Idle, Checking, Downloading, UpToDate, Ready, Reinstall, Failed }

// 자가 갱신 — 매니페스트(서명된 JSON)를 받아 바뀐 팩만 내려받고, 새 버전 폴더를 만들어 다시 시작할 때 갈아 끼워요
//  · 네트워크는 백그라운드, UI 는 상태만
public sealed class KitUpdater : IDisposable {
	readonly KitApp app;
	readonly string current;
	readonly TimeSpan every;
	readonly Func<bool> enabled;
	readonly Func<bool> usageStats;
	readonly string ownDir;
	readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(20) };
	readonly CancellationTokenSource stop = new();
	/// <summary>
	/// Only one check runs at a time; a second caller returns at once instead of waiting.
	/// </summary>
	readonly SemaphoreSlim gate = new(1, 1);                 // 수동 확인 + 자동 확인의 사이
	public const string InstallHeader = "X-Kit-Install";      // 매니페스트 요청 — install.json 의 익명 설치 id

	public KitUpdateState State { get; private set; }
	public string NewVersion { get; private set; }            // 창에 알릴 버전
	public string Error { get; private set; }
	public IReadOnlyList<string> NewNotes { get; private set; } = [];  // 새 버전의 개선들
	public DateTime? LastCheck { get; private set; }
	public (long done, long total) Progress { get; private set; }
	public string SetupUrl { get; private set; }              // 새로 설치해야 하는 갱신 — 새 설치본 주소
	public bool Installed { get; }                            // 앱의 설치 폴더에서 실행 중
	public event Action Changed;

	public KitUpdater(KitApp app, string currentVersion, string exeDir, TimeSpan every, Func<bool> enabled,
		Func<bool> usageStats = null) {
		this.app = app; current = currentVersion; this.every = every; this.enabled = enabled;
		this.usageStats = usageStats ?? (() => false);
		ownDir = KitLayout.ResolveVersionDir(exeDir);
		http.DefaultRequestHeaders.UserAgent.ParseAdd(app.Id + "/" + currentVersion);
		var root = KitLayout.InstallRootOf(exeDir);
		// Path case and trailing slashes are ignored so the same folder written differently still
		// counts as installed.
		Installed = root != null && string.Equals(Path.GetFullPath(root).TrimEnd('\\'), Path.GetFullPath(app.InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
		State = !Installed ? KitUpdateState.NotInstalled : (enabled() ? KitUpdateState.Idle : KitUpdateState.Off);
	}

	public void Start() {
		if (!Installed) return;
		_ = Task.Run(async () => {
			try {
				// Cleanup waits a few seconds, and the first network check about a minute, so
				// startup is not slowed.
				await Task.Delay(TimeSpan.FromSeconds(5), stop.Token);
				TidyUp();                                      // 네트워크보다 닦기부터
				await Task.Delay(TimeSpan.FromSeconds(55), stop.Token);
				while (!stop.IsCancellationRequested) {
					if (enabled()) await CheckNowAsync(stop.Token); else Set(KitUpdateState.Off);
					await Task.Delay(every, stop.Token);
				}
			} catch (OperationCanceledException) { }
		});
	}

	// 자취 닦기 — 지금 버전과 그 직전 버전은 지키기(롤백 겸용)
	void TidyUp() {
		try {
			string rollback = null;
			// The rollback kept is the highest version below the running one; if the own folder
			// name is not a version, none is kept.
			if (Directory.Exists(app.VersionsDir) && KitVersion.TryParse(Path.GetFileName(ownDir), out var mine))
				rollback = Directory.GetDirectories(app.VersionsDir)
					.Select(d => (path: d, ok: KitVersion.TryParse(Path.GetFileName(d), out var v), v))
					.Where(x => x.ok && x.v < mine).OrderByDescending(x => x.v).Select(x => x.path).FirstOrDefault();
			KitLayout.Cleanup(app, [ownDir, rollback]);
			// install.json 이 없거나 옛 버전이거나 설치 id 가 없으면 다시 씀
			var installed = KitLayout.InstalledVersion(app);
			if (installed == null || KitVersion.Newer(current, installed) || KitLayout.InstallId(app) == null)
				KitLayout.WriteInstallJson(app, installed != null && !KitVersion.Newer(current, installed) ? installed : current);
			// 제어판 표시 버전 — 지금 버전으로
			using var k = Registry.CurrentUser?.OpenSubKey(app.UninstallKey, true);
			// Only written when different, so an unchanged key is left alone.
			if (k != null && k.GetValue("DisplayVersion") as string != current) k.SetValue("DisplayVersion", current);
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
	}

	// 수동·자동 공용 — 이미 갈아낄 준비가 됐으면 아무 일도 안 해요
	public async Task CheckNowAsync(CancellationToken ct = default) {
		// Once Ready, the prepared version folder is left as is until restart.
		if (!Installed || State == KitUpdateState.Ready) return;
		// Zero timeout: if a check is already running, this call does nothing.
		if (!await gate.WaitAsync(0, ct)) return;
		try {
			Set(KitUpdateState.Checking);
			LastCheck = DateTime.Now;
			// 올린 직후에도 옛 버전으로 보이지 않게 캐시 없이
			var url = app.EffectiveManifestUrl;
			using var req = new HttpRequestMessage(HttpMethod.Get, url);
			req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
			// The install id is sent only when usage statistics are on and an id exists.
			if (usageStats()) { var install = KitLayout.InstallId(app); if (install != null) req.Headers.TryAddWithoutValidation(InstallHeader, install); }
			using var res = await http.SendAsync(req, ct);
			if (!res.IsSuccessStatusCode) { Fail($"업데이트 서버가 답하지 않았어요 ({(int)res.StatusCode})."); return; }
			var json = await res.Content.ReadAsStringAsync(ct);
			var m = KitManifest.Parse(json);
			if (m == null) { Fail("업데이트 정보를 읽지 못했어요."); return; }
			// 매니페스트가 이 앱의 것이고 이 앱의 키로 서명됐는지
			var lie = m.Check(app.Id, app.PublicKey);
			// A manifest for another app or with a bad signature is rejected before any of its
			// fields are used.
			if (lie != null) { Fail(lie); return; }
			if (!KitVersion.Newer(m.Version, current)) { Set(KitUpdateState.UpToDate); return; }
			NewVersion = m.Version;
			NewNotes = m.Notes;
			var baseUrl = KitApp.BaseOf(url);
			// 최소 버전보다 낮으면 — 새 설치본 안내
			if (m.MinVersion.Length > 0 && KitVersion.Newer(m.MinVersion, current)) {
				SetupUrl = m.Files.Setup is { } re ? baseUrl + re.Name : null;
				Set(KitUpdateState.Reinstall);
				return;
			}

			// 바뀐 팩만 내려받음 — 지금 버전 폴더에서 그대로 쓸 수 있는 것은 건너뜀
			var currentDir = KitLayout.CurrentVersionDir(app) ?? ownDir;
			var have = KitPacks.ReadRecord(currentDir);
			var need = m.Packs.Where(p => !KitPacks.Reusable(app, p, have, currentDir)).ToList();
			// Total is at least 1 so progress stays defined when every pack is reusable.
			Progress = (0, Math.Max(1, need.Sum(p => p.Size)));
			Set(KitUpdateState.Downloading);

			var done = 0L;
			var dir = app.VersionDir(m.Version);
			// All packs are passed in; the download callback only runs for those BuildAsync does
			// not reuse.
			await KitPacks.BuildAsync(app, dir, m.Packs, currentDir, async (p, path) => {
				using var r = await http.GetAsync(baseUrl + p.File, HttpCompletionOption.ResponseHeadersRead, ct);
				r.EnsureSuccessStatusCode();
				await using var src = await r.Content.ReadAsStreamAsync(ct);
				await using var dst = File.Create(path);
				var buf = new byte[81920]; int n;
				while ((n = await src.ReadAsync(buf, ct)) > 0) {
					await dst.WriteAsync(buf.AsMemory(0, n), ct);
					done += n;
					Progress = (done, Progress.total);
				}
				Changed?.Invoke();
			});
			// The app is repointed only after every pack is in place, and install.json follows, so
			// a failed download leaves the old version active.
			KitLayout.PointAppTo(app, dir);
			KitLayout.WriteInstallJson(app, m.Version);
			Set(KitUpdateState.Ready);    // 다시 시작하면 새 버전으로
		} catch (OperationCanceledException) when (ct.IsCancellationRequested) { Set(KitUpdateState.Idle); }
		catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
		{
			// A timeout from the 20-minute client limit comes as TaskCanceledException without the
			// token being cancelled, so it is reported as a slow server.
			Fail(e is TaskCanceledException ? "업데이트 서버가 제때 답하지 않았어요." : e.Message);
		} finally { gate.Release(); }
	}

	// 다시 시작 — 새 App 을 --wait-pid 로 이 프로세스가 닫힌 뒤 열게 하고, 인수를 그대로 넘겨 사용자의 명령을 잇음
	public bool RestartNow(Action shutdown, string args = null) {
		if (State != KitUpdateState.Ready) return false;
		var exe = Path.Combine(app.AppDir, app.ExeName);
		if (!File.Exists(exe)) return false;
		// The new process gets this process id so it waits until this one has exited before
		// starting.
		Process.Start(new ProcessStartInfo(exe, $"--wait-pid {Environment.ProcessId}" + (string.IsNullOrEmpty(args) ? "" : " " + args)) { UseShellExecute = false, WorkingDirectory = app.AppDir });
		shutdown();
		return true;
	}

	void Fail(string why) { Error = why; Set(KitUpdateState.Failed); }
	/// <summary>
	/// Any state other than Failed clears the previous error message.
	/// </summary>
	void Set(KitUpdateState s) { State = s; if (s != KitUpdateState.Failed) Error = null; Changed?.Invoke(); }

	public void Dispose() { stop.Cancel(); http.Dispose(); }
}
