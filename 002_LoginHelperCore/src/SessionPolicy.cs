namespace LoginHelper.Core;

/// <summary>
/// 세션 연장의 순수 판단 로직.
/// 실제 타이머·페이지 조작은 UI 레이어가 맡고, 여기는 "무엇을 할지"만 계산한다.
/// </summary>
public static class SessionPolicy
{
    /// <summary>선택지는 5·10·15·20분. 기본 10분.</summary>
    public static readonly int[] IntervalChoices = { 5, 10, 15, 20 };
    public const int DefaultIntervalMinutes = 10;

    /// <summary>사용자가 이 시간보다 짧게 쉬었으면 Ping만 하고,
    /// 오래 쉬었다면 전체 새로고침을 한다.</summary>
    public static readonly TimeSpan IdleBeforeReload = TimeSpan.FromMinutes(3);

    /// <summary>백오프: 10초 → 30초 → 90초.</summary>
    public static readonly TimeSpan[] NetworkRetryDelays =
        { TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(90) };

    /// <param name="windowVisible">앱 창이 화면에 보이는 중인가</param>
    /// <param name="userIdle">사용자가 창 내부에서 마지막으로 조작한 뒤 흐른 시간</param>
    /// <param name="pageDirty">폼에 입력해 둔 값이 있는가 — 있으면 리로드하지 않는다</param>
    /// <param name="screenLocked">화면이 잠겨 있는가</param>
    /// <param name="pauseWhenLocked">화면 잠금 시 연장을 건너뛸지 설정</param>
    public static KeepAliveAction Decide(bool windowVisible, TimeSpan userIdle, bool pageDirty, bool screenLocked, bool pauseWhenLocked)
    {
        // The lock check comes first, so a paused locked screen skips even when the page has
        // unsaved input.
        if (screenLocked && pauseWhenLocked) return KeepAliveAction.Skip;
        // Unsaved form input never triggers a reload, even when the window is hidden.
        if (pageDirty) return KeepAliveAction.Ping;
        // A hidden window always reloads, whatever the idle time.
        if (!windowVisible) return KeepAliveAction.Reload;
        // An idle time of exactly 3 minutes already reloads.
        return userIdle < IdleBeforeReload ? KeepAliveAction.Ping : KeepAliveAction.Reload;
    }

    /// <summary>간격 값을 허용된 선택지에 맞춘다. 손상된 설정 파일이 있어도 폴링이 망가지지 않게.</summary>
    public static int NormalizeInterval(int minutes) =>
        IntervalChoices.Contains(minutes) ? minutes : DefaultIntervalMinutes;

    /// <summary>최종 주소가 로그인 화면이나 만료 페이지면 세션 만료로 본다.</summary>
    public static bool LooksExpired(SiteProfile profile, string finalUrl) =>
        profile.IsLoginPage(finalUrl) || profile.IsExpiredUrl(finalUrl);
}

public enum KeepAliveAction { Skip, Ping, Reload }
