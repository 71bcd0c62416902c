/*
 * Reads two saved copies of a notice list page, marks the posts of the earlier copy as seen, and
 * prints only the posts of the later copy that were not seen before.
 */
using LoginHelper.Core;

// 공지 게시판 감시 예제: 예전 목록과 새 목록을 비교해 새 글만 보인다.
if (args.Length < 3 || !File.Exists(args[0]) || !File.Exists(args[1]))
{
    Console.Error.WriteLine("usage: LoginHelperCore.Example <earlier.html> <later.html> <list-url>");
    return 2;
}

// Empty selectors and id pattern, the same settings the tests call Auto.
var settings = new NoticeBoardSettings { ListUrl = args[2], RowSelector = "", LinkSelector = "", IdPattern = "" };
var earlier = File.ReadAllText(args[0]);
var later = File.ReadAllText(args[1]);

var seen = new SeenSet();
seen.Seed(NoticeBoard.Parse(earlier, settings.ListUrl, settings).Select(p => p.Id));

Console.WriteLine(NoticeBoard.Describe(later, settings.ListUrl, settings));
var fresh = seen.Fresh(NoticeBoard.Parse(later, settings.ListUrl, settings), p => p.Id);
foreach (var post in fresh)
    Console.WriteLine($"새 글 {post.Id}: {post.Title} {post.Link} {post.Date}");
if (fresh.Count == 0)
    Console.WriteLine("새 글이 없습니다.");
return 0;
