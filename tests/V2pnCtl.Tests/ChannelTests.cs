/*
 * The rules of the control channel's ends: answers, requests, exit codes, addresses, the line
 * reader, and the MCP server's handling of one message.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ServiceLib;
using Xunit;

namespace V2pnCtl.Tests;

/// <summary>
/// Unit tests that drive ServiceLib's control-channel types inside the test process. Only
/// LinkReportsAChannelClosedWithoutAnAnswer opens a real Unix socket, and it does so in a temporary
/// folder that it deletes at the end.
/// </summary>
public class ChannelTests
{
    /// <summary>
    /// Parse is given 7 as the request id, and every row must come back as a failure that carries
    /// it. A missing v counts as version unknown, and so does a v one past long.MaxValue, which
    /// cannot be read as a long. A string "1" for v is not refused as a version mismatch. A string
    /// "true" for ok is not a success, though, and with no error object the reason falls back to
    /// "V2pn gave no reason."
    /// </summary>
    [Theory]
    [InlineData("[1]", "failed", "V2pn's answer is not a JSON object.")]
    [InlineData("not json", "failed", "V2pn's answer is not a JSON object.")]
    [InlineData("""{"v":2,"id":7,"ok":true}""", "version", "This v2pnctl speaks version 1 of the control channel and V2pn answered in version 2. Use the v2pnctl that came with this V2pn.")]
    [InlineData("""{"id":7,"ok":true}""", "version", "This v2pnctl speaks version 1 of the control channel and V2pn answered in version unknown. Use the v2pnctl that came with this V2pn.")]
    [InlineData("""{"v":9223372036854775808,"id":7,"ok":true}""", "version", "This v2pnctl speaks version 1 of the control channel and V2pn answered in version unknown. Use the v2pnctl that came with this V2pn.")]
    [InlineData("""{"v":1,"id":7,"ok":false,"error":{"code":"busy","message":"Busy."}}""", "busy", "Busy.")]
    [InlineData("""{"v":"1","id":7,"ok":"true"}""", "failed", "V2pn gave no reason.")]
    public void AnswerParseRefusesWhatIsNotASuccess(string line, string code, string message)
    {
        var answer = V2pnControlAnswer.Parse(line, 7);
        Assert.Equal(V2pnControlAnswer.Failure(7, code, message), answer);
    }

    [Fact]
    public void AnswerParseKeepsTheDataOfASuccess()
    {
        // The id expected is 3 but the line says 9. The success keeps V2pn's id, and ToJson
        // rebuilds the original line exactly, data included.
        var answer = V2pnControlAnswer.Parse("""{"v":1,"id":9,"ok":true,"data":{"verdict":"off"}}""", 3);
        Assert.True(answer.Ok);
        Assert.Equal(9, answer.Id);
        Assert.Equal("""{"v":1,"id":9,"ok":true,"data":{"verdict":"off"}}""", answer.ToJson().ToJsonString());
    }

    [Fact]
    public void RequestToLineWritesLangOnlyForRussian()
    {
        // The same args object is used in both requests. Only the second request passes a culture:
        // its name ru-RU is shortened to ru, and with no culture the lang key is left out. The
        // expected strings also fix the key order as v, id, cmd, args, src, lang.
        var args = new JsonObject { ["mode"] = "vpn" };
        Assert.Equal("""{"v":1,"id":4,"cmd":"mode","args":{"mode":"vpn"},"src":"cli"}""", new V2pnControlRequest(4, "mode", args, "cli").ToLine());
        Assert.Equal("""{"v":1,"id":5,"cmd":"mode","args":{"mode":"vpn"},"src":"mcp","lang":"ru"}""", new V2pnControlRequest(5, "mode", args, "mcp", "ru-RU").ToLine());
    }

    /// <summary>
    /// A success exits 0, needs_confirmation exits 2 and not_running exits 3. Disabled and
    /// forbidden share 4; both are refusals that come from V2pn's control setting. The version
    /// error gives 1.
    /// </summary>
    [Theory]
    [InlineData(true, null, 0)]
    [InlineData(false, "needs_confirmation", 2)]
    [InlineData(false, "not_running", 3)]
    [InlineData(false, "disabled", 4)]
    [InlineData(false, "forbidden", 4)]
    [InlineData(false, "version", 1)]
    public void ExitCodeFollowsTheErrorCode(bool ok, string? code, int exit)
    {
        // Only ok and the error code vary; the data is null and the message "x" plays no part in
        // the exit code.
        Assert.Equal(exit, V2pnControlProtocol.ExitCode(new V2pnControlAnswer(1, ok, null, code, "x")));
    }

    [Fact]
    public void AddressKeyIgnoresCaseAndTrailingSeparators()
    {
        // The trailing slash and the capital V must not change the key, which is 16 lowercase hex
        // digits. A folder whose name differs only by an added character must get a different key.
        var key = V2pnControlAddress.Key("/opt/V2pn/");
        Assert.Equal(key, V2pnControlAddress.Key("/opt/v2pn"));
        Assert.Matches("^[0-9a-f]{16}$", key);
        Assert.NotEqual(key, V2pnControlAddress.Key("/opt/v2pn2"));
    }

    [Fact]
    public void ResolveFolderPrefersTheChosenThenTheOneBesideThisBinary()
    {
        var folder = Directory.CreateTempSubdirectory("v2pnctl-").FullName;
        try
        {
            var exe = Path.Combine(folder, "V2pn.exe");
            // The choice is trimmed and its quotes are removed. missing.exe does not exist, so the
            // whole path is kept as the folder instead of being cut to its parent.
            Assert.Equal(Path.Combine(folder, "missing.exe"), V2pnControlAddress.ResolveFolder($" \"{folder}/missing.exe\" ", "/"));
            // This must run before V2pn.exe is written. With no choice, and no V2pn.exe in the
            // folder passed as the second argument, the result is a default path ending in
            // Programs/V2pn.
            Assert.EndsWith(Path.Combine("Programs", "V2pn"), V2pnControlAddress.ResolveFolder(null, folder));
            File.WriteAllText(exe, "");
            // Once the file exists, a path to it resolves to the folder that holds it.
            Assert.Equal(folder, V2pnControlAddress.ResolveFolder(exe, "/"));
            // An empty choice, or one that is only a pair of quotes, counts as no choice. The
            // folder holding V2pn.exe is taken instead.
            Assert.Equal(folder, V2pnControlAddress.ResolveFolder("", folder));
            Assert.Equal(folder, V2pnControlAddress.ResolveFolder(" \"\" ", folder));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task LinkReportsAChannelClosedWithoutAnAnswer()
    {
        var folder = Directory.CreateTempSubdirectory("v2pnctl-").FullName;
        var endpoint = V2pnControlEndpoint.For(folder);
        try
        {
            using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(endpoint.SocketPath!));
            listener.Listen();
            // Reads the request once and then disposes the client. The channel therefore closes
            // without any answer being written.
            var server = Task.Run(async () =>
            {
                using var client = await listener.AcceptAsync();
                await client.ReceiveAsync(new byte[4096]);
            });
            var started = false;
            // The callback records whether the link tried to start V2pn. It must not, because a
            // listener accepted the connection. The expected failure carries id 1.
            var answer = await new V2pnControlLink(endpoint, () => started = true).CallAsync("status", new(), "cli");
            // Awaiting the server task before the asserts makes any exception from it fail the
            // test, and ensures the accepted socket is disposed.
            await server;
            Assert.Equal(V2pnControlAnswer.Failure(1, "failed", "The exchange with V2pn failed: V2pn closed the channel without an answer."), answer);
            Assert.False(started);
        }
        finally
        {
            // Binding left a socket file at SocketPath, and it is deleted on its own before the
            // folder is removed.
            File.Delete(endpoint.SocketPath!);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>Hands out its bytes a few at a time, as a channel may.</summary>
    private sealed class Trickle(byte[] bytes, int step) : MemoryStream(bytes)
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            base.ReadAsync(buffer[..Math.Min(step, buffer.Length)], cancellationToken);
    }

    [Fact]
    public async Task LineReaderJoinsSplitLinesAndEndsCleanly()
    {
        // Each Cyrillic letter takes two UTF-8 bytes, so with step 3 the first read ends in the
        // middle of the second letter, yet the word must decode whole. The reader must also drop
        // the \r of \r\n, accept a bare \n, return a last line that has no newline, and then
        // return null at the end.
        var reader = new V2pnControlLineReader(new Trickle(Encoding.UTF8.GetBytes("первая\r\nsecond\nlast"), 3), 100);
        Assert.Equal("первая", await reader.ReadLineAsync(default));
        Assert.Equal("second", await reader.ReadLineAsync(default));
        Assert.Equal("last", await reader.ReadLineAsync(default));
        Assert.Null(await reader.ReadLineAsync(default));
    }

    [Fact]
    public async Task LineReaderRefusesALinePastTheLimit()
    {
        // With a limit of 100, the 40000-character line arrives in reads of 20000, so it passes
        // the limit before its newline is ever seen. The reader must throw in that case as well.
        var reader = new V2pnControlLineReader(new Trickle(Encoding.UTF8.GetBytes(new string('x', 40000) + "\n"), 20000), 100);
        await Assert.ThrowsAsync<InvalidDataException>(() => reader.ReadLineAsync(default));
        // 101 characters from a plain MemoryStream, one more than the limit of 100, must also be
        // refused.
        var single = new V2pnControlLineReader(new MemoryStream(Encoding.UTF8.GetBytes(new string('x', 101) + "\n")), 100);
        await Assert.ThrowsAsync<InvalidDataException>(() => single.ReadLineAsync(default));
    }

    /// <summary>
    /// The fake V2pn call records "command args-json" and always answers with a single server,
    /// de-1. "1.2.3" is the version that initialize reports in serverInfo.
    /// </summary>
    private static V2pnControlMcp Mcp(List<string> calls) => new((command, args) =>
    {
        calls.Add(command + " " + args.ToJsonString());
        return Task.FromResult(V2pnControlAnswer.Success(1, JsonNode.Parse("""[{"id":"de-1"}]""")));
    }, "1.2.3");

    /// <summary>
    /// The JSON-RPC codes used are -32700 for unparsable text, -32600 for a batch array, a jsonrpc
    /// other than 2.0, or a missing method, -32602 for an unknown tool and -32601 for an unknown
    /// method. The id is null where the request was refused as a whole, and echoed where it could
    /// be read. A tools/call without an id is a notification: it gets no reply (null) and is not
    /// run.
    /// </summary>
    [Theory]
    [InlineData("{", """{"jsonrpc":"2.0","id":null,"error":{"code":-32700,"message":"Parse error"}}""")]
    [InlineData("""[{"jsonrpc":"2.0","id":1,"method":"ping"}]""", """{"jsonrpc":"2.0","id":null,"error":{"code":-32600,"message":"Invalid Request"}}""")]
    [InlineData("""{"jsonrpc":"1.0","id":1,"method":"ping"}""", """{"jsonrpc":"2.0","id":null,"error":{"code":-32600,"message":"Invalid Request"}}""")]
    [InlineData("""{"jsonrpc":"2.0","id":1}""", """{"jsonrpc":"2.0","id":1,"error":{"code":-32600,"message":"Invalid Request"}}""")]
    [InlineData("""{"jsonrpc":"2.0","method":"tools/call","params":{"name":"v2pn_connect"}}""", null)]
    [InlineData("""{"jsonrpc":"2.0","id":"a","method":"tools/call","params":{"name":"v2pn_reboot"}}""", """{"jsonrpc":"2.0","id":"a","error":{"code":-32602,"message":"Unknown tool: v2pn_reboot"}}""")]
    [InlineData("""{"jsonrpc":"2.0","id":2,"method":"resources/list"}""", """{"jsonrpc":"2.0","id":2,"error":{"code":-32601,"message":"Method not found: resources/list"}}""")]
    [InlineData("""{"jsonrpc":"2.0","id":3,"method":"ping"}""", """{"jsonrpc":"2.0","id":3,"result":{}}""")]
    public async Task McpAnswersProtocolErrorsWithoutCallingV2pn(string line, string? expected)
    {
        var calls = new List<string>();
        // The empty list is the real check. None of these lines may reach V2pn, not even the
        // notification that names v2pn_connect.
        Assert.Equal(expected, await Mcp(calls).HandleLineAsync(line));
        Assert.Empty(calls);
    }

    [Theory]
    [InlineData("2024-11-05", "2024-11-05", false)]
    [InlineData("2025-06-18", "2025-06-18", true)]
    [InlineData("1999-01-01", "2025-11-25", true)]
    public async Task McpStructuredContentFollowsTheVersionChosenAtInitialize(string asked, string chosen, bool structured)
    {
        var calls = new List<string>();
        var mcp = Mcp(calls);
        // With $$, {{asked}} is the interpolation and single braces stay literal JSON. The space
        // before the last brace keeps "} from forming a }} closing delimiter.
        var init = JsonNode.Parse((await mcp.HandleLineAsync($$"""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"{{asked}}"} }"""))!)!;
        Assert.Equal(chosen, (string?)init["result"]!["protocolVersion"]);
        Assert.Equal("1.2.3", (string?)init["result"]!["serverInfo"]!["version"]);

        // The country " de " is trimmed and upper-cased before the call. Under the versions where
        // structured content is expected, the array answer is wrapped under a servers key, while
        // isError stays false in every row.
        var call = JsonNode.Parse((await mcp.HandleLineAsync("""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"v2pn_servers","arguments":{"country":" de "}}}"""))!)!["result"]!;
        Assert.Equal(["servers {\"country\":\"DE\"}"], calls);
        Assert.Equal(structured ? """{"servers":[{"id":"de-1"}]}""" : null, call["structuredContent"]?.ToJsonString());
        Assert.False((bool)call["isError"]!);
    }

    [Fact]
    public async Task McpListsEveryTool()
    {
        var list = JsonNode.Parse((await Mcp([]).HandleLineAsync("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}"""))!)!;
        var tools = list["result"]!["tools"]!.AsArray();
        // There are 11 tools in all. The route enum is sorted before the comparison, so only its
        // values matter, not their order in the schema.
        Assert.Equal(11, tools.Count);
        Assert.Equal(["all", "blocked-only", "ru-direct"], tools.Single(t => (string?)t!["name"] == "v2pn_set_route")!["inputSchema"]!["properties"]!["route"]!["enum"]!.AsArray().Select(v => (string?)v).Order());
    }

    /// <summary>
    /// Bad arguments come back as a normal result with isError true, with the message as the first
    /// content text, and V2pn is never called. Naming both a server and fastest is refused, and so
    /// is a blank server. A numeric country fails the two-letter check. VPN in upper case is
    /// refused as a mode, unlike on the command line. Arguments given as an array get the route
    /// message.
    /// </summary>
    [Theory]
    [InlineData("v2pn_servers", """{"country":"DEU"}""", "country must be a two-letter code such as DE.")]
    [InlineData("v2pn_use_server", """{"server":"Berlin","fastest":true}""", "Give either server (an id or a name from v2pn_servers) or fastest: true.")]
    [InlineData("v2pn_use_server", """{"server":"  "}""", "Give either server (an id or a name from v2pn_servers) or fastest: true.")]
    [InlineData("v2pn_use_server", """{"fastest":true,"country":1}""", "country must be a two-letter code such as DE.")]
    [InlineData("v2pn_set_mode", """{"mode":"VPN"}""", "mode must be proxy or vpn.")]
    [InlineData("v2pn_set_route", "[]", "route must be ru-direct, blocked-only or all.")]
    public async Task McpReportsArgumentErrorsAsToolErrors(string tool, string arguments, string error)
    {
        var calls = new List<string>();
        var answer = JsonNode.Parse((await Mcp(calls).HandleLineAsync($$"""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"{{tool}}","arguments":{{arguments}}} }"""))!)!["result"]!;
        Assert.True((bool)answer["isError"]!);
        Assert.Equal(error, (string?)answer["content"]![0]!["text"]);
        Assert.Empty(calls);
    }

    /// <summary>
    /// Each change tool puts confirmWithin 60 ahead of its own arguments, while confirm sends none.
    /// A country is upper-cased and kept only with fastest; next to a named server the invalid xx1
    /// is dropped, not refused. The server name is trimmed, and disconnect's confirm flag is not
    /// passed on.
    /// </summary>
    [Theory]
    [InlineData("v2pn_use_server", """{"fastest":true,"country":"nl"}""", "use {\"confirmWithin\":60,\"fastest\":true,\"country\":\"NL\"}")]
    [InlineData("v2pn_use_server", """{"server":" Berlin ","country":"xx1"}""", "use {\"confirmWithin\":60,\"server\":\"Berlin\"}")]
    [InlineData("v2pn_disconnect", """{"confirm":"true"}""", "disconnect {\"confirmWithin\":60}")]
    [InlineData("v2pn_set_route", """{"route":"all"}""", "route {\"confirmWithin\":60,\"route\":\"all\"}")]
    [InlineData("v2pn_confirm", "{}", "confirm {}")]
    public async Task McpToolsBecomeOneRequestEach(string tool, string arguments, string request)
    {
        var calls = new List<string>();
        await Mcp(calls).HandleLineAsync($$"""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"{{tool}}","arguments":{{arguments}}} }""");
        Assert.Equal([request], calls);
    }
}
