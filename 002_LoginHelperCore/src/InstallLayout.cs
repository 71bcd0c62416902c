namespace LoginHelper.Core;

/// <summary>설치본 구조(Velopack) 경로 규칙</summary>
public static class InstallLayout
{
    /// <summary>exe 가 있는 폴더가 Velopack &lt;root&gt;\current 면 root 반환, 아니면 null</summary>
    public static string? VelopackRootOf(string exeDir, Func<string, bool> fileExists)
    {
        var dir = Trim(exeDir);
        // Only an exe folder named "current" (case ignored, trailing slash trimmed) can belong to
        // an install root.
        if (!string.Equals(Path.GetFileName(dir), "current", StringComparison.OrdinalIgnoreCase))
            return null;
        var root = Path.GetDirectoryName(dir);
        return root != null && IsVelopackRoot(root, fileExists) ? root : null;
    }

    /// <summary>Velopack 설치본 확인 — Update.exe + current\sq.version</summary>
    public static bool IsVelopackRoot(string root, Func<string, bool> fileExists) =>
        fileExists(Path.Combine(root, "Update.exe"))
        && fileExists(Path.Combine(root, "current", "sq.version"));

    public static string StableExe(string installRoot, string exeName) =>
        Path.Combine(Trim(installRoot), "app", exeName);

    /// <summary>경로가 루트(또는 그 하위)인지 — 대소문자 무시</summary>
    public static bool IsUnder(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Quotes are stripped so a quoted command path still compares equal to the root.
        var p = Trim(Unquote(path));
        var r = Trim(root);
        return p.Equals(r, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>명령줄 문자열이 폴더를 가리키는지 — exe 경로만 비교(인수는 무시)</summary>
    public static bool CommandPointsInto(string command, string root) =>
        command is { Length: > 0 } && IsUnder(ExeOfCommand(command), root);

    /// <summary>명령줄에서 exe 경로만 뽑는다 — 선두 따옴표 처리 포함</summary>
    public static string ExeOfCommand(string command)
    {
        var t = command.Trim();
        if (t.StartsWith('"'))
        {
            var end = t.IndexOf('"', 1);
            // Without a closing quote, the whole text minus its quotes is used.
            return end > 0 ? t[1..end] : t.Trim('"');
        }
        // For an unquoted path, the text is cut after the first ".exe"; "C:\a\b.exe -x" gives
        // "C:\a\b.exe". A path with spaces before ".exe" stays whole.
        var i = t.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return i > 0 ? t[..(i + 4)] : t;
    }

    /// <summary>마지막 시도로부터 20시간이 지났으면 다시 — null(기록 없음)은 바로</summary>
    public static bool MigrationDue(DateTimeOffset? lastTried, DateTimeOffset now) =>
        lastTried is not { } t || now - t >= TimeSpan.FromHours(20);

    private static string Trim(string path) => path.Trim().TrimEnd('\\', '/');
    private static string Unquote(string path) => path.Trim().Trim('"');
}
