/*
 * The rules of v2pnctl's command line and of its printed answers: Parse, Format, Language and
 * V2pnControlText.Plural.
 */
using System.Text.Json.Nodes;
using ServiceLib;
using Xunit;

namespace V2pnCtl.Tests;

/// <summary>
/// Pure tests of V2pnControlCli and V2pnControlText, with no process or socket involved. The fixed
/// Now makes relative times reproducible.
/// </summary>
public class CommandLineTests
{
    /// <summary>
    /// Every Format row is measured from this instant. The check stamped 90 seconds earlier prints
    /// as 1 min ago, and the Home subscription, updated 3 days and 1 hour before, prints as 3 days
    /// ago, so partial units are dropped.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each row must give exactly this message, which is the first problem found. A value joined
    /// with = to a flag that takes none is refused as an unknown option. 4 falls below the range of
    /// 5 to 3600. Of --confirm-within and --confirm, the one that comes first is reported. A name
    /// given together with --fastest is refused.
    /// </summary>
    [Theory]
    [InlineData("--instance", "--instance needs a folder.")]
    [InlineData("servers --country DEU", "--country needs a two-letter country code, such as DE.")]
    [InlineData("mode vpn --confirm-within 4", "--confirm-within needs a number of seconds from 5 to 3600.")]
    [InlineData("status --verbose", "Unknown option --verbose.")]
    [InlineData("disconnect --confirm=yes", "Unknown option --confirm.")]
    [InlineData("Stat", "Unknown command Stat. Run \"v2pnctl help\" for the list.")]
    [InlineData("status --confirm-within 30 --confirm", "--confirm-within goes only with connect, disconnect, use, mode and route.")]
    [InlineData("connect --confirm", "--confirm goes only with disconnect.")]
    [InlineData("servers --fastest", "--fastest goes only with use.")]
    [InlineData("use Berlin --country DE", "--country goes only with servers and use --fastest.")]
    [InlineData("servers DE", "servers takes no words; filter with --country XX.")]
    [InlineData("use", "use needs a server's name or id, or --fastest.")]
    [InlineData("use --fastest Berlin", "use needs a server's name or id, or --fastest.")]
    [InlineData("mode tunnel", "mode needs proxy or vpn.")]
    [InlineData("route everything", "route needs ru-direct, blocked-only or all.")]
    [InlineData("status now", "status takes no words.")]
    public void ParseRefusesWithTheFirstProblem(string args, string expected)
    {
        // Splitting on single spaces is enough here because no row quotes anything.
        var line = V2pnControlCli.Parse(args.Split(' '), out var error);
        Assert.Equal(expected, error);
        // Even when parsing fails, Parse returns a line rather than null, and its command is help.
        Assert.Equal("help", line!.Command);
    }

