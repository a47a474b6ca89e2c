/*
 * Each job of v2pnctl, run as the built program against the stand-in V2pn (stubs/V2pn) in a
 * temporary instance folder of its own, where v2pnctl starts it as V2pn.exe.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace V2pnCtl.Tests;

/// <summary>
/// A temporary instance folder holding the stand-in V2pn, whose settings a test may change. The
/// stand-in that v2pnctl starts there is ended with the folder.
/// </summary>
public sealed class V2pnFolder : IDisposable
{
    private static readonly string Built = AppContext.BaseDirectory;

    /// <summary>
    /// A fresh temporary folder for each instance, so each test's V2pn gets its own control
    /// endpoint.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("v2pnctl-").FullName;

    public V2pnFolder(bool standIn = true, Action<JsonObject>? settings = null)
    {
        if (!standIn) return;
        foreach (var file in new[] { "V2pn.exe", "V2pn.dll", "V2pn.deps.json", "V2pn.runtimeconfig.json", "ServiceLib.dll", "v2pn.json" })
            File.Copy(Path.Combine(Built, file), Path.Combine(Folder, file));
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, "v2pn.json")))!.AsObject();
        settings?.Invoke(json);
        // The file is written back even when no settings callback was given; the values stay the
        // same but the JSON is compacted.
        File.WriteAllText(Path.Combine(Folder, "v2pn.json"), json.ToJsonString());
    }

    /// <summary>Runs v2pnctl with --instance pointing here unless told otherwise.</summary>
    public (int Code, string Out, string Error) Run(string args, string? lang = "en", string? input = null,
        bool instance = true, string? environmentInstance = null, string? locale = null)
    {
        var start = new ProcessStartInfo(Path.Combine(Built, "v2pnctl"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // --instance is added first, so the test's own args follow it. With instance false, only
        // V2PN_INSTANCE can name the folder.
        if (instance) { start.ArgumentList.Add("--instance"); start.ArgumentList.Add(Folder); }
        // Empty entries are removed, but no argument can contain a space, so multi-word values
        // cannot be passed this way.
        foreach (var arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) start.ArgumentList.Add(arg);
        // A null value leaves the variable out of the child's environment, so the parent's locale
        // cannot leak in. V2PN_LANG defaults to en, LANG and V2PN_INSTANCE default to unset, and
        // LC_ALL and LC_MESSAGES are always cleared.
        start.Environment["V2PN_LANG"] = lang;
        start.Environment["LANG"] = locale;
        start.Environment["LC_ALL"] = start.Environment["LC_MESSAGES"] = null;
        start.Environment["V2PN_INSTANCE"] = environmentInstance;
        using var process = Process.Start(start)!;
        // Both output streams start draining before input is written and before the wait, so a
        // full pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // A null input writes nothing. Closing stdin gives end of input, and after it the mcp test
        // expects exit 0.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // A run that hangs fails its test after one minute instead of stalling the whole suite.
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output.Result, error.Result);
    }

    public void Dispose()
    {
        // v2pnctl leaves V2pn.pid after starting V2pn, and that process is killed before its
        // folder is deleted. GetProcessById throws ArgumentException for a process that has
        // already exited, and that case is ignored.
        var pid = Path.Combine(Folder, "V2pn.pid");
        if (File.Exists(pid))
        {
            try { Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim())).Kill(); }
            catch (ArgumentException) { }
        }
        File.Delete(ServiceLib.V2pnControlEndpoint.For(Folder).SocketPath!);
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// End-to-end tests. Within one test the started V2pn keeps running between Run calls, so a change
/// made by one run (connect, mode, route) is seen by the next.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The status of a fresh V2pn with the default v2pn.json, ending in the newline that follows
    /// v2pnctl's output.
    /// </summary>
    private const string OffAtBerlin = "Off\nServer: Berlin (DE)\nMode: proxy\nRoute: Russian sites directly (ru-direct)\n";

    [Fact]
    public void HelpVersionAndABadArgumentNeedNoV2pn()
    {
        // With no V2pn in the folder, help, --version and a parse error must still succeed, since
        // none of them needs the channel.
        using var v2pn = new V2pnFolder(standIn: false);
        var help = v2pn.Run("help");
        Assert.Equal(0, help.Code);
        Assert.StartsWith("v2pnctl: control V2pn from a terminal or an AI assistant.", help.Out);
        Assert.StartsWith("v2pnctl: управление V2pn", v2pn.Run("--help", lang: "ru").Out);
        // With V2PN_LANG unset, a Russian LANG selects Russian.
        Assert.StartsWith("v2pnctl: управление V2pn", v2pn.Run("help", lang: null, locale: "ru_RU.UTF-8").Out);
        Assert.Matches(@"^v2pnctl \d+\.\d+", v2pn.Run("--version").Out);
        // A parse error gives exit 1, an empty stdout and the message on stderr.
        Assert.Equal((1, "", "--country needs a two-letter country code, such as DE.\n"), v2pn.Run("servers --country DEU"));
    }

    [Fact]
    public void StatusStartsV2pnExeWhenNothingListens()
    {
        using var v2pn = new V2pnFolder();
        // Nothing is listening at first, so v2pnctl starts V2pn.exe from the folder and still
        // answers this same call. V2pn.pid is left for Dispose.
        Assert.Equal((0, OffAtBerlin, ""), v2pn.Run("status"));
        Assert.True(File.Exists(Path.Combine(v2pn.Folder, "V2pn.pid")));
    }

    [Fact]
    public void AFolderWithoutV2pnExits3()
    {
        using var v2pn = new V2pnFolder(standIn: false);
        // Exit 3 is the code ExitCodeFollowsTheErrorCode gives not_running.
        Assert.Equal((3, "", $"V2pn is not running, and there is no V2pn to start in {v2pn.Folder}.\n"), v2pn.Run("status"));
    }

    [Fact]
    public void ServersListsAllOrOneCountry()
    {
        using var v2pn = new V2pnFolder();
        var all = v2pn.Run("servers").Out.Split('\n');
        // Six pieces: the header, four server rows, and the empty string after the final newline;
        // all[4] is therefore the fourth server.
        Assert.Equal(6, all.Length);
        Assert.Equal(">  DE       84 ms   *    Berlin     de-1", all[1]);
        Assert.Equal("   FI       failed  *    Helsinki   fi-1", all[4]);
        // Only Amsterdam is shown, so the DELAY column narrows from the width of "failed" to that
        // of "47 ms", FAV shrinks to its header, and no row carries the > mark of the active
        // server.
        Assert.Equal("   COUNTRY  DELAY  FAV  NAME       ID\n   NL       47 ms       Amsterdam  nl-1\n", v2pn.Run("servers --country nl").Out);
    }

    [Fact]
    public void SubsListsTheSubscriptions()
    {
        using var v2pn = new V2pnFolder();
        var subs = v2pn.Run("subs").Out.Split('\n');
        // The patterns let the day counts vary, because they are measured from the real clock
        // against the times stored in v2pn.json.
        Assert.Equal("NAME  SERVERS  UPDATED                    EXPIRES      TRAFFIC", subs[0]);
        Assert.Matches(@"^Home  3        \d+ days ago \(Ok\) +in \d+ days +1\.5 of 100 GB$", subs[1]);
        Assert.Matches(@"^Work  1        \d+ days ago \(Unreachable\) +- +-$", subs[2]);
    }

    [Fact]
    public void CheckMeasuresTheConnectedServer()
    {
        using var v2pn = new V2pnFolder();
        // Before connect there is nothing to measure. Afterwards the check reports Berlin's 84 ms,
        // stamped at that moment, hence "just now".
        Assert.StartsWith("V2pn is not connected", v2pn.Run("check").Out);
        v2pn.Run("connect");
        Assert.Contains("Check: Available, 84 ms, just now\n", v2pn.Run("check").Out);
    }

    [Fact]
    public void DiagNamesTheTunnelProfileOfTheRoute()
    {
        using var v2pn = new V2pnFolder();
        // The route set by one run is still in place for the next, and diag names the tunnel
        // profile that V2pnControlProtocol.Routes gives blocked-only.
        v2pn.Run("route blocked-only");
        Assert.Contains("Route: blocked-only, tunnel profile v2pn-blocked-only\n", v2pn.Run("diag").Out);
    }

    [Fact]
    public void OpenAnswersWithAMessage()
    {
        using var v2pn = new V2pnFolder();
        Assert.Equal((0, "This stand-in for V2pn has no window to show.\n", ""), v2pn.Run("open"));
    }

    [Fact]
    public void ConnectConnectsToTheChosenServer()
    {
        using var v2pn = new V2pnFolder();
        // connect prints its message and then the status. The check in it is the measurement taken
        // right after the change.
        Assert.Equal((0, "Connected to Berlin.\nConnected in proxy mode\nServer: Berlin (DE)\nMode: proxy\nRoute: Russian sites directly (ru-direct)\nCheck: Available, 84 ms, just now\n", ""),
            v2pn.Run("connect"));
    }

    [Fact]
    public void DisconnectUnderTheKillSwitchNeedsConfirm()
    {
        // The Kill Switch is set in v2pn.json before V2pn starts. A plain disconnect is refused
        // with exit 2 and the reason on stderr, and --confirm lets it through.
        using var v2pn = new V2pnFolder(settings: s => s["killSwitch"] = true);
        v2pn.Run("connect");
        var refused = v2pn.Run("disconnect");
        Assert.Equal(2, refused.Code);
        Assert.StartsWith("The Kill Switch is enabled", refused.Error);
        Assert.Equal((0, "Disconnected.\n" + OffAtBerlin, ""), v2pn.Run("disconnect --confirm"));
    }

    [Fact]
    public void UseChoosesByNameOrTheFastestOfACountry()
    {
        using var v2pn = new V2pnFolder();
        // A name matches regardless of case. --fastest takes the lowest delay among the DE servers
        // of v2pn.json, which is Frankfurt's rather than Berlin's 84 ms. An unknown name exits 1.
        Assert.StartsWith("Chose Amsterdam.\nOff\nServer: Amsterdam (NL)\n", v2pn.Run("use amsterdam").Out);
        Assert.StartsWith("Chose Frankfurt.\nOff\nServer: Frankfurt (DE)\n", v2pn.Run("use --fastest --country DE").Out);
        Assert.Equal((1, "", "V2pn has no server Oslo.\n"), v2pn.Run("use Oslo"));
    }

    [Fact]
    public void ModeSwitchesToVpn()
    {
        using var v2pn = new V2pnFolder();
        v2pn.Run("connect");
        // Once connected, the verdict follows the mode, so vpn gives "Connected in VPN mode".
        Assert.Contains("Connected in VPN mode\nServer: Berlin (DE)\nMode: VPN\n", v2pn.Run("mode vpn").Out);
    }

    [Fact]
    public void RouteChangesTheRoute()
    {
        using var v2pn = new V2pnFolder();
        Assert.Contains("Route: everything through the server (all)\n", v2pn.Run("route all").Out);
    }

    [Fact]
    public void ConfirmKeepsAChangeMadeWithConfirmWithin()
    {
        using var v2pn = new V2pnFolder();
        v2pn.Run("mode vpn --confirm-within 30");
        // The count is rounded up and status runs a moment after the change, so either 30 or 29
        // seconds may be left.
        Assert.Matches("Mode: VPN\n.*\nWaiting for \"v2pnctl confirm\": (30|29) s left, then V2pn puts the change back\n$", v2pn.Run("status").Out);
        Assert.StartsWith("The change is kept.\n", v2pn.Run("confirm").Out);
        // After confirm the waiting line is gone and VPN mode stays. V2pn was never connected
        // here, hence Off.
        Assert.Equal("Off\nServer: Berlin (DE)\nMode: VPN\nRoute: Russian sites directly (ru-direct)\n", v2pn.Run("status").Out);
    }

    [Fact]
    public void JsonPrintsTheAnswerAsItCame()
    {
        using var v2pn = new V2pnFolder();
        // Russian is asked for, but --json prints V2pn's answer untranslated, so the text is the
        // same as in English.
        var answer = JsonNode.Parse(v2pn.Run("status --json", lang: "ru").Out)!;
        Assert.Equal("""{"v":1,"id":1,"ok":true,"data":{"verdict":"off","server":{"id":"de-1","name":"Berlin","country":"DE"},"mode":"proxy","route":"ru-direct"}}""", answer.ToJsonString());
    }

    [Fact]
    public void InstanceComesFromTheOptionBeforeTheVariable()
    {
        using var v2pn = new V2pnFolder();
        using var empty = new V2pnFolder(standIn: false);
        // Without --instance, V2PN_INSTANCE names the folder. With both, the option wins, whether
        // the variable names an empty folder (still 0) or a working one (the empty folder still
        // exits 3).
        Assert.Equal((0, OffAtBerlin, ""), v2pn.Run("status", instance: false, environmentInstance: v2pn.Folder));
        Assert.Equal((0, OffAtBerlin, ""), v2pn.Run("status", environmentInstance: empty.Folder));
        Assert.Equal(3, empty.Run("status", environmentInstance: v2pn.Folder).Code);
    }

    [Fact]
    public void ControlTurnedOffExits4()
    {
        using var v2pn = new V2pnFolder(settings: s => s["control"] = "off");
        // With control off, even a read such as status is refused, with exit 4 and the message on
        // stderr.
        Assert.Equal((4, "", "Control from the command line and AI is turned off in V2pn's settings.\n"), v2pn.Run("status"));
    }

    [Fact]
    public void V2pnLangRuPrintsRussian()
    {
        using var v2pn = new V2pnFolder();
        Assert.Equal("Отключено\nСервер: Berlin (DE)\nРежим: прокси\nМаршрут: Российские сайты напрямую (ru-direct)\n", v2pn.Run("status", lang: "ru").Out);
    }

    [Fact]
    public void McpServesToolsThroughTheChannel()
    {
        using var v2pn = new V2pnFolder();
        // Four requests arrive on stdin, one per line. The last passes mode fast, which the
        // argument check refuses without V2pn being called.
        var (code, output, _) = v2pn.Run("mcp", lang: "ru", input: string.Join('\n',
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"v2pn_status"}}""",
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"v2pn_set_mode","arguments":{"mode":"fast"}}}"""));
        // TrimEnd drops the final newline, so Split yields exactly one element per answer. Each of
        // the four is a result, not a protocol error.
        var answers = output.TrimEnd('\n').Split('\n').Select(line => JsonNode.Parse(line)!["result"]!).ToArray();
        Assert.Equal(0, code);
        Assert.Equal("2025-06-18", (string?)answers[0]["protocolVersion"]);
        Assert.Equal(11, answers[1]["tools"]!.AsArray().Count);
        // structuredContent is present because the version asked for at initialize is one with
        // structured content.
        Assert.Equal("Berlin", (string?)answers[2]["structuredContent"]!["server"]!["name"]);
        Assert.Equal("mode must be proxy or vpn.", (string?)answers[3]["content"]![0]!["text"]);
        Assert.True((bool)answers[3]["isError"]!);
    }
}
