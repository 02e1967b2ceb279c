/*
 * Reads recipient keys line by line from a file or standard input, signs one token per key with a
 * secret read from the environment, and writes key, period, token and an optional portal link as
 * CSV rows. In verify mode it instead checks one token and prints its claims. Top-level code hands
 * the arguments to Program.Run, which parses them with Options.Parse and checks the secret, then
 * either verifies or enters the minting loop. The CSV goes to the chosen output while progress and
 * warnings go to standard error, so standard output can carry the CSV itself. Exit codes are 0 for
 * success, 1 for usage errors or an invalid token, 2 for any uncaught exception and 3 for a
 * rejected secret.
 */
using DEPOSITORY.API.DOMAIN.Services.Delivery;

// Any exception escaping Run, such as a missing input file or a write failure, becomes exit code 2
// with only its message printed.
try
{
    return Program.Run(args);
}
catch (Exception ex)
{
    Console.Error.WriteLine("linkgen: " + ex.Message);
    return 2;
}

/// <summary>
/// Plain mutable holder for the parsed arguments; Parse never throws and reports the first problem
/// through Error instead.
/// </summary>
internal sealed class Options
{
    public string? Organization;
    /// <summary>
    /// Stays 0 unless --db is given, and 0 fails the positive-id check in Parse, so --db is
    /// effectively required.
    /// </summary>
    public int DBInfoId;
    public string? Period;
    public string? Formats;
    /// <summary>
    /// Epoch stamped into every token when --epoch is omitted; values below 1 are rejected.
    /// </summary>
    public int Epoch = 1;
    /// <summary>
    /// Null, zero and negative values all give tokens with expiry 0, which Verify reports as never
    /// expiring.
    /// </summary>
    public int? LifetimeSeconds;
    public string? BaseUrl;
    public string? InputPath;
    public string? OutputPath;
    public bool WriteHeader = true;

    public string? Verify;           // --verify <token>
    public string? Error;            // set when argument parsing fails

    /// <summary>
    /// Arguments are consumed left to right, so a repeated flag keeps its last value; the first
    /// unknown flag or bad value stops parsing at once.
    /// </summary>
    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (var i = 0; i < args.Length; i++)
        {
            try
            {
                switch (args[i])
                {
                    case "--org":       o.Organization = Take("--org", args, ref i); break;
                    // A non-numeric value makes int.Parse throw, and the catch below turns its
                    // message into Error, so the run exits 1 rather than 2.
                    case "--db":        o.DBInfoId = int.Parse(Take("--db", args, ref i)); break;
                    case "--period":    o.Period = Take("--period", args, ref i); break;
                    case "--formats":   o.Formats = Take("--formats", args, ref i); break;
                    case "--epoch":     o.Epoch = int.Parse(Take("--epoch", args, ref i)); break;
                    case "--lifetime":  o.LifetimeSeconds = int.Parse(Take("--lifetime", args, ref i)); break;
                    // Trailing slashes are trimmed because the link is later built as the base
                    // plus "/portal?t=", which would otherwise produce a doubled slash.
                    case "--base-url":  o.BaseUrl = Take("--base-url", args, ref i).TrimEnd('/'); break;
                    case "--in":        o.InputPath = Take("--in", args, ref i); break;
                    case "--out":       o.OutputPath = Take("--out", args, ref i); break;
                    case "--no-header": o.WriteHeader = false; break;
                    case "--verify":    o.Verify = Take("--verify", args, ref i); break;
                    default:
                        o.Error = "unknown argument '" + args[i] + "'.";
                        return o;
                }
            }
            catch (Exception ex)
            {
                o.Error = ex.Message;
                return o;
            }
        }

        // Verify mode needs only the token, so the org, db and epoch checks are skipped.
        if (o.Verify != null) return o;

        // The checks run in this order and only the first failure is reported.
        if (string.IsNullOrWhiteSpace(o.Organization)) o.Error = "--org is required.";
        else if (o.DBInfoId <= 0) o.Error = "--db is required and must be a positive DBInfo id.";
        else if (o.Epoch < 1) o.Error = "--epoch must be at least 1.";
        return o;
    }

    /// <summary>
    /// Advances i past the value so the loop does not read the value as the next flag; a flag in
    /// last position has no value and throws.
    /// </summary>
    private static string Take(string name, string[] args, ref int i)
    {
        if (i + 1 >= args.Length) throw new ArgumentException(name + " needs a value.");
        return args[++i];
    }
}

/// <summary>
/// Offline batch link generator for a print vendor.
///
/// Reads one recipient key per line (a bare account number, or the first comma-separated field of a
/// print control file) and emits a CSV of ready-to-print links. Generation happens entirely on the
/// delivery side: no PDF is built, no plaintext statement data is touched, and no archive request is
/// made — the output is self-contained.
///
/// The secret comes from the DELIVERY_LINK_SECRET environment variable, NOT from an argument: an
/// argument would land in the process list and the shell history of a machine that also holds every
/// token ever minted. An environment variable does not.
///
/// The links this produces are only as current as the epoch they are stamped with, and they bypass two
/// things. First, they never see the per-key revocation list, so offline generation stamps the
/// organization epoch only — re-issue any individually revoked key through the API. Second, they
/// leave NO issuance record in the archive; mint through POST /api/Admin/Delivery/Batch instead if
/// your retention or audit policy requires one.
/// </summary>
internal partial class Program
{
    internal static int Run(string[] args)
    {
        // Help is recognized only as the first argument; anywhere else it is an unknown argument.
        // A bare invocation prints usage but exits 1, while explicit help exits 0.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            Usage();
            return args.Length == 0 ? 1 : 0;
        }

