/*
 * Builds a request with a new id and tries one exchange. If nothing is listening, it calls
 * startV2pn and retries every 400 ms until an answer arrives or StartWait runs out. Every handled
 * outcome becomes a V2pnControlAnswer: either a parsed answer, or a failure coded "not_running" or
 * "failed" with an English or Russian message. Ownership refusals and I/O, timeout and
 * over-long-line errors are caught here; any other exception propagates.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLib;

/// <summary>
/// Talks to a running V2pn over its control channel, and starts it when nothing
/// is listening there.
/// </summary>
/// <param name="endpoint">Where the running program listens.</param>
/// <param name="startV2pn">
/// Starts the program found where the program knows its own is (returns false,
/// doing nothing, when there is none).
/// </param>
public sealed class V2pnControlLink(V2pnControlEndpoint endpoint, Func<bool> startV2pn)
{
    /// <summary>
    /// Shared across calls. Interlocked.Increment keeps ids unique even when calls overlap, and the
    /// first id is 1.
    /// </summary>
    private long _nextId;

    /// <summary>How long to wait for a program that was just started to listen.</summary>
    public TimeSpan StartWait { get; } = TimeSpan.FromSeconds(15);

    /// <summary>The folder the program is run from, for the messages about it.</summary>
    public string Folder { get; init; } = string.Empty;

    /// <summary>
    /// Sends one command and returns its answer. Starts the program when nothing
    /// is listening. Does not throw for a problem that has an answer ("not
    /// running", "busy", a refusal).
    /// </summary>
    public async Task<V2pnControlAnswer> CallAsync(
        string command,
        JsonObject? args,
        string source,
        V2pnControlText t = default)
    {
        var request = new V2pnControlRequest(Interlocked.Increment(ref _nextId), command, args, source, t.Code);

        // "use" gets 6 minutes and every other command 2. The timeout bounds the write and read of
        // each single exchange.
        TimeSpan answerTimeout = command == "use"
            ? TimeSpan.FromMinutes(6)
            : TimeSpan.FromMinutes(2);

        try
        {
            string? answer = await V2pnControlClient.ExchangeAsync(endpoint, request.ToLine(), TimeSpan.FromSeconds(1.5), answerTimeout);
            if (answer is null)
            {
                // False means nothing was started, so there is no point in waiting.
                if (!startV2pn())
                {
                    return V2pnControlAnswer.Failure(request.Id, "not_running",
                        t.T($"V2pn is not running, and there is no V2pn to start in {Folder}.",
                            $"V2pn не запущен, и в папке {Folder} нет V2pn, чтобы его запустить."));
                }

                var waited = Stopwatch.StartNew();
                // Elapsed time is checked only before each attempt. Each attempt costs 400 ms plus
                // up to a 1 s connect, so about ten attempts fit in 15 s and the last may end past
                // it.
                while (answer is null && waited.Elapsed < StartWait)
                {
                    await Task.Delay(400);
                    // The same line with the same id is resent, so retries do not use up new ids.
                    answer = await V2pnControlClient.ExchangeAsync(endpoint, request.ToLine(), TimeSpan.FromSeconds(1), answerTimeout);
                }

                if (answer is null)
                {
                    int shown = (int)StartWait.TotalSeconds;
                    return V2pnControlAnswer.Failure(request.Id, "not_running",
                        t.T($"V2pn was started but did not answer within {shown} seconds. If it is running, it may be a version without the command line.",
                            $"V2pn запущен, но не ответил за {shown} {V2pnControlText.Plural(shown, "секунду", "секунды", "секунд")}. Если он работает, возможно, это версия без управления из командной строки."));
                }
            }

            return V2pnControlAnswer.Parse(answer, request.Id, t);
        }
        catch (UnauthorizedAccessException)
        {
            // Raised when the pipe or socket belongs to another user; the channel is left unused.
            return V2pnControlAnswer.Failure(request.Id, "failed",
                t.T("The channel is not owned by this user, so v2pnctl did not use it.",
                    "Канал принадлежит другому пользователю, поэтому v2pnctl не стал через него работать."));
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException)
        {
            // OperationCanceledException here includes an answer timeout from the exchange. The
            // exception's message is appended to either language.
            return V2pnControlAnswer.Failure(request.Id, "failed",
                t.T("The exchange with V2pn failed: " + ex.Message,
                    "Связь с V2pn прервалась: " + ex.Message));
        }
    }
}
