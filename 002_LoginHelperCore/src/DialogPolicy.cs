namespace LoginHelper.Core;

/// <summary>
/// 다이얼로그 자동 처리 정책(순수 로직).
/// </summary>
public sealed class DialogPolicy
{
    /// <summary>acceptAll | askAll</summary>
    public string Mode { get; set; } = "acceptAll";

    /// <summary>메시지에 들어 있으면 운영자에게 묻는 키워드 목록(AskKeywordsEnabled 일 때만 적용)</summary>
    public IReadOnlyList<string> AskKeywords { get; set; } = [];

    /// <summary>
    /// Without this flag, AskKeywords is ignored by both MatchesAskKeyword and
    /// EffectiveAskKeywords.
    /// </summary>
    public bool AskKeywordsEnabled { get; set; }

    /// <summary>자동 수락을 잠시 멈추는 끝 시각(없으면 null)</summary>
    public DateTimeOffset? PausedUntil { get; private set; }

    /// <summary>
    /// The end time is exclusive: when now equals PausedUntil, the pause is already over.
    /// </summary>
    public bool IsPaused(DateTimeOffset now) =>
        PausedUntil is { } until && until > now;

    public void Pause(DateTimeOffset now, TimeSpan duration) =>
        PausedUntil = now + duration;

    public void Resume() => PausedUntil = null;

    public DialogDecision Decide(DialogKind kind, string message, DateTimeOffset now)
    {
        // A pause outranks every other rule, so while paused every dialog is shown to the
        // operator, even in acceptAll mode.
        if (IsPaused(now)) return DialogDecision.Ask;
        if (Mode == "askAll") return DialogDecision.Ask;
        // 묻기 키워드는 종류와 상관없이 자동 수락보다 먼저 본다.
        if (MatchesAskKeyword(message)) return DialogDecision.Ask;
        if (kind is DialogKind.Confirm or DialogKind.BeforeUnload) return DialogDecision.AutoAccept;
        return DialogDecision.AutoAccept;
    }

    public bool MatchesAskKeyword(string message) =>
        AskKeywordsEnabled && AskKeywords.Any(k => k.Length > 0 && message.Contains(k, StringComparison.Ordinal));

    public IReadOnlyList<string> EffectiveAskKeywords =>
        AskKeywordsEnabled ? [.. AskKeywords.Where(k => k.Length > 0)] : [];

    /// <summary>설정 화면의 콤마/줄바꿈 구분 텍스트를 키워드 목록으로.</summary>
    public static IReadOnlyList<string> ParseKeywords(string text) =>
        [.. text.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct()];
}

/// <summary>페이지 스크립트 다이얼로그 종류</summary>
public enum DialogKind { Alert, Confirm, Prompt, BeforeUnload }

public enum DialogDecision { AutoAccept, Ask }
