/*
 * Describes both ends of a line-based JSON control channel. A caller picks the installation folder
 * with ResolveFolder, and V2pnControlEndpoint.For turns it into a pipe name through Key (off
 * Windows, a socket path in the temp folder). A
 * V2pnControlRequest is sent as one compact line, and each reply line passes through
 * V2pnControlAnswer.Parse, which checks its version before anything else. The result becomes an
 * exit code through ExitCode, and ToJson can write it out again with the Indented options. Every
 * user-facing failure text goes through V2pnControlText, so one language value chosen at the start
 * decides what the user reads.
 */
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib;

/// <summary>The verbs and wire settings of the control channel to V2pn.</summary>
public static class V2pnControlProtocol
{
    /// <summary>The version of the control channel this side speaks.</summary>
    public const int ProtocolVersion = 1;

    /// <summary>Verbs that only read.</summary>
    public static readonly string[] ReadCommands =
        ["status", "servers", "subs", "check", "diag", "open"];

    /// <summary>
    /// Verbs that change state. "confirm" is among them but not in RevertibleCommands, so it
    /// changes state without being undoable.
    /// </summary>
    public static readonly string[] ControlCommands =
        ["connect", "disconnect", "use", "mode", "route", "confirm"];

    /// <summary>The verbs whose effect can be reverted. Read and diagnostic verbs change nothing to undo.</summary>
    public static readonly string[] RevertibleCommands = ["connect", "disconnect", "use", "mode", "route"];

    /// <summary>Route argument ↔ the tunnel profile it selects.</summary>
    public static readonly (string Wire, string Tunnel)[] Routes =
    [
        ("ru-direct", "v2pn-ru-direct"), ("blocked-only", "v2pn-blocked-only"), ("all", "v2pn-all")
    ];

    public static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    /// <summary>For <c>--json</c>: 2 spaces, LF, non-ASCII text written as itself.</summary>
    public static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Ordinal and case-sensitive: "Status" is not known.
    /// </summary>
    public static bool IsKnown(string command) => ReadCommands.Contains(command) || ControlCommands.Contains(command);

    /// <summary>The process exit code corresponding to an answer.</summary>
    public static int ExitCode(V2pnControlAnswer answer)
    {
        // Failure codes not listed below, such as "failed" or "version" produced by Parse, fall
        // through to 1.
        if (answer.Ok) return 0;
        return answer.ErrorCode switch
        {
            "needs_confirmation" => 2,
            "not_running" => 3,
            "disabled" or "forbidden" => 4,
            _ => 1
        };
    }
}

/// <summary>
/// The language user-facing text is written in.
/// </summary>
public readonly record struct V2pnControlText(bool Ru)
{
    public static readonly V2pnControlText English = new(false);
    public static readonly V2pnControlText Russian = new(true);

    /// <summary>
    /// Null or blank gives English. Any value beginning with "ru" in any case, such as " RU-ru" or
    /// "rus", gives Russian.
    /// </summary>
    public static V2pnControlText Of(string? lang) =>
        lang?.Trim().StartsWith("ru", StringComparison.OrdinalIgnoreCase) == true ? Russian : English;

    /// <summary>What V2pn is told: <c>null</c> leaves it in its own language.</summary>
    public string? Code => Ru ? "ru" : null;

    /// <summary>
    /// Both texts are always evaluated by the caller; only the choice between them depends on Ru.
    /// </summary>
    public string T(string en, string ru) => Ru ? ru : en;

    /// <summary>The Russian plural of a count: одна папка, две папки, пять папок — one, few, many.</summary>
    public static string Plural(long n, string one, string few, string many)
    {
        // Using Math.Abs makes negatives follow the same rule. long.MinValue makes Math.Abs throw
        // OverflowException.
        var n10 = Math.Abs(n) % 10;
        var n100 = Math.Abs(n) % 100;
        // The "few" test reads as n10 in 2..4 and n100 outside 12..14. Traces: 21 gives one, 11
        // gives many, 22 gives few, 12 gives many.
        return n10 == 1 && n100 != 11 ? one
             : n10 is >= 2 and <= 4 && n100 is < 12 or > 14 ? few
             : many;
    }
}

