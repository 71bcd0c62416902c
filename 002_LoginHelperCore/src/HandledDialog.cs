namespace LoginHelper.Core;

/// <summary>확인 창 1건 — 최근 표시용(경량 레코드)</summary>
public sealed record HandledDialog(DateTimeOffset At, DialogKind Kind, string Message, bool Accepted, bool Asked);
