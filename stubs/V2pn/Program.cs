/*
 * A stand-in for the V2pn program, the desktop VPN client that v2pnctl controls and that is not
 * rebuilt here. It listens on the control channel of its own folder and answers each request line
 * from the servers, subscriptions and settings in v2pn.json beside it, keeping in memory what
 * changes: connected or not, the server, mode, route, the last check and a change waiting for
 * confirmation. It has no window, no network and no tunnel.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using ServiceLib;

namespace V2pn;

internal static class Program
{
    /// <summary>What a change with confirmWithin can put back.</summary>
    private sealed record State(bool Connected, string? Server, string Mode, string Route);

    private sealed record Pending(State Before, DateTime Deadline);

    /// <summary>Every request is answered under this lock, and so is the revert of a change.</summary>
    private static readonly object Gate = new();
    private static JsonObject s_settings = new();
    private static State s_state = new(false, null, "proxy", "ru-direct");
    private static JsonObject? s_check;
    private static Pending? s_pending;

    private static async Task Main()
    {
        var folder = AppContext.BaseDirectory;
        s_settings = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "v2pn.json")))!.AsObject();
        s_state = new State(false, Text(s_settings["server"]), Text(s_settings["mode"]) ?? "proxy", Text(s_settings["route"]) ?? "ru-direct");

        // A socket file left by an earlier run that ended without removing it is stale.
        var path = V2pnControlEndpoint.For(folder).SocketPath!;
        File.Delete(path);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        while (true)
        {
            _ = ServeAsync(await listener.AcceptAsync());
        }
    }

    /// <summary>One request line in, one answer line out, per connection.</summary>
    private static async Task ServeAsync(Socket client)
    {
        await using var stream = new NetworkStream(client, ownsSocket: true);
        var line = await new V2pnControlLineReader(stream, 1024 * 1024).ReadLineAsync(CancellationToken.None);
        if (JsonNode.Parse(line ?? "null") is not JsonObject request) return;
        V2pnControlAnswer answer;
        lock (Gate)
        {
            answer = Answer(V2pnControlJson.Long(request["id"]) ?? 0, Text(request["cmd"]) ?? "", request["args"] as JsonObject ?? new());
        }
        await V2pnControlLineReader.WriteLineAsync(stream, answer.ToJson().ToJsonString(V2pnControlProtocol.Compact), CancellationToken.None);
    }

    private static V2pnControlAnswer Answer(long id, string command, JsonObject args)
    {
        var control = Text(s_settings["control"]);
        if (control == "off")
            return V2pnControlAnswer.Failure(id, "disabled", "Control from the command line and AI is turned off in V2pn's settings.");
        if (control == "read" && V2pnControlProtocol.ControlCommands.Contains(command))
            return V2pnControlAnswer.Failure(id, "forbidden", "V2pn's settings allow reading only, not changes.");

        switch (command)
        {
            case "status":
                return V2pnControlAnswer.Success(id, Status());
            case "servers":
                return V2pnControlAnswer.Success(id, new JsonArray(Servers(Text(args["country"]))
                    .Select(s =>
                    {
                        var row = s.DeepClone().AsObject();
                        row["active"] = Text(s["id"]) == s_state.Server;
                        return (JsonNode)row;
                    }).ToArray()));
            case "subs":
                return V2pnControlAnswer.Success(id, s_settings["subs"]?.DeepClone() ?? new JsonArray());
            case "check":
                Check();
                return Changed(id, s_state.Connected ? "Checked the connection again." : "V2pn is not connected, so there is nothing to check.");
            case "diag":
                return V2pnControlAnswer.Success(id, new JsonObject { ["text"] = Report() });
            case "open":
                return V2pnControlAnswer.Success(id, new JsonObject { ["message"] = "This stand-in for V2pn has no window to show." });
            case "confirm":
                var kept = s_pending is null ? "No change is waiting for confirmation." : "The change is kept.";
                s_pending = null;
                return Changed(id, kept);
        }

        var before = s_state;
        string message;
        switch (command)
        {
            case "connect":
                if (Find(before.Server) is not { } chosen)
                    return V2pnControlAnswer.Failure(id, "no_server", "Choose a server first.");
                s_state = before with { Connected = true };
                message = $"Connected to {Text(chosen["name"])}.";
                break;
            case "disconnect":
                if (V2pnControlJson.Bool(s_settings["killSwitch"]) == true && V2pnControlJson.Bool(args["confirm"]) != true)
                    return V2pnControlAnswer.Failure(id, "needs_confirmation",
                        "The Kill Switch is enabled: disconnecting needs a confirmation (v2pnctl disconnect --confirm).");
                s_state = before with { Connected = false };
                message = "Disconnected.";
                break;
            case "use":
                var wanted = Text(args["server"]);
                var server = V2pnControlJson.Bool(args["fastest"]) == true
                    ? Servers(Text(args["country"])).Where(s => V2pnControlJson.Long(s["delayMs"]) is not null)
                        .MinBy(s => V2pnControlJson.Long(s["delayMs"]))
                    : Servers().FirstOrDefault(s => Text(s["id"]) == wanted
                        || string.Equals(Text(s["name"]), wanted, StringComparison.OrdinalIgnoreCase));
                if (server is null)
                    return V2pnControlAnswer.Failure(id, "unknown_server", wanted is null
                        ? "No server answered the test." : $"V2pn has no server {wanted}.");
                s_state = before with { Server = Text(server["id"]) };
                message = $"Chose {Text(server["name"])}.";
                break;
            case "mode":
                s_state = before with { Mode = Text(args["mode"]) ?? before.Mode };
                message = $"Mode: {s_state.Mode}.";
                break;
            case "route":
                s_state = before with { Route = Text(args["route"]) ?? before.Route };
                message = $"Route: {s_state.Route}.";
                break;
            default:
                return V2pnControlAnswer.Failure(id, "unknown_command", $"V2pn does not know the command {command}.");
        }

        Check();
        if (V2pnControlJson.Long(args["confirmWithin"]) is { } seconds)
        {
            // A change made while another waits puts back the state before the first one.
            var pending = s_pending = new Pending(s_pending?.Before ?? before, DateTime.UtcNow.AddSeconds(seconds));
            _ = RevertAsync(pending);
        }
        return Changed(id, message);
    }

    /// <summary>Puts the state back when the time of a change runs out unconfirmed.</summary>
    private static async Task RevertAsync(Pending pending)
    {
        await Task.Delay(pending.Deadline - DateTime.UtcNow);
        lock (Gate)
        {
            if (s_pending != pending) return;
            s_state = pending.Before;
            s_pending = null;
            Check();
        }
    }

    /// <summary>The check of the connection: the active server's delay while connected.</summary>
    private static void Check()
    {
        var ms = V2pnControlJson.Long(Find(s_state.Server)?["delayMs"]);
        s_check = !s_state.Connected ? null : new JsonObject
        {
            ["state"] = ms is null ? "NoResponse" : "Available",
            ["ms"] = ms,
            ["at"] = DateTime.UtcNow.ToString("O"),
        };
    }

    private static V2pnControlAnswer Changed(long id, string message) =>
        V2pnControlAnswer.Success(id, new JsonObject { ["message"] = message, ["status"] = Status() });

    private static JsonObject Status()
    {
        var server = Find(s_state.Server);
        var status = new JsonObject
        {
            ["verdict"] = !s_state.Connected ? "off"
                : Text(s_check?["state"]) != "Available" ? "check-problem"
                : s_state.Mode == "vpn" ? "vpn-connected" : "proxy-connected",
            ["server"] = server is null ? null : new JsonObject
            {
                ["id"] = Text(server["id"]), ["name"] = Text(server["name"]), ["country"] = Text(server["country"]),
            },
            ["mode"] = s_state.Mode,
            ["route"] = s_state.Route,
        };
        if (s_check is not null) status["check"] = s_check.DeepClone();
        if (s_pending is not null)
            status["pendingConfirm"] = new JsonObject { ["secondsLeft"] = (long)Math.Ceiling((s_pending.Deadline - DateTime.UtcNow).TotalSeconds) };
        return status;
    }

    /// <summary>The diagnostics report, made from the state; it names the route's tunnel profile.</summary>
    private static string Report()
    {
        var server = Find(s_state.Server);
        var tunnel = V2pnControlProtocol.Routes.FirstOrDefault(r => r.Wire == s_state.Route).Tunnel ?? "none";
        return string.Join('\n',
            "V2pn diagnostics (the stand-in V2pn: no window, no network, no tunnel)",
            $"System: {RuntimeInformation.OSDescription}",
            $"Connected: {(s_state.Connected ? "yes" : "no")}",
            $"Server: {(server is null ? "none" : $"{Text(server["name"])} ({Text(server["country"])})")}",
            $"Mode: {s_state.Mode}",
            $"Route: {s_state.Route}, tunnel profile {tunnel}",
            $"Kill Switch: {(V2pnControlJson.Bool(s_settings["killSwitch"]) == true ? "on" : "off")}",
            $"Last check: {Text(s_check?["state"]) ?? "none"}");
    }

    /// <summary>The servers in v2pn.json, of one country when one is given.</summary>
    private static IEnumerable<JsonObject> Servers(string? country = null) =>
        (s_settings["servers"] as JsonArray ?? []).OfType<JsonObject>().Where(s => country is null || Text(s["country"]) == country);

    private static JsonObject? Find(string? id) => Servers().FirstOrDefault(s => Text(s["id"]) == id);

    private static string? Text(JsonNode? node) => V2pnControlJson.String(node);
}
