/*
 * Serves a fixed set of VPN tools to an assistant over line-delimited JSON-RPC: RunAsync reads
 * lines and hands each to HandleLineAsync, which answers the handshake, the tool list and tool
 * calls. A tool call goes through Request, which checks the arguments and maps the tool to one
 * message and payload, and then to the injected call. The reply is shaped into text plus, for
 * newer protocol versions, structured content. The version agreed at initialize is the one piece
 * of state shared between calls, and it decides whether later results carry structured content.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLib;

// v2pnctl mcp. Speaks JSON-RPC 2.0 over standard input and output, one message per line.
// Every tool is one request to V2pn through the call this instance was given, so the program
// stays a client and the window stays the source of truth.

public sealed class V2pnControlMcp
{
    /// <summary>
    /// Newest first: the first entry is the default before any initialize and the fallback when a
    /// client asks for a version not in this list.
    /// </summary>
    public static readonly string[] ProtocolVersions = ["2025-11-25", "2025-06-18", "2025-03-26", "2024-11-05"];

    /// <summary>
    /// The static catalogue behind both tools/list and the name check in tools/call, so a tool
    /// missing here is refused before Request is reached. Only the schemas of v2pn_servers,
    /// v2pn_use_server, v2pn_set_mode, v2pn_set_route and v2pn_disconnect declare properties; the
    /// rest accept an empty object.
    /// </summary>
    private static readonly Tool[] All =
    [
        new(
            Name: "v2pn_status",
            Title: "V2pn status",
            Description:
                "Whether V2pn is connected now: the verdict, the server's name and country, Proxy or VPN mode, the route and the last check of the connection.",
            Schema: Schema(),
            ReadOnly: true,
            Destructive: false,
            Idempotent: true),
        new(
            Name: "v2pn_servers",
            Title: "V2pn servers",
            Description:
                "The servers V2pn has: id, name, country, last measured delay, favourite, which one is in use. No addresses.",
            Schema: Schema(("country", Text("Only servers of this country, a two-letter code such as DE."))),
            ReadOnly: true,
            Destructive: false,
            Idempotent: true),
        new(
            Name: "v2pn_subscriptions",
            Title: "V2pn subscriptions",
            Description:
                "The subscriptions: name, number of servers, last update and its result, expiry and traffic. No links.",
            Schema: Schema(),
            ReadOnly: true,
            Destructive: false,
            Idempotent: true),
        new(
            Name: "v2pn_diagnostics",
            Title: "V2pn diagnostics",
            Description:
                "V2pn's diagnostics report: versions, system, mode, the state of the core and of the last check. No addresses or links.",
            Schema: Schema(),
            ReadOnly: true,
            Destructive: false,
            Idempotent: true),
        new(
            Name: "v2pn_check_connection",
            Title: "Check the connection",
            Description: "Runs V2pn's check of the current connection again and returns the status with its result.",
            Schema: Schema(),
            ReadOnly: true,
            Destructive: false,
            Idempotent: true),
        new(
            Name: "v2pn_connect",
            Title: "Connect V2pn",
            Description:
                "Connects with the chosen server, mode and route, and waits for the check. Reverts after 60 seconds unless v2pn_confirm is called.",
            Schema: Schema(),
            ReadOnly: false,
            Destructive: false,
            Idempotent: true),
        new(
            Name: "v2pn_use_server",
            Title: "Choose a V2pn server",
            Description:
                "Chooses a server by its id or name (from v2pn_servers), or the fastest one, optionally of one country. A connected V2pn switches to it at once. Reverts after 60 seconds unless v2pn_confirm is called.",
            Schema: Schema(
                ("server", Text("The server's id or name.")),
                ("fastest", new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Test the servers and choose the quickest instead.",
                }),
                ("country", Text("With fastest: only servers of this country, a two-letter code such as DE."))),
            ReadOnly: false,
            Destructive: false,
            Idempotent: true),
        new(
            Name: "v2pn_set_mode",
            Title: "Set V2pn's mode",
            Description:
                "Proxy mode (programs that use the system proxy) or VPN mode (the whole computer). VPN mode may need the person to confirm administrator rights on the screen. Reverts after 60 seconds unless v2pn_confirm is called.",
            Schema: Schema(
                ("mode", Choice("proxy or vpn.", "proxy", "vpn"))),
            ReadOnly: false,
            Destructive: false,
            Idempotent: true),
        new(
            Name: "v2pn_set_route",
            Title: "Set V2pn's route",
            Description:
                "Which sites go through the server: ru-direct (Russian sites directly, the rest through the server), blocked-only (only blocked sites through the server) or all. Reverts after 60 seconds unless v2pn_confirm is called.",
            Schema: Schema(
                ("route", Choice("ru-direct, blocked-only or all.", "ru-direct", "blocked-only", "all"))),
            ReadOnly: false,
            Destructive: false,
            Idempotent: true),
        new(
            Name: "v2pn_disconnect",
            Title: "Disconnect V2pn",
            Description:
                "Disconnects V2pn. This may cut off your own network. Reverts after 60 seconds unless v2pn_confirm is called.",
            Schema: Schema(
                ("confirm", new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Set to true to release the block when the Kill Switch is enabled.",
                })),
            ReadOnly: false,
            Destructive: true,
            Idempotent: true),
        new(
            Name: "v2pn_confirm",
            Title: "Keep the last change",
            Description:
                "Keeps the last change made by these tools, so V2pn does not put it back. Call it once you have checked that the network still works.",
            Schema: Schema(),
            ReadOnly: false,
            Destructive: false,
            Idempotent: true),
    ];

    // The harness that calls a tool, answering the one protocol request it makes for that call.
    private readonly Func<string, JsonObject, Task<V2pnControlAnswer>> _call;
    /// <summary>
    /// Sent unchanged as serverInfo.version in the initialize answer.
    /// </summary>
    private readonly string _serverVersion;

    // The version actually negotiated: older clients are answered in their own protocol, not newer.
    private string _protocol;

    public V2pnControlMcp(Func<string, JsonObject, Task<V2pnControlAnswer>> call, string serverVersion)
    {
        _call = call;
        _serverVersion = serverVersion;
        // Starts at the newest version, so tool calls made before any initialize still get
        // structured content.
        _protocol = ProtocolVersions[0];
    }

    /// <summary>
    /// Builds a closed object schema: additionalProperties false tells the client that no names
    /// other than the given ones are accepted, and calling it with no pairs gives an empty
    /// properties object.
    /// </summary>
    private static JsonObject Schema(params (string, JsonObject)[] properties)
    {
        var props = new JsonObject();
        foreach (var (name, property) in properties)
        {
            props[name] = property;
        }

        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = props,
            ["additionalProperties"] = false,
        };
    }

    private static JsonObject Text(string description) => new()
    {
        ["type"] = "string",
        ["description"] = description,
    };

    /// <summary>
    /// Each value is wrapped as its own JsonValue to fill the enum array, so the client offers only
    /// these literal strings.
    /// </summary>
    private static JsonObject Choice(string description, params string[] values) => new()
    {
        ["type"] = "string",
        ["enum"] = new JsonArray(values.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()),
        ["description"] = description,
    };

    /// <summary>
    /// Builds a fresh array on every call; the schema is deep-cloned because a JsonNode can have
    /// only one parent, and attaching the static schema itself would tie it to the first list and
    /// make the next tools/list throw.
    /// </summary>
    public static JsonArray Tools() =>
        new(All.Select(t => (JsonNode)new JsonObject
        {
            ["name"] = t.Name,
            ["title"] = t.Title,
            ["description"] = t.Description,
            ["inputSchema"] = t.Schema.DeepClone(),
            ["annotations"] = new JsonObject
            {
                ["title"] = t.Title,
                ["readOnlyHint"] = t.ReadOnly,
                ["destructiveHint"] = t.Destructive,
                ["idempotentHint"] = t.Idempotent,
                ["openWorldHint"] = false,
            },
        }).ToArray());

    // Reads JSON-RPC lines until input closes, answering each one on its own line.
    public async Task RunAsync(TextReader input, TextWriter output, CancellationToken cancellationToken = default)
    {
        // The loop ends only when ReadLineAsync returns null at the end of input, or when the
        // token cancels the read.
        while (await input.ReadLineAsync(cancellationToken) is { } line)
        {
            // Blank or whitespace-only lines are skipped rather than reported as parse errors.
            if (line.Trim().Length == 0)
            {
                continue;
            }

            var answer = await HandleLineAsync(line);
            if (answer is not null)
            {
                await output.WriteLineAsync(answer);
                // Flushed after each answer so the client sees it at once instead of waiting for a
                // buffer to fill.
                await output.FlushAsync(cancellationToken);
            }
        }
    }

    // One JSON-RPC message in, the answer out (null for a notification, which has none).
    public async Task<string?> HandleLineAsync(string line)
    {
        JsonNode? parsed;
        try
        {
            // Malformed JSON gets the standard JSON-RPC parse error with a null id, because no id
            // can be read from it.
            parsed = JsonNode.Parse(line);
        }
        catch (System.Text.Json.JsonException)
        {
            return Error(null, -32700, "Parse error");
        }

        // Anything that is not an object with jsonrpc exactly "2.0", such as a batch array or a
        // bare number, is an invalid request, again with a null id.
        if (parsed is not JsonObject message || V2pnControlJson.String(message["jsonrpc"]) != "2.0")
        {
            return Error(null, -32600, "Invalid Request");
        }

        var method = V2pnControlJson.String(message["method"]);
        // Presence of the key decides, so an id sent as JSON null still counts as a request and is
        // echoed back as null.
        var hasId = message.ContainsKey("id");
        var id = message["id"];

        // A notification (no id) gets no answer, whatever it asks for.
        if (!hasId)
        {
            return null;
        }

        // Checked only after the notification test, so a notification without a method is silently
        // dropped instead of answered.
        if (method is null)
        {
            return Error(id, -32600, "Invalid Request");
        }

        // Missing or non-object params become an empty object, so the lookups below return null
        // instead of throwing.
        var parameters = message["params"] as JsonObject ?? new JsonObject();

        switch (method)
        {
            case "initialize":
                var asked = V2pnControlJson.String(parameters["protocolVersion"]);
                // Echoes the client's version when it is listed, otherwise offers the newest; the
                // choice is stored and read later by ToolResult.
                _protocol = asked is not null && ProtocolVersions.Contains(asked) ? asked : ProtocolVersions[0];
                return Result(id, new JsonObject
                {
                    ["protocolVersion"] = _protocol,
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                    ["serverInfo"] = new JsonObject
                    {
                        ["name"] = "v2pn",
                        ["title"] = "V2pn",
                        ["version"] = _serverVersion,
                    },
                    ["instructions"] =
                        "V2pn is the VPN client on this computer, and these tools read and change its connection. Disconnecting, or switching the server, the mode or the route, may cut off your own network, this conversation included. Every change reverts by itself after 60 seconds unless v2pn_confirm is called: after a change, check that you can still reach the network, then call v2pn_confirm. If you cannot reach it, do nothing and the connection comes back. Server addresses, subscription links and keys are never shown.",
                });
            case "ping":
                // Ping answers with an empty result object.
                return Result(id, []);
            case "tools/list":
                return Result(id, new JsonObject { ["tools"] = Tools() });
            case "tools/call":
                var name = V2pnControlJson.String(parameters["name"]);
                // Non-object arguments are treated like none, so Request then reports the first
                // required argument as missing.
                var arguments = parameters["arguments"] as JsonObject ?? new JsonObject();
                // An unknown tool name is a JSON-RPC invalid-params error, while bad arguments to
                // a known tool come back below as a normal result with isError true.
                if (name is null || All.All(t => t.Name != name))
                {
                    return Error(id, -32602, "Unknown tool: " + name);
                }

                return Result(id, await CallToolAsync(name, arguments));
            default:
                return Error(id, -32601, "Method not found: " + method);
        }
    }

    // Turns a tool and its arguments into the one request V2pn answers.
    public static (string Message, JsonObject Payload)? Request(string tool, JsonObject arguments, out string error)
    {
        // Set only on the null return paths; callers must read it only when the result is null.
        error = null!;
        var none = new JsonObject();
        // Every state-changing request carries confirmWithin 60, the revert window the tool
        // descriptions promise; read-only requests and v2pn_confirm send the empty payload
        // instead. Both objects are new on each call, so adding keys below never leaks between
        // calls.
        var holds = new JsonObject { ["confirmWithin"] = 60 };

        switch (tool)
        {
            case "v2pn_status":
                return ("status", none);
            case "v2pn_servers":
                // A country given but not valid is refused rather than ignored, so a bad filter
                // never widens into the full list.
                if (arguments["country"] is not null)
                {
                    var country = Country(arguments);
                    if (country is null)
                    {
                        error = "country must be a two-letter code such as DE.";
                        return null;
                    }

                    // The normalised code is sent, so " de " goes out as "DE".
                    none["country"] = country;
                }

                return ("servers", none);
            case "v2pn_subscriptions":
                return ("subs", none);
            case "v2pn_diagnostics":
                return ("diag", none);
            case "v2pn_check_connection":
                return ("check", none);
            case "v2pn_connect":
                return ("connect", holds);
            case "v2pn_disconnect":
                // Only a JSON true adds confirm; a missing value, false or a non-boolean leaves
                // the payload with confirmWithin alone.
                if (V2pnControlJson.Bool(arguments["confirm"]) == true)
                {
                    holds["confirm"] = true;
                }

                return ("disconnect", holds);
            case "v2pn_confirm":
                return ("confirm", none);
            case "v2pn_use_server":
                var fastest = V2pnControlJson.Bool(arguments["fastest"]) == true;
                var server = V2pnControlJson.String(arguments["server"])?.Trim();
                // Demands exactly one of the two: fastest true with a server "x" gives true ==
                // true, and no fastest with no server gives false == false, and both are refused;
                // a server of only spaces counts as absent after Trim.
                if (fastest == (server is not null and not ""))
                {
                    error = "Give either server (an id or a name from v2pn_servers) or fastest: true.";
                    return null;
                }

                if (fastest)
                {
                    holds["fastest"] = true;
                    // Country is read only together with fastest; alongside a named server it is
                    // ignored.
                    if (arguments["country"] is not null)
                    {
                        var country = Country(arguments);
                        if (country is null)
                        {
                            error = "country must be a two-letter code such as DE.";
                            return null;
                        }

                        holds["country"] = country;
                    }
                }
                else
                {
                    // The trimmed id or name is passed on as given; matching it to a server is
                    // left to the client.
                    holds["server"] = server;
                }

                return ("use", holds);
            case "v2pn_set_mode":
                var mode = V2pnControlJson.String(arguments["mode"]);
                if (mode is not ("proxy" or "vpn"))
                {
                    error = "mode must be proxy or vpn.";
                    return null;
                }

                holds["mode"] = mode;
                return ("mode", holds);
            case "v2pn_set_route":
                var route = V2pnControlJson.String(arguments["route"]);
                // The accepted names come from V2pnControlProtocol.Routes, so a route added there
                // is accepted here without changing this method.
                if (!V2pnControlProtocol.Routes.Any(r => r.Wire == route))
                {
                    error = "route must be ru-direct, blocked-only or all.";
                    return null;
                }

                holds["route"] = route;
                return ("route", holds);
            default:
                error = "Unknown tool: " + tool;
                return null;
        }
    }

    private async Task<JsonObject> CallToolAsync(string tool, JsonObject arguments)
    {
        // Argument errors become a tool result with isError true instead of a protocol error, so
        // the assistant can read the message and retry.
        var built = Request(tool, arguments, out var error);
        if (built is null)
        {
            return ToolResult(error, null, isError: true);
        }

        (string message, JsonObject payload) = built.Value;

        V2pnControlAnswer answer;
        try
        {
            // Any exception from the call, such as the client not running, is turned into an error
            // result, so one failed call never ends RunAsync.
            answer = await _call(message, payload);
        }
        catch (Exception ex)
        {
            return ToolResult("V2pn could not be reached: " + ex.Message, null, isError: true);
        }

        if (!answer.Ok)
        {
            // The client's own message and code are shown together, for example "text (code)".
            return ToolResult($"{answer.ErrorMessage} ({answer.ErrorCode})", null, isError: true);
        }

        var data = answer.Data;
        // For diagnostics the plain report string is shown as text when present; any other data is
        // indented JSON, and missing data becomes "{}".
        var text = message == "diag" && V2pnControlJson.String(data?["text"]) is { } report
            ? report
            : data?.ToJsonString(V2pnControlProtocol.Indented) ?? "{}";

        // An object is cloned because it still belongs to the answer; an array is wrapped under
        // the message name, so a servers array becomes {"servers": [...]}; a scalar or null gives
        // no structured content.
        var structured = data is JsonObject asObject
            ? (JsonObject)asObject.DeepClone()
            : data is JsonArray asArray
                ? new JsonObject { [message] = asArray.DeepClone() }
                : null;

        return ToolResult(text, structured, isError: false);
    }

    private JsonObject ToolResult(string text, JsonObject? structured, bool isError)
    {
        var result = new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = isError,
        };

        // The version strings share one fixed-width year-month-day shape, so ordinal comparison
        // orders them by age; the two oldest listed versions get text only.
        if (structured is not null && string.CompareOrdinal(_protocol, "2025-06-18") >= 0)
        {
            result["structuredContent"] = structured;
        }

        return result;
    }

    /// <summary>
    /// The id is cloned because it is still a child of the parsed request, and a node can belong to
    /// only one parent.
    /// </summary>
    private static string Result(JsonNode? id, JsonObject result) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = result }
            .ToJsonString(V2pnControlProtocol.Compact);

    private static string Error(JsonNode? id, int code, string message) =>
        new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        }.ToJsonString(V2pnControlProtocol.Compact);

    /// <summary>
    /// Trims and upper-cases, then requires exactly two letters A to Z: " de " becomes "DE", while
    /// "DEU", "D1" or a non-string value give null.
    /// </summary>
    private static string? Country(JsonObject arguments)
    {
        var raw = V2pnControlJson.String(arguments["country"])?.Trim().ToUpperInvariant();
        return raw is { Length: 2 } && raw.All(c => c is >= 'A' and <= 'Z') ? raw : null;
    }

    /// <summary>
    /// Holds what tools/list shows for one tool; the three flags become the read-only, destructive
    /// and idempotent hints.
    /// </summary>
    private sealed record Tool(
        string Name,
        string Title,
        string Description,
        JsonObject Schema,
        bool ReadOnly,
        bool Destructive,
        bool Idempotent);
}
