/*
 * Decides whether an automatic login may be tried now, and keeps the failure and attempt history
 * behind that decision. Callers call Check first, then RecordAttempt when they actually try, then
 * RecordFailure or RecordSuccess with the outcome. Check itself records nothing. A login is
 * blocked by missing credentials, a site lockout window, repeated failures, or too many attempts
 * in a sliding window.
 */
namespace LoginHelper.Core;

/// <summary>자동 로그인 반복 방지(판단 전용 순수 로직)</summary>
public sealed class LoginGuard
{
    public const int MaxConsecutiveFailures = 2;
    public const int MaxAttemptsPerWindow = 3;
    public static readonly TimeSpan AttemptWindow = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan LockoutWait = TimeSpan.FromMinutes(11);

    public int ConsecutiveFailures { get; private set; }
    public DateTimeOffset? LastSuccess { get; private set; }
    public string? LastFailureMessage { get; private set; }
    private DateTimeOffset? _lockedUntil;
    private readonly List<DateTimeOffset> _attempts = [];

    /// <summary>지금 로그인 시도를 해도 되는지</summary>
    public LoginBlock Check(bool hasCredentials, DateTimeOffset now)
    {
        if (!hasCredentials) return LoginBlock.NoCredentials;
        if (_lockedUntil is { } u && u > now) return LoginBlock.LockedOut;
        // An expired lockout does not clear this count. Only RecordSuccess or Reset lowers it, so
        // after two failures logins stay blocked until one of them is called.
        if (ConsecutiveFailures >= MaxConsecutiveFailures) return LoginBlock.Failed;
        // Drops attempts older than five minutes, but one exactly five minutes old still counts.
        // With attempts at 0:00, 0:02 and 0:04, a check at 0:05 is blocked and one just after 0:05
        // passes.
        _attempts.RemoveAll(a => now - a > AttemptWindow);
        if (_attempts.Count >= MaxAttemptsPerWindow) return LoginBlock.TooManyAttempts;
        return LoginBlock.None;
    }

    public void RecordAttempt(DateTimeOffset now) => _attempts.Add(now);

    /// <summary>로그인 실패 기록. lockout 이 true 면 <see cref="LockoutWait"/> 동안 시도를 막는다</summary>
    public void RecordFailure(string message, bool lockout, DateTimeOffset now)
    {
        ConsecutiveFailures++;
        LastFailureMessage = message;
        if (lockout) _lockedUntil = now + LockoutWait;
    }

    public void RecordSuccess(DateTimeOffset now)
    {
        ConsecutiveFailures = 0;
        LastFailureMessage = null;
        _lockedUntil = null;
        _attempts.Clear();
        LastSuccess = now;
    }

    /// <summary>
    /// Clears the same state as RecordSuccess but leaves LastSuccess as it was.
    /// </summary>
    public void Reset()
    {
        ConsecutiveFailures = 0;
        LastFailureMessage = null;
        _lockedUntil = null;
        _attempts.Clear();
    }

    public static string Describe(LoginBlock block) => block switch
    {
        LoginBlock.NoCredentials => "계정 정보가 없습니다. 설정에서 아이디와 비밀번호를 입력하세요.",
        LoginBlock.Failed => "로그인에 연속으로 실패해 자동 로그인을 멈췄습니다. 설정에서 비밀번호를 확인하세요.",
        LoginBlock.LockedOut => "사이트가 로그인을 잠시 막았습니다(5회 실패). 10분 뒤 다시 시도합니다.",
        LoginBlock.TooManyAttempts => "짧은 시간에 로그인을 여러 번 시도해 잠시 멈췄습니다.",
        _ => "",
    };
}

public enum LoginBlock { None, NoCredentials, Failed, LockedOut, TooManyAttempts }