/// <summary>One request to V2pn (protocol <see cref="V2pnControlProtocol.ProtocolVersion"/>).</summary>
public sealed record V2pnControlRequest(
    long Id,
    string Command,
    JsonObject Args,
    string Source,
    string? Lang = null)
{
    /// <summary>
    /// Recomputed from Lang on each read, so a Lang of "ru-RU" puts "lang":"ru" on the wire.
    /// </summary>
    public V2pnControlText Text => V2pnControlText.Of(Lang);

    /// <summary>
    /// One request line (LF is added by the sender). <c>lang</c> is written only for a language other
    /// than English.
    /// </summary>
    public string ToLine()
    {
        // Args is cloned because a JsonNode can have only one parent: attaching the caller's
        // object would tie it to this line and fail if it already had a parent.
        JsonObject line = new()
        {
            ["v"] = V2pnControlProtocol.ProtocolVersion,
            ["id"] = Id,
            ["cmd"] = Command,
            ["args"] = Args.DeepClone(),
            ["src"] = Source
        };
        // English gives a null Code, so no "lang" key is written for it.
        if (Text.Code is { } lang) line["lang"] = lang;
        return line.ToJsonString(V2pnControlProtocol.Compact);
    }
}

/// <summary>One answer from V2pn, already parsed and checked against the request.</summary>
public sealed record V2pnControlAnswer(long Id, bool Ok, JsonNode? Data, string? ErrorCode, string? ErrorMessage)
{
    /// <summary>
    /// These two factories keep the rule that an answer that succeeded carries no error code and
    /// one that failed carries no data.
    /// </summary>
    public static V2pnControlAnswer Success(long id, JsonNode? data) => new(id, true, data, null, null);

    public static V2pnControlAnswer Failure(long id, string code, string message) =>
        new(id, false, null, code, message);

    /// <summary>The answer as a JSON object, in its wire shape.</summary>
    public JsonObject ToJson()
    {
        JsonObject line = new()
        {
            ["v"] = V2pnControlProtocol.ProtocolVersion,
            ["id"] = Id,
            ["ok"] = Ok
        };
        // A successful answer always has a "data" key, written as JSON null when Data is null. A
        // failed one always has an "error" object instead.
        if (Ok) line["data"] = Data?.DeepClone();
        else line["error"] = new JsonObject { ["code"] = ErrorCode, ["message"] = ErrorMessage };
        return line;
    }

    /// <summary>
    /// Parses one answer line and checks its protocol version. <paramref name="t"/> is the language
    /// failures are written in.
    /// </summary>
    public static V2pnControlAnswer Parse(string line, long expectedId, V2pnControlText t = default)
    {
        JsonObject root;
        try
        {
            // Invalid text and a valid non-object, such as an array, a number or the literal null,
            // both end up in the same JsonException handler.
            root = JsonNode.Parse(line) as JsonObject
                   ?? throw new JsonException("An answer line is not a JSON object.");
        }
        catch (JsonException)
        {
            // No id can be read yet, so the failure is given the caller's expected id.
            return Failure(expectedId, "failed", t.T("V2pn's answer is not a JSON object.", "Ответ V2pn — не объект JSON."));
        }

        // Matches every value other than 1, including a missing or unreadable "v", which leaves
        // version null and is reported as unknown. A string "1" is read as 1 and passes.
        if (V2pnControlJson.Long(root["v"]) is not V2pnControlProtocol.ProtocolVersion and var version)
        {
            int current = V2pnControlProtocol.ProtocolVersion;
            return Failure(
                expectedId, "version",
                t.T($"This v2pnctl speaks version {current} of the control channel and V2pn answered in version {version?.ToString() ?? "unknown"}. Use the v2pnctl that came with this V2pn.",
                    $"Этот v2pnctl знает версию {current} канала управления, а V2pn ответил {(version is null ? "без версии" : $"в версии {version}")}. Используйте v2pnctl из папки этого V2pn."));
        }

        // After the version check the answer's own id is kept, or 0 when it is absent or not an
        // integer.
        var id = V2pnControlJson.Long(root["id"]) ?? 0;
        // Only a JSON boolean true counts; "true" as a string or 1 leads to the failure path. Data
        // is cloned so it no longer belongs to root.
        if (V2pnControlJson.Bool(root["ok"]) == true) return Success(id, root["data"]?.DeepClone());

        // An absent or non-object "error" still yields a failure, with code "failed" and a generic
        // reason.
        var error = root["error"] as JsonObject;
        return Failure(id,
            V2pnControlJson.String(error?["code"]) ?? "failed",
            V2pnControlJson.String(error?["message"]) ?? t.T("V2pn gave no reason.", "V2pn не назвал причину."));
    }
}

