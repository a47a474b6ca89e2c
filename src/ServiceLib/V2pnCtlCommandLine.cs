using System.Text.Json.Nodes;

namespace ServiceLib;

/// <summary>A parsed command.</summary>
public sealed record V2pnCtlCommandLine(
    string? Command,
    JsonObject? Args,
    string? Instance,
    bool Json);
