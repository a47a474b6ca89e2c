/*
 * Chooses a message language from the environment, parses the arguments, then either prints help
 * or version, serves tool requests over standard input and output, or sends one command through a
 * link to the app's instance folder and prints the reply. The link gets a callback that launches
 * the app from that folder. The exit code comes from the reply, or is 1 when parsing fails.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using ServiceLib;

namespace V2pnCtl;

internal static class Program
{
    /// <summary>
    /// Set before parsing and replaced by English in tool-server or JSON mode; StartV2pn reads it
    /// for its error message.
    /// </summary>
    private static V2pnControlText s_text;

    [DllImport("kernel32.dll", EntryPoint = "GetUserDefaultUILanguage")]
    private static extern ushort GetUserDefaultUILanguage();

    /// <summary>
    /// Falls back to "0" when the assembly has no informational version attribute.
    /// </summary>
    private static string Version => typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0";

    private static async Task<int> Main(string[] args)
    {
        s_text = SystemLanguage();
        // UTF-8 without a byte-order mark, so redirected output and error streams don't begin with
        // BOM bytes.
        var utf8 = new UTF8Encoding(false);
        if (Console.IsErrorRedirected)
            Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true });

        var line = V2pnControlCli.Parse(args, out var error, s_text);
        if (error != null)
        {
            Console.Error.WriteLine(error);
            return 1;
        }

        // A new writer is made only when output is redirected, and it has no AutoFlush, so each
        // caller flushes it.
        TextWriter StandardOutput() => Console.IsOutputRedirected ? new StreamWriter(Console.OpenStandardOutput(), utf8) : Console.Out;

        if (line.Command is "help" or "version")
        {
            var help = StandardOutput();
            await help.WriteLineAsync(line.Command == "help" ? V2pnControlCli.Usage(s_text) : "v2pnctl " + Version);
            await help.FlushAsync();
            return 0;
        }

        // Tool-server and JSON output always use English messages, whatever language was detected.
        if (line.Command == "mcp" || line.Json) s_text = V2pnControlText.English;

        // An explicit instance option takes priority over the V2PN_INSTANCE variable; the tool's
        // own directory is passed along with it.
        var folder = V2pnControlAddress.ResolveFolder(line.Instance ?? Environment.GetEnvironmentVariable("V2PN_INSTANCE"), AppContext.BaseDirectory);
        var link = new V2pnControlLink(V2pnControlEndpoint.For(folder), () => StartV2pn(folder)) { Folder = folder };

        if (line.Command == "mcp")
        {
            // Every tool call goes through the same link, tagged "mcp" and in English.
            var server = new V2pnControlMcp((command, arguments) => link.CallAsync(command, arguments, "mcp"), Version);
            using var input = new StreamReader(Console.OpenStandardInput(), utf8);
            // A bare line feed ends each written line instead of the platform's line ending.
            await using var output = new StreamWriter(Console.OpenStandardOutput(), utf8) { NewLine = "\n" };
            await server.RunAsync(input, output, CancellationToken.None);
            return 0;
        }

        var answer = await link.CallAsync(line.Command, line.Args, "cli", s_text);
        var stdout = StandardOutput();
        try
        {
            if (line.Json)
            {
                await stdout.WriteLineAsync(answer.ToJson().ToJsonString(V2pnControlProtocol.Indented));
            }
            else if (answer.Ok)
            {
                var text = V2pnControlCli.Format(line.Command, answer, DateTime.UtcNow, s_text);
                if (text.Length > 0) await stdout.WriteLineAsync(text);
            }
            else
            {
                await Console.Error.WriteLineAsync(V2pnControlCli.Format(line.Command, answer, DateTime.UtcNow, s_text));
            }
        }
        finally
        {
            // Flushing in finally writes any buffered redirected output even if formatting throws.
            await stdout.FlushAsync();
        }
        return V2pnControlProtocol.ExitCode(answer);
    }

    private static bool StartV2pn(string folder)
    {
        try
        {
            var path = Path.Combine(folder, "V2pn.exe");
            // Returns false without an error message when V2pn.exe is missing.
            if (!File.Exists(path)) return false;
            using var process = Process.Start(new ProcessStartInfo(path, "--tray") { UseShellExecute = true, WorkingDirectory = folder });
            return process != null;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(s_text.T("Could not start V2pn: " + exception.Message, "Не удалось запустить V2pn: " + exception.Message));
            return false;
        }
    }

    private static V2pnControlText SystemLanguage() =>
        V2pnControlCli.Language(
            Environment.GetEnvironmentVariable("V2PN_LANG"),
            OperatingSystem.IsWindows(),
            WindowsUiLanguage(),
            Environment.GetEnvironmentVariable("LC_ALL"),
            Environment.GetEnvironmentVariable("LC_MESSAGES"),
            Environment.GetEnvironmentVariable("LANG"),
            ConsoleShowsCyrillic());

    private static int WindowsUiLanguage()
    {
        // Falls back to 0 if the native call fails.
        try { return GetUserDefaultUILanguage(); }
        catch (Exception) { return 0; }
    }

    private static bool ConsoleShowsCyrillic()
    {
        // Redirected output is assumed to carry Cyrillic; otherwise two Cyrillic letters must
        // survive a round trip through the console encoding, and an exception also counts as
        // success.
        if (Console.IsOutputRedirected) return true;
        try
        {
            var encoding = Console.OutputEncoding;
            return encoding.GetString(encoding.GetBytes("Ёё")) == "Ёё";
        }
        catch (Exception) { return true; }
    }
}