/// <summary>
/// Reading a JSON value as what it is. A number may be stored as <c>long</c> or as <c>int</c>;
/// both are read as <c>long</c>.
/// </summary>
public static class V2pnControlJson
{
    /// <summary>
    /// Yields text only for a JSON string; a number gives null rather than its digits.
    /// </summary>
    public static string? String(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;
    public static bool? Bool(JsonNode? node) => node is JsonValue value && value.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>
    /// Tries long, then int for values built in memory, then an integral double such as 2.0, then a
    /// numeric string such as "3". Anything else gives null.
    /// </summary>
    public static long? Long(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        if (value.TryGetValue<long>(out var l)) return l;
        if (value.TryGetValue<int>(out var i)) return i;
        // Only an integral number: 2.7 must not arrive as 2 and be read as protocol 2.
        if (value.TryGetValue<double>(out var d) && d is >= long.MinValue and < long.MaxValue && d == Math.Floor(d))
            return checked((long)d);
        return value.TryGetValue<string>(out var s) && long.TryParse(s, out var p) ? p : null;
    }
}

/// <summary>
/// The rendezvous address of one V2pn installation. It must come out the same in every process, hence a
/// fixed hash instead of <see cref="string.GetHashCode()"/>, which is randomised per process.
/// </summary>
public static class V2pnControlAddress
{
    /// <summary>The current effective UID (Unix only).</summary>
    [DllImport("libc", EntryPoint = "geteuid")]
    internal static extern uint EffectiveUid();

    /// <summary>
    /// Trimming trailing separators and lowercasing make "C:\V2pn\" and "c:\v2pn" give the same
    /// key.
    /// </summary>
    public static string Key(string programFolder)
    {
        var full = Path.GetFullPath(programFolder).TrimEnd('/', '\\').ToLowerInvariant();
        // The first eight bytes of the hash, as lowercase hex.
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(full)))[..16];
    }

    /// <summary>
    /// The result is "V2pn.control." followed by the 16 hex characters from Key.
    /// </summary>
    public static string PipeName(string programFolder) => "V2pn.control." + Key(programFolder);

    /// <summary>
    /// The folder whose V2pn we mean: an explicit one, else the one beside this binary when V2pn is there too,
    /// else the default installation folder. Checks nothing — a stale folder answers as stale.
    /// </summary>
    public static string ResolveFolder(string? chosen, string selfFolder)
    {
        if (chosen is { Length: > 0 } c && c.Trim().Trim('"').Length > 0)
        {
            // Surrounding spaces and quotes are removed, so a pasted "C:\V2pn\V2pn.exe" in quotes
            // is still accepted.
            var path = Path.GetFullPath(c.Trim().Trim('"'));
            // A path to an existing .exe yields its folder. Any other path, existing or not, is
            // used as a folder unchanged.
            return File.Exists(path) && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(path)!
                : path;
        }

        var self = Path.GetFullPath(selfFolder);
        // With no V2pn.exe beside this binary, the default is LocalApplicationData\Programs\V2pn.
        return File.Exists(Path.Combine(self, "V2pn.exe"))
            ? self
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "V2pn");
    }
}

/// <summary>Where to knock.</summary>
public sealed record V2pnControlEndpoint(string? PipeName, string? SocketPath)
{
    /// <summary>
    /// On Windows the pipe name with no socket path; elsewhere no pipe name and a socket of the
    /// same name in the temp folder.
    /// </summary>
    public static V2pnControlEndpoint For(string programFolder) => OperatingSystem.IsWindows()
        ? new(V2pnControlAddress.PipeName(programFolder), null)
        : new(null, Path.Combine(Path.GetTempPath(), V2pnControlAddress.PipeName(programFolder) + ".sock"));

    public override string ToString()
    {
        // Shows the pipe in its full Windows form, such as \\.\pipe\V2pn.control.<key>, otherwise
        // the socket path, otherwise "(nowhere)".
        return PipeName is not null ? $@"\\.\pipe\{PipeName}" : SocketPath ?? "(nowhere)";
    }
}

/// <summary>Unix-only checks of the control socket.</summary>
internal static class V2pnControlUnix
{
    /// <summary>
    /// Whether the socket's peer runs as this user: the uid in its SO_PEERCRED credentials
    /// (pid, uid, gid) is this process's effective uid.
    /// </summary>
    internal static bool IsOwnPeer(Socket socket)
    {
        var mine = V2pnControlAddress.EffectiveUid();
        var credentials = new byte[12];
        socket.GetRawSocketOption(1, 17, credentials);
        return BitConverter.ToUInt32(credentials, 4) == mine;
    }
}