        var options = Options.Parse(args);
        if (options.Error != null)
        {
            Console.Error.WriteLine("linkgen: " + options.Error);
            Console.Error.WriteLine("Try 'linkgen --help'.");
            return 1;
        }

        string? secret = Environment.GetEnvironmentVariable("DELIVERY_LINK_SECRET");
        // The secret is checked before either mode, so a verify run without a usable secret also
        // exits 3.
        if (!DeliveryBatchLink.IsConfigured(secret))
        {
            Console.Error.WriteLine(
                "linkgen: $DELIVERY_LINK_SECRET is not set, or is shorter than 32 characters.\n" +
                "         This is the delivery-link secret from the archive's\n" +
                "         ApplicationSettings:DeliveryLink_Secret. It is passed by environment rather than\n" +
                "         as an argument so it does not land in the process list or the shell history.");
            return 3;
        }

        if (options.Verify != null)
        {
            return Verify(secret!, options);
        }

        // One minter serves the whole run and is reused for every line, then disposed when Run
        // returns.
        using var minter = new DeliveryBatchLinkMinter(secret!);

        // Expiry is computed once before the loop, so every token in a run shares it; a start time
        // T with --lifetime 86400 gives exp T + 86400 on every row.
        long exp = options.LifetimeSeconds is null or <= 0
            ? 0
            : DeliveryBatchLink.ToUnix(DateTime.UtcNow) + options.LifetimeSeconds.Value;

        // A "-" or missing path selects the console streams; file output is buffered and
        // overwrites any existing file.
        using var input = OpenInput(options.InputPath);
        using var output = OpenOutput(options.OutputPath);

        long emitted = 0;
        long skipped = 0;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // The header is written even when no data lines follow.
        if (options.WriteHeader)
        {
            output.WriteLine("recipientKey,period,token,link");
        }

        for (string? line; (line = input.ReadLine()) != null; )
        {
            string trimmed = line.Trim();
            // Blank lines and lines starting with '#' are counted as skipped and reported in the
            // summary.
            if (trimmed.Length == 0 || trimmed[0] == '#')
            {
                skipped++;
                continue;
            }

            // Control-file lines are comma-separated and the account is the first field.
            int comma = trimmed.IndexOf(',');
            // Only the first comma splits and quotes are not interpreted; "  12345 , J SMITH, 3"
            // yields key "12345", while ",x" yields an empty key and is skipped.
            string key = (comma >= 0 ? trimmed[..comma] : trimmed).Trim();
            if (key.Length == 0)
            {
                skipped++;
                continue;
            }

            // Org, period, db id, formats, expiry and epoch are the same on every row; only Key
            // changes per line.
            string token = minter.Mint(new DeliveryBatchLink.BatchLinkClaims
            {
                Org = options.Organization!,
                Key = key,
                Period = options.Period,
                DBInfoId = options.DBInfoId,
                Formats = options.Formats,
                Exp = exp,
                Epoch = options.Epoch
            });

            // The token is percent-escaped for the query string; without --base-url the link
            // column is left empty.
            string link = options.BaseUrl == null
                ? ""
                : options.BaseUrl + "/portal?t=" + Uri.EscapeDataString(token);

            // Each field goes through Csv so a key or period containing a comma or quote cannot
            // shift the columns.
            output.WriteLine($"{Csv(key)},{Csv(options.Period)},{Csv(token)},{Csv(link)}");
            emitted++;
        }

        // AutoFlush is off for file output, so this pushes the buffered rows out before the
        // summary is printed.
        output.Flush();
        stopwatch.Stop();

        // Statistics go to standard error so they never mix into CSV written to standard output.
        // The rate is omitted when elapsed time is zero, since that division would give an
        // infinite value.
        Console.Error.WriteLine(
            $"linkgen: {emitted:N0} link(s) in {stopwatch.Elapsed.TotalSeconds:F1}s" +
            (stopwatch.Elapsed.TotalSeconds > 0 ? $" ({emitted / stopwatch.Elapsed.TotalSeconds:N0}/s)" : "") +
            (skipped > 0 ? $"; {skipped:N0} line(s) skipped" : ""));

        // Printed on every successful generation run, whatever epoch was stamped.
        Console.Error.WriteLine(
            $"linkgen: stamped epoch {options.Epoch}. Offline generation cannot read per-customer revocations,\n" +
            "         so links for an individually revoked key will be refused at redemption. Re-issue those\n" +
            "         through POST /api/Admin/Delivery/Batch, which reads the fence.");

