/*
 * Connects to the running program's local control channel, sends one line and reads one answer
 * line. ConnectAsync uses a named pipe when the endpoint has a pipe name, and otherwise a Unix
 * domain socket at a file path. Before returning the stream, it checks that the other end belongs
 * to the current user. Cases where nothing is listening (a pipe timeout, a missing socket file, a
 * socket error or a cancelled connect) become null, which ExchangeAsync passes up so the caller
 * can start the program. An ownership mismatch is thrown as UnauthorizedAccessException instead.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLib;

/// <summary>
/// One request/answer exchange with a running program (one JSON line each way).
/// </summary>
public static class V2pnControlClient
{
    /// <summary>
    /// Sends one request line and reads the answer line. Returns the answer,
    /// or null when nothing is listening at the endpoint.
    /// </summary>
    public static async Task<string?> ExchangeAsync(
        V2pnControlEndpoint endpoint,
        string line,
        TimeSpan connectTimeout,
        TimeSpan answerTimeout)
    {
        Stream? stream = await ConnectAsync(endpoint, connectTimeout);
        if (stream is null)
        {
            return null;
        }

        await using (stream)
        {
            // One token covers both the write and the read, so the whole exchange is bounded by
            // answerTimeout rather than each step separately.
            using var timeout = new CancellationTokenSource(answerTimeout);
            await V2pnControlLineReader.WriteLineAsync(stream, line, timeout.Token);
            // An answer longer than 1,048,576 bytes makes the reader throw InvalidDataException.
            var reader = new V2pnControlLineReader(stream, 1024 * 1024);
            string? answer = await reader.ReadLineAsync(timeout.Token);
            // Null here means the channel ended with no bytes of a line. This differs from a null
            // stream, which means nothing was listening.
            return answer ?? throw new IOException("V2pn closed the channel without an answer.");
        }
    }

    /// <summary>
    /// Whether a channel's owner is the user the program is running as: the owner
    /// read from the channel must be the owner this user's token would put on a
    /// channel it created.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static bool IsOwnOwner(SecurityIdentifier? owner, SecurityIdentifier user, SecurityIdentifier defaultOwner) =>
        owner is not null && (owner == user || owner == defaultOwner);

    [SupportedOSPlatform("windows")]
    private static bool IsOwnPipe(NamedPipeClientStream pipe)
    {
        using var self = WindowsIdentity.GetCurrent();
        SecurityIdentifier? owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        // The token's user and its default owner can differ, so a pipe owned by either is
        // accepted.
        return IsOwnOwner(owner, self.User!, self.Owner!);
    }

    private static async Task<Stream?> ConnectAsync(V2pnControlEndpoint endpoint, TimeSpan timeout)
    {
        if (endpoint.PipeName is { } pipeName)
        {
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // The overload takes milliseconds, so 1.5 s becomes 1500. Clamping to at least 1
                // keeps a zero or negative timeout from becoming 0 or an invalid value.
                await pipe.ConnectAsync((int)Math.Max(1, timeout.TotalMilliseconds));
                if (!IsOwnPipe(pipe))
                {
                    throw new UnauthorizedAccessException("The control channel belongs to another user of this computer.");
                }

                return pipe;
            }
            catch (TimeoutException)
            {
                // A pipe that does not accept within the timeout counts as nothing listening.
                await pipe.DisposeAsync();
                return null;
            }
            catch (Exception)
            {
                await pipe.DisposeAsync();
                // This disposes the pipe first, then rethrows with the original stack trace,
                // including the ownership refusal above.
                throw;
            }
        }

        string? path = endpoint.SocketPath;
        // A missing socket file counts as nothing listening, without trying to connect.
        if (path is null || !File.Exists(path))
        {
            return null;
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            using var timeOut = new CancellationTokenSource(timeout);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), timeOut.Token);
            if (!V2pnControlUnix.IsOwnPeer(socket))
            {
                throw new UnauthorizedAccessException("The control socket belongs to another user of this computer.");
            }

            // ownsSocket: true makes disposing the stream in ExchangeAsync close the socket too.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            socket.Dispose();
            return null;
        }
        catch
        {
            // Any other error, including the ownership refusal, releases the socket and
            // propagates.
            socket.Dispose();
            throw;
        }
    }
}
