/*
 * Tests PasswordVault as a whole: creating, saving, locking and reopening the encrypted vault
 * file, changing the master password, importing CSV exports, TOTP codes, strength grading and
 * password generation. The tests share one vault file under Paths.UserData, so the class joins the
 * "settings" collection, which runs its tests one at a time.
 */
using Dranoto.Core.Vault;
using Dranoto.Core.Util;

namespace Dranoto.Core.Tests;

[Collection("settings")]
public class VaultTests
{
    static string VaultFile => Path.Combine(Paths.UserData, "vault.dat");

    /// <summary>
    /// Deletes any earlier vault file so that Create starts from nothing and no test sees another
    /// test's entries.
    /// </summary>
    static PasswordVault Fresh(string master)
    {
        if (File.Exists(VaultFile)) File.Delete(VaultFile);
        var v = new PasswordVault();
        v.Create(master);
        return v;
    }

    [Fact]
    public void Vault_KeepsEntriesEncrypted_AndOnlyTheMasterPasswordOpensIt()
    {
        // Create rejects a master password this short with ArgumentException.
        Assert.Throws<ArgumentException>(() => Fresh("short"));
        var v = Fresh("master password 1");
        v.Entries.Add(new VaultEntry { Title = "Bank", Username = "ann", Password = "s3cret-Bank!", TotpSecret = "JBFHX9CSUMMI2IFV" });
        v.Save();
        v.Lock();
        Assert.False(v.IsUnlocked);
        Assert.Empty(v.Entries);
        // The raw file must not hold the plaintext password.
        Assert.DoesNotContain("s3cret", File.ReadAllText(VaultFile));

        // A new instance has only the file to read, so this proves that Save persisted the entry.
        var again = new PasswordVault();
        // A wrong password returns false instead of throwing, and the vault stays locked.
        Assert.False(again.Unlock("master password 2"));
        Assert.False(again.IsUnlocked);
        Assert.True(again.Unlock("master password 1"));
        var e = Assert.Single(again.Entries);
        Assert.Equal(("Bank", "ann", "s3cret-Bank!"), (e.Title, e.Username, e.Password));

        again.ChangeMaster("a brand new master");
        // ChangeMaster must rewrite the file, because fresh instances accept only the new
        // password.
        Assert.False(new PasswordVault().Unlock("master password 1"));
        Assert.True(new PasswordVault().Unlock("a brand new master"));
    }

    [Fact]
    public void ImportCsv_ReadsBrowserExportsWithQuotesAndAnyColumnOrder()
    {
        var v = Fresh("master password 1");
        var csv = Path.Combine(TestHome.NewFolder(), "export.csv");
        // The header order differs from the entry fields. The first row has a comma, a doubled
        // quote and a newline inside quoted fields. The last row has only a name.
        File.WriteAllText(csv, "url,username,password,name,note\r\n" +
                               "https://mail.example/login,ann,\"pa,ss\"\"word\",Mail,\"two\nlines\"\r\n" +
                               "https://shop.example/,bob,hunter22,,\r\n" +
                               ",,,Empty,\r\n");
        // The row with no url, username or password is skipped, so 3 rows give 2 entries.
        Assert.Equal(2, v.ImportCsv(csv));
        var mail = v.Entries.Single(x => x.Title == "Mail");
        Assert.Equal(("ann", "pa,ss\"word", "two\nlines"), (mail.Username, mail.Password, mail.Notes));
        Assert.Equal("shop.example", v.Entries.Single(x => x.Username == "bob").Title);

        // ImportCsv must save by itself, since a fresh instance sees both entries after Lock.
        v.Lock();
        var back = new PasswordVault();
        Assert.True(back.Unlock("master password 1"));
        Assert.Equal(2, back.Entries.Count);
    }

    [Theory]   // RFC 6238 appendix B (SHA-1), last six digits
    [InlineData(59, "287082")]
    [InlineData(1111111109, "081804")]
    [InlineData(1234567890, "005924")]
    [InlineData(2000000000, "279037")]
    public void Totp_MatchesTheRfcTestValues(long unix, string code) =>
        Assert.Equal(code, PasswordVault.Totp("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", DateTimeOffset.FromUnixTimeSeconds(unix)));

    [Fact]
    public void Totp_RefusesSecretsThatAreNotBase32()
    {
        Assert.Null(PasswordVault.Totp("not-base32!"));
        Assert.Null(PasswordVault.Totp(""));
        // Lowercase letters and spaces in the secret are still accepted.
        Assert.Matches(@"^\d{6}$", PasswordVault.Totp("jbsw y3dp ehpk 3pxp")!);
    }

    [Fact]
    public void Strength_GradesLengthAndKinds_CommonWordsAreWeak()
    {
        Assert.Equal((0, "Empty"), PasswordVault.Strength(""));
        Assert.Equal("Weak", PasswordVault.Strength("abc").label);
        // It is long and has every kind of character, yet it is still weak.
        Assert.Equal("Weak", PasswordVault.Strength("MyPassword2024!!").label);
        Assert.Equal("Weak", PasswordVault.Strength("aaaaaaaaaaaaaaaa").label);
        Assert.Equal((2, "Fair"), PasswordVault.Strength("lowercaseonly"));
        Assert.Equal((3, "Good"), PasswordVault.Strength("Tr0ub4dor&3x"));
        Assert.Equal((4, "Strong"), PasswordVault.Strength("correct-Horse-battery-9"));
    }

    [Fact]
    public void Generate_HasTheLengthAndEveryKindOfCharacter()
    {
        var p = PasswordVault.Generate(20);
        Assert.Equal(20, p.Length);
        Assert.Contains(p, char.IsLower);
        Assert.Contains(p, char.IsUpper);
        Assert.Contains(p, char.IsDigit);
        Assert.Contains(p, c => !char.IsLetterOrDigit(c));
        Assert.NotEqual(p, PasswordVault.Generate(20));
        // A requested length of 2 is raised to 4.
        Assert.Equal(4, PasswordVault.Generate(2).Length);
    }
}
