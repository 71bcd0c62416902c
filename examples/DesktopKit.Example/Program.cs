/*
 * Runs one full update round on this machine. It builds packs from a publish folder, signs a
 * manifest with a fresh key pair and serves both from a loopback HTTP server. A KitUpdater
 * installed at 1.0.0 then updates itself to the given version, and the program prints each state
 * change and the files under the app link. The exit code is 2 for bad arguments, 0 when the
 * updater ends Ready and 1 otherwise.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DesktopKit;

// 배포 → 서명된 매니페스트 → 이 컴퓨터의 서버 → 설치본 1.0.0 의 자가 갱신
if (args.Length < 3 || !Directory.Exists(args[0]) || !File.Exists(args[1]) || !KitVersion.TryParse(args[2], out _)) {
	Console.Error.WriteLine("usage: DesktopKit.Example <publish-folder> <packs.json> <version>");
	return 2;
}

var work = Directory.CreateTempSubdirectory("kit-example-").FullName;
var server = Path.Combine(work, "server");
var (priv, pub) = KitSign.NewKey();
var packs = KitRules.Load(args[1]).Build(args[0], server, Console.WriteLine);
var text = JsonSerializer.Serialize(new KitManifest { App = "example", Version = args[2], Packs = packs });
File.WriteAllText(Path.Combine(server, "manifest.json"), JsonSerializer.Serialize(new { manifest = text, signature = KitSign.Sign(text, priv) }));

// Port 0 lets the OS pick a free port; the probe is stopped at once so HttpListener can bind that
// port.
var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
_ = Task.Run(async () => {
	while (listener.IsListening) {
		var ctx = await listener.GetContextAsync();
		// Only the last segment of the request path is kept, so every request maps to a file
		// directly in the server folder, and any other name gets 404.
		var file = Path.Combine(server, Path.GetFileName(ctx.Request.Url.AbsolutePath));
		if (File.Exists(file)) await ctx.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
		else ctx.Response.StatusCode = 404;
		ctx.Response.Close();
	}
});

var app = new KitApp { Id = "example", ExeName = "Example", InstallDir = Path.Combine(work, "install"),
	ManifestUrl = $"http://127.0.0.1:{port}/manifest.json", PublicKey = pub };
// Creates an empty 1.0.0 version folder and points the app link at it, so AppDir ends in "app" and
// KitLayout.InstallRootOf finds the install root.
Directory.CreateDirectory(app.VersionDir("1.0.0"));
KitLayout.PointAppTo(app, app.VersionDir("1.0.0"));

using var updater = new KitUpdater(app, "1.0.0", app.AppDir, TimeSpan.FromHours(1), () => true);
updater.Changed += () => Console.WriteLine($"상태: {updater.State} {updater.Progress.done}/{updater.Progress.total}");
await updater.CheckNowAsync();
Console.WriteLine($"끝: {updater.State} {updater.NewVersion} {updater.Error}");
foreach (var f in Directory.GetFiles(app.AppDir, "*", new EnumerationOptions { RecurseSubdirectories = true }))
	Console.WriteLine("  app/" + Path.GetRelativePath(app.AppDir, f));
return updater.State == KitUpdateState.Ready ? 0 : 1;
