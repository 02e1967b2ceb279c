/*
 * Runs each job through Program.Run as the top-level code calls it, then the rules the jobs rest
 * on. The tests set DELIVERY_LINK_SECRET and swap the console streams, so they never run in
 * parallel.
 */
using DEPOSITORY.API.DOMAIN.Services.Delivery;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LinkgenTests
{
    /// <summary>
    /// Exactly 32 characters, the shortest secret IsConfigured accepts; Secret[..31] in the refusal
    /// test falls one short.
    /// </summary>
    private const string Secret = "0123456789abcdef0123456789abcdef";

    /// <summary>Runs linkgen with the given secret and returns its exit code, stdout and stderr.</summary>
    private static (int Code, string Out, string Err) Run(string? secret, params string[] args)
    {
        // A null value removes the variable, so a run can see no secret at all.
        Environment.SetEnvironmentVariable("DELIVERY_LINK_SECRET", secret);
        TextWriter oldOut = Console.Out, oldErr = Console.Error;
        var output = new StringWriter();
        var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // Tuple elements are evaluated left to right, so both writers are read only after
            // Program.Run has returned.
            return (Program.Run(args), output.ToString(), error.ToString());
        }
        finally
        {
            // Restoring in finally means a run that throws still gives later tests the real
            // console back.
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    /// <summary>
    /// An exp of 0 mints a link that never expires. Any other value is the Unix second from which
    /// TryValidate refuses it.
    /// </summary>
    private static string MintOne(long exp)
    {
        using var minter = new DeliveryBatchLinkMinter(Secret);
        return minter.Mint(new DeliveryBatchLink.BatchLinkClaims { Org = "LANTENO", Key = "12345", DBInfoId = 12, Exp = exp });
    }

    [Fact]
    public void MintsOneRowPerKeyFromFileToFile()
    {
        string input = Path.GetTempFileName(), output = Path.GetTempFileName();
        // The test expects "A100" and the trimmed "12345" to become the two rows. The blank line,
        // the comment and the line with an empty first field make up the three skipped lines.
        File.WriteAllText(input, "A100\n  12345 , J SMITH, 3\n\n# comment\n,x\n");

        var (code, _, err) = Run(Secret, "--org", "LANTENO", "--db", "12", "--period", "2026-07", "--epoch", "3",
            "--formats", "PDF", "--base-url", "https://statements.bank.example/", "--in", input, "--out", output);

        Assert.Equal(0, code);
        Assert.Contains("2 link(s)", err);
        Assert.Contains("3 line(s) skipped", err);
        string[] lines = File.ReadAllLines(output);
        Assert.Equal(3, lines.Length);
        Assert.Equal("recipientKey,period,token,link", lines[0]);
        // Splitting on commas is enough here because no field holds a comma. A base64url token has
        // none, and EscapeDataString escapes them in the link.
        string[] row = lines[2].Split(',');
        Assert.Equal(["12345", "2026-07"], row[..2]);
        // The expected link shows that a base URL ending in a slash gets no second slash before
        // portal.
        Assert.Equal("https://statements.bank.example/portal?t=" + Uri.EscapeDataString(row[2]), row[3]);
        Assert.True(DeliveryBatchLink.TryValidate(Secret, row[2], DateTime.UtcNow, out var claims, out _));
        Assert.Equal(("LANTENO", "12345", 12, "PDF", 0L, 3),
            (claims.Org, claims.Key, claims.DBInfoId, claims.Formats, claims.Exp, claims.Epoch));
    }

    [Fact]
    public void VerifyPrintsClaimsOfAnAuthenticToken()
    {
        var (code, output, _) = Run(Secret, "--verify", MintOne(0));

        Assert.Equal(0, code);
        Assert.Contains("recipientKey : 12345", output);
        Assert.Contains("expires      : never", output);
    }

    [Fact]
    public void VerifyRefusesATamperedToken()
    {
        string token = MintOne(0);
        // Changing the last character alters the encoded signature that TryValidate compares, so
        // this fails as a bad signature, not as malformed.
        string tampered = token[..^1] + (token[^1] == 'A' ? 'B' : 'A');

        var (code, output, err) = Run(Secret, "--verify", tampered);

        Assert.Equal(1, code);
        Assert.Empty(output);
        Assert.Contains("link is NOT valid (bad signature).", err);
    }

    [Fact]
    public void HelpExitsZeroButABareRunExitsOne()
    {
        var (code, output, _) = Run(Secret, "--help");
        Assert.Equal(0, code);
        Assert.Contains("USAGE", output);

        // With no arguments at all the run exits 1, unlike --help.
        Assert.Equal(1, Run(Secret).Code);
    }

    [Fact]
    public void ASecretShorterThan32CharactersIsRefused()
    {
        // The token is minted with the full secret, but the run stops with exit 3 and names the
        // variable before checking it.
        var (code, _, err) = Run(Secret[..31], "--verify", MintOne(0));

        Assert.Equal(3, code);
        Assert.Contains("DELIVERY_LINK_SECRET", err);
    }

    /// <summary>
    /// Each row fails differently: a non-numeric db, no org, db 0, epoch 0, an unknown flag, and a
    /// flag missing its value.
    /// </summary>
    [Theory]
    [InlineData("--org", "O", "--db", "x")]
    [InlineData("--db", "12")]
    [InlineData("--org", "O", "--db", "0")]
    [InlineData("--org", "O", "--db", "12", "--epoch", "0")]
    [InlineData("--org", "O", "--db", "12", "--bogus")]
    [InlineData("--org", "O", "--db")]
    public void ParseReportsBadArguments(params string[] args)
    {
        Assert.NotNull(Options.Parse(args).Error);
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("12345", "12345")]
    [InlineData("a\"b,c", "\"a\"\"b,c\"")]
    [InlineData("a\nb", "\"a\nb\"")]
    public void CsvQuotesOnlyWhenNeeded(string? value, string expected)
    {
        Assert.Equal(expected, Program.Csv(value));
    }

    [Fact]
    public void TryValidateRefusesMalformedAndExpiredTokens()
    {
        Assert.False(DeliveryBatchLink.TryValidate(Secret, "no-dot", DateTime.UtcNow, out _, out string reason));
        Assert.Equal("malformed token", reason);

        // Exp is the first second at which the link is refused.
        string token = MintOne(1000);
        // DateTime.UnixEpoch is UTC, so ToUnix gives exactly 999 and 1000. At 999 the check Exp <=
        // now is false and the token passes. At 1000 it is true and the token is expired.
        Assert.True(DeliveryBatchLink.TryValidate(Secret, token, DateTime.UnixEpoch.AddSeconds(999), out _, out _));
        Assert.False(DeliveryBatchLink.TryValidate(Secret, token, DateTime.UnixEpoch.AddSeconds(1000), out _, out reason));
        Assert.Equal("expired", reason);
    }
}
