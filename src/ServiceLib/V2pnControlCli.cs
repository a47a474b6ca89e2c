/*
 * Turns v2pnctl's argument list into a command name plus a JSON request, and turns the client's
 * JSON answers back into terminal text. Language picks the output language from the environment
 * values it is given. Parse checks options and words in a fixed order and, on the first problem,
 * hands back "help" with a message. Format sends each answer by command to FormatStatus,
 * FormatServers, FormatSubs or the diag text, and these share Table, Ago and the label helpers. No
 * state is kept between calls, and the current time comes in as nowUtc, so relative ages and
 * expiry counts use the caller's clock.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceLib;

/// The command line of v2pnctl, and how its answers are printed: kept free of the Windows API
/// so it is tested anywhere.
public static class V2pnControlCli
{
    /// The language of v2pnctl's output. V2PN_LANG decides when it is set. Without it the output is
    /// English unless the console shows Cyrillic; then on Windows the UI language decides, elsewhere
    /// the locale.
    public static V2pnControlText Language(string? v2pnLang, bool windows, int windowsUiLanguage,
        string? lcAll, string? lcMessages, string? lang, bool consoleShowsCyrillic = true)
    {
        // V2PN_LANG is trimmed first, so a value of only spaces counts as unset and the checks
        // below run.
        var forced = v2pnLang?.Trim();
        if (forced is { Length: > 0 }) return V2pnControlText.Of(forced);
        // When the console cannot show Cyrillic, English is chosen before any system language is
        // looked at, so Russian text is never printed as unreadable characters.
        if (!consoleShowsCyrillic) return V2pnControlText.English;
        // Masking with 0x3FF keeps only the low ten bits, so any value whose low ten bits equal 25
        // gives Russian, whatever the higher bits hold.
        if (windows)
        {
            // Primary language 25 (LANG_RUSSIAN) whatever the sublanguage.
            return (windowsUiLanguage & 0x3FF) == 25 ? V2pnControlText.Russian : V2pnControlText.English;
        }
        // LC_ALL is taken first, then LC_MESSAGES, then LANG; the first one that is not blank goes
        // to Of, and if all three are blank Of receives null.
        return V2pnControlText.Of(new[] { lcAll, lcMessages, lang }.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)));
    }

    /// <summary>
    /// The Russian or English help text is chosen by t.Ru; both list the same commands, options and
    /// exit codes.
    /// </summary>
    public static string Usage(V2pnControlText t = default) => t.Ru
        ? """
        v2pnctl: управление V2pn из терминала и ИИ-ассистентов.

        Запуск: v2pnctl [--instance <папка>] [--json] <команда> [аргументы]

        Чтение:
          status                         Подключено или нет, сервер, режим, маршрут, последняя проверка
          servers [--country XX]         Серверы: название, страна, последний пинг, избранное (без адресов)
          subs                           Подписки: название, обновление, срок, трафик (без ссылок)
          check                          Проверить подключение ещё раз
          diag                           Диагностика для поддержки
          open                           Показать окно V2pn

        Изменение (Настройки → Общие → «Управление из командной строки и ИИ» → «Управление»):
          connect                        Подключиться с выбранными сервером, режимом и маршрутом
          disconnect [--confirm]         Отключиться. При включённом Kill Switch нужен --confirm
          use <название или id>          Выбрать сервер; подключённый V2pn сразу переключится на него
          use --fastest [--country XX]   Проверить серверы и выбрать самый быстрый
          mode proxy|vpn                 Режим прокси или режим VPN
          route ru-direct|blocked-only|all
                                         Российские сайты напрямую / только заблокированное / всё через VPN
          confirm                        Оставить изменение, сделанное с --confirm-within

          --confirm-within <секунды>     С connect, disconnect, use, mode и route: V2pn сам вернёт как было,
                                         если «v2pnctl confirm» не придёт вовремя. Для изменения, которое
                                         может оборвать ваше же подключение.

          mcp                            Работать MCP-сервером для ИИ-ассистентов на стандартных вводе и выводе

        Параметры:
          --instance <папка>             С какой копией V2pn работать (или V2PN_INSTANCE); по умолчанию с той,
                                         вместе с которой пришёл v2pnctl
          --json                         Вывести ответ V2pn как JSON

        Язык: как в системе. V2PN_LANG=en — по-английски, V2PN_LANG=ru — по-русски. MCP и --json всегда
        по-английски.

        Коды выхода: 0 — готово, 1 — ошибка, 2 — нужно подтверждение на экране, 3 — V2pn не запущен и запустить
        его не удалось, 4 — не разрешено настройками V2pn.
        """
        : """
        v2pnctl: control V2pn from a terminal or an AI assistant.

        Usage: v2pnctl [--instance <folder>] [--json] <command> [arguments]

        Reading:
          status                         Connected or not, the server, the mode, the route, the last check
          servers [--country XX]         The servers: name, country, last delay, favourite (no addresses)
          subs                           The subscriptions: name, last update, expiry, traffic (no links)
          check                          Check the connection again
          diag                           The diagnostics report
          open                           Show V2pn's window

        Changing (Settings > General > Control from the command line and AI > Control):
          connect                        Connect with the chosen server, mode and route
          disconnect [--confirm]         Disconnect. --confirm is required when the Kill Switch is enabled
          use <name or id>               Choose a server; a connected V2pn switches to it at once
          use --fastest [--country XX]   Test the servers and choose the quickest
          mode proxy|vpn                 Proxy mode or VPN mode
          route ru-direct|blocked-only|all
                                         Russian sites directly / only blocked sites through the server / everything
          confirm                        Keep a change made with --confirm-within

          --confirm-within <seconds>     With connect, disconnect, use, mode and route: V2pn puts the change back
                                         by itself unless "v2pnctl confirm" comes in time. For a change that may
                                         cut off your own connection.

          mcp                            Run as an MCP server on standard input and output, for AI assistants

        Options:
          --instance <folder>            The copy of V2pn to talk to (or V2PN_INSTANCE); by default the one
                                         v2pnctl came with
          --json                         Print V2pn's answer as JSON

        Language: the system's. V2PN_LANG=en answers in English, V2PN_LANG=ru in Russian. MCP and --json are
        always in English.

        Exit codes: 0 done, 1 error, 2 needs a confirmation on the screen, 3 V2pn is not running and could not
        be started, 4 not allowed by V2pn's settings.
        """;

    /// On an error the command is "help", and the reason is in error.
    public static V2pnCtlCommandLine Parse(IReadOnlyList<string> argv, out string? error,
        V2pnControlText t = default)
    {
        // Option state is gathered across the whole argument list first, and the pairing rules are
        // checked only after every argument has been read, so options may come before or after the
        // command word.
        error = null;
        string? instance = null;
        string? country = null;
        int? confirmWithin = null;
        bool confirm = false, json = false, fastest = false;
        var words = new List<string>();
        for (var i = 0; i < argv.Count; i++)
        {
            var a = argv[i];
            string? inline = null;
            // next() gives the "=value" part when the option was written as --name=value;
            // otherwise it takes the following argument and moves i past it, or returns null at
            // the end of argv.
            string? next()
            {
                if (inline != null) return inline;
                return i + 1 < argv.Count ? argv[++i] : null;
            }
            // Only a '=' after the two dashes and at least one letter splits the argument:
            // "--country=de" becomes option "--country" with value "de", while "--=x" is left
            // whole and later reported as an unknown option.
            if (a.StartsWith("--", StringComparison.Ordinal) && a.IndexOf('=') is { } eq and > 2)
            {
                inline = a[(eq + 1)..];
                a = a[..eq];
            }
            switch (a)
            {
                case "--instance":
                    instance = next();
                    if (string.IsNullOrWhiteSpace(instance))
                    {
                        error = t.T("--instance needs a folder.", "После --instance нужна папка.");
                        // Every error return keeps the instance and json values read so far, and
                        // gives back the command "help" with an empty request.
                        return new("help", new(), instance, json);
                    }
                    continue;
                case "--json":
                    json = true;
                    continue;
                case "--help" or "-h" or "/?" or "-?":
                    // Inserting at the front puts "help" before any command word, so "v2pnctl
                    // connect --help" prints help and does not connect.
                    words.Insert(0, "help");
                    continue;
                case "--version":
                    words.Insert(0, "version");
                    continue;
                case "--fastest":
                    fastest = true;
                    continue;
                case "--country":
                    // The code is trimmed and upper-cased before the check, so " de" is accepted
                    // as "DE"; anything other than exactly two letters A to Z is refused.
                    country = next()?.Trim().ToUpperInvariant();
                    if (country is not { Length: 2 } || !country.All(c => c is >= 'A' and <= 'Z'))
                    {
                        error = t.T("--country needs a two-letter country code, such as DE.",
                            "После --country нужен двухбуквенный код страны, например DE.");
                        return new("help", new(), instance, json);
                    }
                    continue;
                case "--confirm":
                    // A value such as "--confirm=yes" leaves the switch, and the unknown-option
                    // check below then reports it as "--confirm".
                    if (inline != null) break;
                    confirm = true;
                    continue;
                case "--confirm-within":
                    // The value is read with the invariant culture, and anything outside 5 to 3600
                    // seconds, or anything that is not a number, is refused.
                    if (!int.TryParse(next(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                        || seconds is < 5 or > 3600)
                    {
                        error = t.T(
                            "--confirm-within needs a number of seconds from 5 to 3600.",
                            "После --confirm-within нужно число секунд от 5 до 3600.");
                        return new("help", new(), instance, json);
                    }
                    confirmWithin = seconds;
                    continue;
            }
            // Any other argument that starts with two dashes and has more after them is an error,
            // while a bare "--" or a single-dash word is kept as an ordinary word.
            if (a.StartsWith("--", StringComparison.Ordinal) && a.Length > 2)
            {
                error = t.T($"Unknown option {a}.", $"Неизвестный параметр {a}.");
                return new("help", new(), instance, json);
            }
            // The raw argument is kept as written, so a server name keeps its original case for
            // the request.
            words.Add(argv[i]);
        }
        // An empty command line shows help instead of failing.
        if (words.Count == 0) words.Add("help");

        // The command is matched without regard to case, but the unknown-command message below
        // quotes the word as the user typed it.
        var command = words[0].ToLowerInvariant();
        var rest = words.Skip(1).ToList();
        var request = new JsonObject();
        // help and version skip every pairing check, so options that would otherwise be refused
        // are ignored with them.
        if (command is "help" or "version") return new(command, request, instance, json);
        // mcp is let through here even though the protocol check does not accept it, and it gets
        // no request fields besides the shared options.
        if (!V2pnControlProtocol.IsKnown(command) && command != "mcp")
        {
            error = t.T($"Unknown command {words[0]}. Run \"v2pnctl help\" for the list.",
                $"Неизвестная команда {words[0]}. Список команд: v2pnctl help.");
            return new("help", new(), instance, json);
        }
        // The pairing checks run in a fixed order, and only the first failure is reported, so
        // "status --confirm --fastest" complains about --confirm alone.
        if (confirmWithin != null && !V2pnControlProtocol.RevertibleCommands.Contains(command))
        {
            error = t.T("--confirm-within goes only with connect, disconnect, use, mode and route.",
                "--confirm-within работает только с connect, disconnect, use, mode и route.");
            return new("help", new(), instance, json);
        }
        if (confirm && command != "disconnect")
        {
            error = t.T("--confirm goes only with disconnect.", "--confirm работает только с disconnect.");
            return new("help", new(), instance, json);
        }
        if (fastest && command != "use")
        {
            error = t.T("--fastest goes only with use.", "--fastest работает только с use.");
            return new("help", new(), instance, json);
        }

        // --country is accepted with servers, or with use only when --fastest is also given; "use
        // Berlin --country DE" is refused.
        if (country != null && command != "servers" && !(command == "use" && fastest))
        {
            error = t.T("--country goes only with servers and use --fastest.",
                "--country работает только с servers и use --fastest.");
            return new("help", new(), instance, json);
        }
        switch (command)
        {
            case "servers":
                // The country filter travels only as the --country option, so any extra word after
                // servers is an error.
                if (rest.Count > 0)
                {
                    error = t.T("servers takes no words; filter with --country XX.",
                        "Команде servers аргументы не нужны; страну задаёт --country XX.");
                    return new("help", new(), instance, json);
                }
                if (country != null) request["country"] = country;
                break;
            case "use":
                // The test fails both when neither a name nor --fastest is given ("use" alone:
                // false equals false) and when both are ("use --fastest Berlin": true equals
                // true).
                if (fastest == (rest.Count > 0))
                {
                    error = t.T("use needs a server's name or id, or --fastest.",
                        "После use нужно название или id сервера либо --fastest.");
                    return new("help", new(), instance, json);
                }
                if (fastest)
                {
                    request["fastest"] = true;
                    if (country != null) request["country"] = country;
                }
                else request["server"] = string.Join(' ', rest);
                break;
            case "mode":
                // Case is ignored, so "mode VPN" is accepted and sent as "vpn".
                if (rest.Count != 1 || rest[0].ToLowerInvariant() is not ("proxy" or "vpn"))
                {
                    error = t.T("mode needs proxy or vpn.", "После mode нужно proxy или vpn.");
                    return new("help", new(), instance, json);
                }
                request["mode"] = rest[0].ToLowerInvariant();
                break;
            case "route":
                // The route word is checked against the Wire names in V2pnControlProtocol.Routes
                // after lower-casing, and the lower-cased form is what is sent.
                if (rest.Count != 1 || !V2pnControlProtocol.Routes.Any(
                    r => r.Wire == rest[0].ToLowerInvariant()))
                {
                    error = t.T("route needs ru-direct, blocked-only or all.",
                        "После route нужно ru-direct, blocked-only или all.");
                    return new("help", new(), instance, json);
                }
                request["route"] = rest[0].ToLowerInvariant();
                break;
            default:
                if (rest.Count > 0)
                {
                    error = t.T($"{command} takes no words.", $"Команде {command} аргументы не нужны.");
                    return new("help", new(), instance, json);
                }
                break;
        }
        // The confirmation fields are added last, after the command's own fields, and only for
        // commands that passed the pairing checks above.
        if (confirmWithin is { } within) request["confirmWithin"] = within;
        if (confirm) request["confirm"] = true;
        return new(command, request, instance, json);
    }

    public static string Format(string command, V2pnControlAnswer answer, DateTime nowUtc,
        V2pnControlText t = default)
    {
        // On a failed answer the server's message is preferred, then its error code, and only then
        // the generic text.
        if (!answer.Ok) return answer.ErrorMessage ?? answer.ErrorCode ?? t.T("Failed.", "Не получилось.");
        var data = answer.Data;
        switch (command)
        {
            case "status":
                // If the data is not of the expected JSON shape for the command, nothing is
                // printed instead of throwing.
                return data is JsonObject status ? FormatStatus(status, nowUtc, t) : string.Empty;
            case "servers":
                return data is JsonArray list ? FormatServers(list, t) : string.Empty;
            case "subs":
                return data is JsonArray subs ? FormatSubs(subs, nowUtc, t) : string.Empty;
            case "diag":
                return V2pnControlJson.String(data?["text"]) ?? string.Empty;
            default:
            {
                // Commands without their own layout print the answer's message, if any, followed
                // by the status block when the answer carries one.
                var sb = new StringBuilder();
                var message = V2pnControlJson.String(data?["message"]);
                if (!string.IsNullOrEmpty(message)) sb.AppendLine(message);
                if (data?["status"] is JsonObject s) sb.AppendLine(FormatStatus(s, nowUtc, t));
                return sb.ToString().TrimEnd();
            }
        }
    }

    /// One line that says what is going on and why.
    private static string Verdict(string? verdict, V2pnControlText t) => verdict switch
    {
        "kill-switch" => t.T("Off: the connection fell, and the kill switch keeps the internet closed",
            "Отключено: соединение оборвалось, и kill switch держит интернет закрытым"),
        "core-stopped" => t.T("Off: the core kept stopping, and V2pn gave up restarting it",
            "Отключено: ядро раз за разом останавливалось, и V2pn перестал его перезапускать"),
        "core-failed" => t.T("Off: the core did not start", "Отключено: ядро не запустилось"),
        "off" => t.T("Off", "Отключено"),
        "reconnecting" => t.T("Reconnecting", "Переподключение"),
        "connecting" => t.T("Connecting", "Подключение"),
        "checking" => t.T("Checking the connection", "Проверка соединения"),
        "local-only" => t.T("On, the local proxy port only", "Подключено, только локальный порт"),
        "vpn-connected" => t.T("Connected in VPN mode", "Подключено в режиме VPN"),
        "proxy-connected" => t.T("Connected in proxy mode", "Подключено в режиме прокси"),
        "check-problem" => t.T("On, but the check of the connection did not pass",
            "Подключено, но проверка соединения не прошла"),
        _ => verdict ?? t.T("Unknown", "Неизвестно"),
    };

    /// <summary>
    /// In English the check state is shown exactly as received; only the Russian output maps it,
    /// and unknown states pass through unchanged.
    /// </summary>
    private static string CheckState(string? state, long? httpStatus, V2pnControlText t)
    {
        if (!t.Ru) return state ?? string.Empty;
        // httpStatus matters only for UnexpectedStatus, where the Russian text names the HTTP code
        // when one was sent.
        return state switch
        {
            "Available" => "работает",
            "Checking" => "идёт",
            "Unchecked" => "не проверено",
            "Unsupported" => "недоступна для этой конфигурации",
            "UnexpectedStatus" => httpStatus is { } status
                ? $"проверочный сайт вернул HTTP {status}" : "проверочный сайт ответил неожиданно",
            "Redirected" => "проверочный сайт перенаправил запрос",
            "TimedOut" => "истекло время проверки",
            "Unreachable" => "проверочный сайт недоступен",
            "NoResponse" => "сервер не отвечает",
            _ => state ?? string.Empty,
        };
    }

    /// <summary>
    /// Prints the status as lines in a fixed order: verdict, server, mode, route, then the check
    /// line and the pending-confirmation line when those objects are present.
    /// </summary>
    public static string FormatStatus(JsonObject status, DateTime nowUtc, V2pnControlText t = default)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Verdict(V2pnControlJson.String(status["verdict"]), t));
        // Any mode other than "vpn", a missing one included, is printed as proxy.
        var mode = V2pnControlJson.String(status["mode"]) == "vpn" ? "VPN" : t.T("proxy", "прокси");
        if (status["server"] is JsonObject server)
        {
            var country = V2pnControlJson.String(server["country"]);
            // The country is added in parentheses only when the server object has one, for example
            // "Server: Berlin (DE)".
            sb.AppendLine($"{t.T("Server", "Сервер")}: {V2pnControlJson.String(server["name"])}{(country != null ? " (" + country + ")" : "")}");
        }
        else sb.AppendLine(t.T("Server: none chosen", "Сервер: не выбран"));
        sb.AppendLine($"{t.T("Mode", "Режим")}: {mode}");
        sb.AppendLine($"{t.T("Route", "Маршрут")}: {RouteName(V2pnControlJson.String(status["route"]), t)}");

        if (status["check"] is JsonObject check)
        {
            // The check line grows piece by piece: state, then the delay in ms if present, then
            // the age if the timestamp parses, for example "Check: Available, 120 ms, 2 min ago".
            var line = $"{t.T("Check", "Проверка")}: {CheckState(V2pnControlJson.String(check["state"]), V2pnControlJson.Long(check["httpStatus"]), t)}";
            if (V2pnControlJson.Long(check["ms"]) is { } ms) line += $", {ms} {t.T("ms", "мс")}";
            if (V2pnControlJson.String(check["at"]) is { } at
                && DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var atUtc))
                line += ", " + Ago(nowUtc - atUtc, t);
            sb.AppendLine(line);
        }

        // This line appears only while a change made with --confirm-within is waiting for "v2pnctl
        // confirm".
        if (status["pendingConfirm"] is JsonObject pending)
        {
            var left = V2pnControlJson.Long(pending["secondsLeft"]);
            sb.AppendLine(t.T($"Waiting for \"v2pnctl confirm\": {left} s left, then V2pn puts the change back",
                $"Ждёт подтверждения (v2pnctl confirm): осталось {left} сек, потом V2pn вернёт как было"));
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Routes that are not known, and a missing route, are both shown as "none".
    /// </summary>
    private static string RouteName(string? route, V2pnControlText t) => route switch
    {
        "ru-direct" => t.T("Russian sites directly (ru-direct)", "Российские сайты напрямую (ru-direct)"),
        "blocked-only" => t.T("only blocked sites through the server (blocked-only)", "Только заблокированное (blocked-only)"),
        "all" => t.T("everything through the server (all)", "Всё через VPN (all)"),
        "custom" => t.T("a rule set of your own", "Свои правила"),
        _ => t.T("none", "не выбран"),
    };

    /// <summary>
    /// Each branch truncates to whole units: 90 seconds gives "1 min ago", 30 hours gives "30 h
    /// ago" because spans under two days stay in hours, and 3 days gives "3 days ago".
    /// </summary>
    private static string Ago(TimeSpan span, V2pnControlText t)
    {
        // A span under five seconds, a negative one from a timestamp ahead of nowUtc included, is
        // shown as "just now".
        if (span.TotalSeconds < 5) return t.T("just now", "только что");
        if (span.TotalMinutes < 1) return t.T($"{(int)span.TotalSeconds} s ago", $"{(int)span.TotalSeconds} сек назад");
        if (span.TotalHours < 1) return t.T($"{(int)span.TotalMinutes} min ago", $"{(int)span.TotalMinutes} мин назад");
        if (span.TotalDays < 2) return t.T($"{(int)span.TotalHours} h ago", $"{(int)span.TotalHours} ч назад");
        // Russian day counts go through Days so the noun takes the form that agrees with the
        // number.
        return t.T($"{(int)span.TotalDays} days ago", Days((int)span.TotalDays) + " назад");
    }

    /// "2 days", "in 5 days" are counted ("день, дня, дней").
    private static string Days(int n) => $"{n} {V2pnControlText.Plural(n, "день", "дня", "дней")}";

    /// <summary>
    /// Builds a header row plus one row per server object and lays them out with Table; addresses
    /// are never read, only name, country, delay, favourite mark and id.
    /// </summary>
    public static string FormatServers(JsonArray servers, V2pnControlText t = default)
    {
        // The empty check counts every array item, so an array holding only non-object items
        // prints just the header row.
        if (servers.Count == 0) return t.T("No servers.", "Серверов нет.");
        var rows = new List<string[]> { t.Ru
            ? new[] { " ", "СТРАНА", "ПИНГ", "ИЗБР.", "НАЗВАНИЕ", "ID" }
            : new[] { " ", "COUNTRY", "DELAY", "FAV", "NAME", "ID" } };
        foreach (var item in servers.OfType<JsonObject>())
        {
            // A measured delay wins; without one a "failed" test is named, and any other case
            // prints a dash.
            var delay = V2pnControlJson.Long(item["delayMs"]) is { } ms
                ? $"{ms} {t.T("ms", "мс")}"
                : V2pnControlJson.String(item["test"]) == "failed" ? t.T("failed", "нет ответа") : "-";
            rows.Add(new[]
            {
                V2pnControlJson.Bool(item["active"]) == true ? ">" : " ",
                V2pnControlJson.String(item["country"]) ?? "-",
                delay,
                V2pnControlJson.Bool(item["favorite"]) == true ? "*" : "",
                V2pnControlJson.String(item["name"]) ?? string.Empty,
                V2pnControlJson.String(item["id"]) ?? string.Empty,
            });
        }
        return Table(rows);
    }

    /// <summary>
    /// In English the result string is returned as is; the caller passes only non-null values that
    /// are not "None".
    /// </summary>
    private static string SubResult(string? result, V2pnControlText t) => !t.Ru ? result! : result switch
    {
        "Ok" => "успешно",
        "Unreachable" => "сайт недоступен",
        "Empty" => "серверов не прислали",
        "Invalid" => "это не подписка",
        "Failed" => "не обновилась",
        "DeviceLimit" => "лимит устройств",
        "DeviceNotAccepted" => "устройство не принято",
        _ => result!,
    };

    /// <summary>
    /// Like FormatServers, builds a header plus one row per subscription object and aligns them
    /// with Table; subscription links are never read.
    /// </summary>
    public static string FormatSubs(JsonArray subs, DateTime nowUtc, V2pnControlText t = default)
    {
        if (subs.Count == 0) return t.Ru ? "Подписок нет." : "No subscriptions.";
        var rows = new List<string[]>
        {
            t.Ru
                ? new[] { "НАЗВАНИЕ", "СЕРВЕРОВ", "ОБНОВЛЕНА", "СРОК", "ТРАФИК" }
                : new[] { "NAME", "SERVERS", "UPDATED", "EXPIRES", "TRAFFIC" },
        };
        foreach (var item in subs.OfType<JsonObject>())
        {
            // The age of the last update comes from Ago; a missing or unreadable timestamp prints
            // "never".
            var updated = V2pnControlJson.String(item["updated"]) is { } at
                          && DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when)
                ? Ago(nowUtc - when, t) : t.T("never", "не обновлялась");
            // The last update result is added in parentheses unless it is "None", for example "2 h
            // ago (Ok)".
            if (V2pnControlJson.String(item["lastResult"]) is { } result and not "None")
                updated += " (" + SubResult(result, t) + ")";
            var expires = "-";
            if (V2pnControlJson.String(item["expires"]) is { } exp
                && DateTime.TryParse(exp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var until))
            {
                // Days are truncated toward zero, so 36 hours left gives 1 and 12 hours left gives
                // 0; a date already past prints "expired" instead.
                var days = (int)(until - nowUtc).TotalDays;
                expires = until < nowUtc ? t.T("expired", "истекла") : t.T($"in {days} days", "через " + Days(days));
            }
            // Missing traffic values count as zero: with a total the cell reads "used of total",
            // with only usage it reads "used", and with neither it shows a dash.
            var total = V2pnControlJson.Long(item["trafficTotalBytes"]) ?? 0;
            var used = V2pnControlJson.Long(item["trafficUsedBytes"]) ?? 0;
            var traffic = total > 0 ? t.T($"{Gb(used, t)} of {Gb(total, t)} GB", $"{Gb(used, t)} из {Gb(total, t)} ГБ")
                : used > 0 ? t.T($"{Gb(used, t)} GB used", "израсходовано " + Gb(used, t) + " ГБ")
                : "-";
            rows.Add(new[]
            {
                V2pnControlJson.String(item["name"]) ?? string.Empty,
                (V2pnControlJson.Long(item["servers"]) ?? 0).ToString(CultureInfo.InvariantCulture),
                updated, expires, traffic,
            });
        }
        return Table(rows);
    }

    /// <summary>
    /// Divides by 1024 three times and keeps at most one decimal: 1610612736 bytes gives "1.5", or
    /// "1,5" in Russian; exactly 1073741824 bytes gives "1".
    /// </summary>
    private static string Gb(long bytes, V2pnControlText t)
    {
        var gb = (bytes / 1024.0 / 1024 / 1024).ToString(
            "0.#", CultureInfo.InvariantCulture);
        return t.Ru ? gb.Replace('.', ',') : gb;
    }

    /// <summary>
    /// Every row must have at least as many cells as the header, because the widths array is sized
    /// from the first row, and rows must not be empty.
    /// </summary>
    private static string Table(List<string[]> rows)
    {
        // Each column is as wide as its longest cell, header included: a "NAME" header over a cell
        // "Berlin" gives width 6.
        var widths = new int[rows[0].Length];
        foreach (var row in rows)
            for (var i = 0; i < row.Length; i++) widths[i] = Math.Max(widths[i], row[i].Length);
        var sb = new StringBuilder();
        // Columns are separated by two spaces; the last column is not padded, and each line is
        // trimmed so empty trailing cells leave no spaces.
        foreach (var row in rows)
            sb.AppendLine(string.Join("  ", row.Select((cell, i) =>
                i == row.Length - 1 ? cell : cell.PadRight(widths[i]))).TrimEnd());
        return sb.ToString().TrimEnd();
    }
}
