namespace LoginHelper.Core;

/// <summary>사이트 게시판 새 글 전용 알림(설정)</summary>
public sealed record NoticeBoardSettings
{
    public bool Enabled { get; init; } = true;

    /// <summary>목록 URL</summary>
    public string ListUrl { get; init; } = "";

    /// <summary>
    /// CSS selectors applied to the list page; LinkSelector by default keeps only links whose href
    /// contains act=view.
    /// </summary>
    public string RowSelector { get; init; } = ".bbs_list tbody tr";
    public string LinkSelector { get; init; } = "a[href*='act=view']";

    /// <summary>게시물 id 추출 정규식 — 첫 캡처 그룹이 id</summary>
    public string IdPattern { get; init; } = @"[?&]idx=(\d+)";
}

/// <summary>새 글 1건</summary>
public sealed record NoticePost(string Id, string Title, string Link, string Date);