    /// <summary>
    /// No words, or --help after any command, give help. The command name, mode and route are
    /// matched without regard to case and stored in lower case. Options may come before the command
    /// and take a value after = or as the next word. Several words of a server name are joined with
    /// single spaces. The expected JSON also fixes the key order: fastest comes before country even
    /// though --country came first.
    /// </summary>
    [Theory]
    [InlineData("", "help", "{}", null, false)]
    [InlineData("connect --help", "help", "{}", null, false)]
    [InlineData("--version", "version", "{}", null, false)]
    [InlineData("--json STATUS --instance=/v2pn", "status", "{}", "/v2pn", true)]
    [InlineData("servers --country \" de\" --json", "servers", "{\"country\":\"DE\"}", null, true)]
    [InlineData("use --country nl --fastest", "use", "{\"fastest\":true,\"country\":\"NL\"}", null, false)]
    [InlineData("use Berlin North --confirm-within=60", "use", "{\"server\":\"Berlin North\",\"confirmWithin\":60}", null, false)]
    [InlineData("mode VPN", "mode", "{\"mode\":\"vpn\"}", null, false)]
    [InlineData("route ALL", "route", "{\"route\":\"all\"}", null, false)]
    [InlineData("--confirm disconnect --instance /v2pn", "disconnect", "{\"confirm\":true}", "/v2pn", false)]
    [InlineData("mcp", "mcp", "{}", null, false)]
    public void ParseBuildsTheRequest(string args, string command, string request, string? instance, bool json)
    {
        // A quoted value such as " de" is one argument; split on the spaces outside quotes.
        var argv = System.Text.RegularExpressions.Regex.Matches(args, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToList();
        var line = V2pnControlCli.Parse(argv, out var error);
        Assert.Null(error);
        // The line's own Args are passed into the expected record, because JsonObject compares by
        // reference and the record equality would otherwise fail. The content of Args is checked
        // as JSON text on the next line instead.
        Assert.Equal(new V2pnCtlCommandLine(command, line!.Args, instance, json), line);
        Assert.Equal(request, line.Args!.ToJsonString());
    }

    /// <summary>
    /// Each row gives the command, whether the text is Russian, the data and the output. In the
    /// status rows, English prints the raw state UnexpectedStatus while Russian spells out HTTP
    /// 503. An unknown route prints as none, and a missing mode prints as proxy. Traffic uses
    /// 2^30-byte gigabytes: 1610612736 bytes is 1.5 GB and 107374182400 bytes is 100 GB, with a
    /// decimal comma in Russian. An unreadable updated time prints as never, and a result of None
    /// adds nothing.
    /// </summary>
    public static TheoryData<string, bool, string, string> Layouts => new()
    {
        { "status", false, """{"verdict":"vpn-connected","server":{"name":"Berlin","country":"DE"},"mode":"vpn","route":"blocked-only","check":{"state":"UnexpectedStatus","httpStatus":503,"ms":120,"at":"2026-12-15T11:58:30Z"},"pendingConfirm":{"secondsLeft":42}}""",
            "Connected in VPN mode\nServer: Berlin (DE)\nMode: VPN\nRoute: only blocked sites through the server (blocked-only)\nCheck: UnexpectedStatus, 120 ms, 1 min ago\nWaiting for \"v2pnctl confirm\": 42 s left, then V2pn puts the change back" },
        { "status", true, """{"verdict":"vpn-connected","server":{"name":"Berlin","country":"DE"},"mode":"vpn","route":"blocked-only","check":{"state":"UnexpectedStatus","httpStatus":503,"ms":120,"at":"2026-12-15T11:58:30Z"},"pendingConfirm":{"secondsLeft":42}}""",
            "Подключено в режиме VPN\nСервер: Berlin (DE)\nРежим: VPN\nМаршрут: Только заблокированное (blocked-only)\nПроверка: проверочный сайт вернул HTTP 503, 120 мс, 1 мин назад\nЖдёт подтверждения (v2pnctl confirm): осталось 42 сек, потом V2pn вернёт как было" },
        { "status", false, """{"verdict":"core-failed","route":"custom-2"}""", "Off: the core did not start\nServer: none chosen\nMode: proxy\nRoute: none" },
        { "connect", false, """{"message":"Connected.","status":{"verdict":"off"}}""", "Connected.\nOff\nServer: none chosen\nMode: proxy\nRoute: none" },
        { "diag", false, """{"text":"report"}""", "report" },
        { "servers", false, """[{"id":"de-1","name":"Berlin","country":"DE","delayMs":84,"favorite":true,"active":true},{"id":"fi-1","name":"Helsinki","test":"failed"},{"id":"nl-1","name":"Amsterdam","country":"NL"}]""",
            "   COUNTRY  DELAY   FAV  NAME       ID\n>  DE       84 ms   *    Berlin     de-1\n   -        failed       Helsinki   fi-1\n   NL       -            Amsterdam  nl-1" },
        { "servers", true, """[{"id":"de-1","name":"Berlin","country":"DE","delayMs":84,"favorite":true,"active":true},{"id":"fi-1","name":"Helsinki","test":"failed"}]""",
            "   СТРАНА  ПИНГ        ИЗБР.  НАЗВАНИЕ  ID\n>  DE      84 мс       *      Berlin    de-1\n   -       нет ответа         Helsinki  fi-1" },
        { "servers", false, "[]", "No servers." },
        { "subs", false, """[{"name":"Home","servers":3,"updated":"2026-12-12T11:00:00Z","lastResult":"Ok","expires":"2026-12-16T23:00:00Z","trafficUsedBytes":1610612736,"trafficTotalBytes":107374182400},{"name":"Old","updated":"bad","lastResult":"None","expires":"2026-12-01T00:00:00Z","trafficUsedBytes":1073741824}]""",
            "NAME  SERVERS  UPDATED          EXPIRES    TRAFFIC\nHome  3        3 days ago (Ok)  in 1 days  1.5 of 100 GB\nOld   0        never            expired    1 GB used" },
        { "subs", true, """[{"name":"Home","servers":3,"updated":"2026-12-12T11:00:00Z","lastResult":"DeviceLimit","expires":"2026-12-20T13:00:00Z","trafficUsedBytes":1610612736,"trafficTotalBytes":107374182400},{"name":"Work","updated":"2026-12-15T09:00:00Z"}]""",
            "НАЗВАНИЕ  СЕРВЕРОВ  ОБНОВЛЕНА                      СРОК          ТРАФИК\nHome      3         3 дня назад (лимит устройств)  через 5 дней  1,5 из 100 ГБ\nWork      0         3 ч назад                      -             -" },
        { "subs", true, "[]", "Подписок нет." },
    };

    [Theory]
    [MemberData(nameof(Layouts))]
    public void FormatLaysOutEachAnswer(string command, bool ru, string data, string expected)
    {
        var answer = V2pnControlAnswer.Success(1, JsonNode.Parse(data));
        // ReplaceLineEndings lets the expected text use \n on every platform, and
        // V2pnControlText(ru) picks the language for each row.
        Assert.Equal(expected, V2pnControlCli.Format(command, answer, Now, new V2pnControlText(ru)).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void FormatPrintsAFailuresMessageThenItsCode()
    {
        // A failure prints its message alone; only when the message is null is the code printed
        // instead.
        Assert.Equal("No such server.", V2pnControlCli.Format("use", V2pnControlAnswer.Failure(1, "unknown", "No such server."), Now));
        Assert.Equal("unknown", V2pnControlCli.Format("use", new V2pnControlAnswer(1, false, null, "unknown", null), Now));
    }

    /// <summary>
    /// V2PN_LANG comes first; it is trimmed and read without regard to case, and a blank value
    /// counts as unset. On Windows the ui value wins over a Russian LC_ALL. Elsewhere ui is
    /// ignored, and LC_ALL, LC_MESSAGES and LANG are read in that order, with blank ones skipped
    /// and the first set one deciding, so an English LC_ALL beats a Russian LC_MESSAGES.
    /// </summary>
    [Theory]
    [InlineData(" RU ", false, 0, "en_US", null, null, true, true)]
    [InlineData("  ", true, 0x419, null, null, null, true, true)]
    [InlineData(null, true, 0x819, null, null, null, false, false)]
    [InlineData(null, true, 0x409, "ru_RU.UTF-8", null, null, true, false)]
    [InlineData(null, false, 0x419, null, null, null, true, false)]
    [InlineData(null, false, 0, " ", "ru_RU.UTF-8", "en_US.UTF-8", true, true)]
    [InlineData(null, false, 0, "en_GB.UTF-8", "ru_RU.UTF-8", null, true, false)]
    [InlineData(null, false, 0, null, null, "ru_RU.UTF-8", true, true)]
    public void LanguageFollowsV2pnLangThenTheSystem(string? v2pnLang, bool windows, int ui, string? lcAll,
        string? lcMessages, string? lang, bool cyrillic, bool ru)
    {
        Assert.Equal(ru, V2pnControlCli.Language(v2pnLang, windows, ui, lcAll, lcMessages, lang, cyrillic).Ru);
    }

    /// <summary>
    /// 1, 21 and -1 take the first form, but 11 does not. 3 and 104 take the second form, but 12
    /// does not. 5, 11, 12 and 0 take the third.
    /// </summary>
    [Theory]
    [InlineData(1, "день")]
    [InlineData(21, "день")]
    [InlineData(-1, "день")]
    [InlineData(11, "дней")]
    [InlineData(3, "дня")]
    [InlineData(104, "дня")]
    [InlineData(12, "дней")]
    [InlineData(5, "дней")]
    [InlineData(0, "дней")]
    public void PluralPicksTheRussianForm(long n, string expected)
    {
        Assert.Equal(expected, V2pnControlText.Plural(n, "день", "дня", "дней"));
    }
}