        Console.Error.WriteLine(
            "linkgen: this run left NO issuance record in the archive. If your retention or audit policy\n" +
            "         requires one, generate through the API instead.");

        return 0;
    }

    /// <summary>
    /// Checks the token against the current UTC time, printing claims to standard output and the
    /// caveat to standard error. An invalid token returns 1, the same code as a usage error.
    /// </summary>
    internal static int Verify(string secret, Options opts)
    {
        if (DeliveryBatchLink.TryValidate(secret, opts.Verify!, DateTime.UtcNow,
                out var claims, out string reason))
        {
            Console.WriteLine("organization : " + claims.Org);
            Console.WriteLine("recipientKey : " + claims.Key);
            Console.WriteLine("period       : " + (claims.Period ?? "(none)"));
            Console.WriteLine("dbInfoId     : " + claims.DBInfoId);
            Console.WriteLine("formats      : " + (claims.Formats ?? "(policy default)"));
            Console.WriteLine("epoch        : " + claims.Epoch);
            // An Exp of 0 marks a link with no expiry; otherwise the Unix seconds are shown in the
            // sortable "u" UTC form.
            Console.WriteLine("expires      : " + (claims.Exp == 0
                ? "never"
                : DateTimeOffset.FromUnixTimeSeconds(claims.Exp).UtcDateTime.ToString("u")));
            Console.Error.WriteLine(
                "linkgen: the token is authentic and unexpired. Whether it still WORKS also depends on the\n" +
                "         organization and per-key epoch fences, which only the archive can answer.");
            return 0;
        }

        Console.Error.WriteLine("linkgen: link is NOT valid (" + reason + ").");
        return 1;
    }

    internal static TextReader OpenInput(string? path)
    {
        return string.IsNullOrEmpty(path) || path == "-"
            ? Console.In
            : new StreamReader(path, System.Text.Encoding.UTF8);
    }

    internal static TextWriter OpenOutput(string? path)
    {
        // UTF8Encoding(false) writes no byte-order mark, so no BOM bytes precede the first header
        // field.
        return string.IsNullOrEmpty(path) || path == "-"
            ? Console.Out
            : new StreamWriter(path, append: false, new System.Text.UTF8Encoding(false)) { AutoFlush = false };
    }

    /// <summary>
    /// Quotes only when needed: null or empty gives an empty field and a plain value passes
    /// through. A value with a comma, quote, CR or LF is wrapped in quotes with inner quotes
    /// doubled, so a"b,c becomes "a""b,c".
    /// </summary>
    internal static string Csv(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r'))
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Prints the help text to standard output; inside the verbatim string each doubled quote
    /// stands for one quote character.
    /// </summary>
    internal static void Usage()
    {
        Console.WriteLine(
@"linkgen — offline batch delivery-link generator for FENVONO Vault

USAGE
  linkgen --org <ORG> --db <dbInfoId> [options] [--in <file>] [--out <file>]
  linkgen --verify <token>

REQUIRED
  --org <name>          Organization the links belong to.
  --db <id>             DBInfo id of the document base the links resolve against.

OPTIONS
  --period <label>      Statement period bound into each link (""2026-07"" or ""2026"").
  --epoch <n>           Organization batch-link epoch to stamp. Default 1. Read it from
                        GET /api/Admin/Delivery/Policy (batchLinkEpoch) — stamping an epoch
                        below the current one produces links that are refused immediately.
  --formats <list>      Comma-separated formats, e.g. ""PDF"". Clamped by the policy at redemption.
  --lifetime <seconds>  Link lifetime. Omit or pass 0 for links that never expire.
  --base-url <url>      Portal base URL, to emit a ready-made link column.
  --in <file>           Input control file; ""-"" or omitted reads stdin.
  --out <file>          Output CSV; ""-"" or omitted writes stdout.
  --no-header           Do not write the CSV header row.
  --verify <token>      Decode and check one link instead of generating.

INPUT
  One recipient key per line, or a print control file whose FIRST comma-separated field is the
  key. Blank lines and lines starting with '#' are skipped.

ENVIRONMENT
  DELIVERY_LINK_SECRET  The archive's ApplicationSettings:DeliveryLink_Secret (>= 32 chars).
                        Passed by environment, not as an argument, so it stays out of the
                        process list and shell history.

TWO THINGS OFFLINE GENERATION CANNOT DO
  * It cannot read per-customer revocations, so it stamps the organization epoch only. Links for an
    individually revoked key are refused at redemption rather than restoring that customer's access.
  * It leaves no issuance record in the archive. Generate through POST /api/Admin/Delivery/Batch if
    your audit policy needs one.

EXAMPLES
  export DELIVERY_LINK_SECRET='...'
  linkgen --org LANTENO --db 12 --period 2026-07 --epoch 3 \
          --base-url https://statements.bank.example \
          --in cycle-2026-07.csv --out cycle-2026-07-links.csv

  cat accounts.txt | linkgen --org LANTENO --db 12 > links.csv

EXIT CODES
  0 success   1 usage/invalid link   2 unexpected error   3 secret missing or too weak");
    }
}
