using System.Security.Cryptography;
using System.Text;
using PriviRen.RC.DDClientLinux.Host;
using PriviRen.RC.DDClientLinux.Ui;

namespace DDClientLinux.Tests;

/// <summary>The rules under the service's stores and the helper socket's framing.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class AgentStoreTests
{
    [Fact]
    public void UnattendedPasswordRulesAndHash()
    {
        // Seven characters, one short.
        Assert.Equal("Use at least 8 characters.", UnattendedStore.Problem("1234567"));
        Assert.StartsWith("It starts or ends with a blank", UnattendedStore.Problem(" 12345678"));
        // A tab counts as an invisible control character.
        Assert.StartsWith("It holds an invisible control character", UnattendedStore.Problem("1234\t5678"));
        // Exactly eight characters passes.
        Assert.Null(UnattendedStore.Problem("12345678"));

        using var dirs = new AgentServiceTests.Dirs();
        var log = new List<string>();
        var store = new UnattendedStore(dirs.State, log.Add);
        Assert.Null(store.Current);
        store.Set("correct horse 9");
        var first = store.Current!;
        store.Set("correct horse 9");
        var held = store.Current!;
        // A new salt every time, so the same password never gives the same hash twice.
        Assert.NotEqual(first.Salt, held.Salt);
        Assert.NotEqual(first.Hash, held.Hash);
        Assert.True(held.Iterations >= 100_000);
        Assert.Equal(held.Hash, Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2("correct horse 9",
            Convert.FromBase64String(held.Salt), held.Iterations, HashAlgorithmName.SHA256, 32)));

        var file = Path.Combine(dirs.State, "unattended.json");
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        Assert.DoesNotContain("horse", File.ReadAllText(file));
        // Record equality: a fresh load gives back the same salt, hash and iterations.
        Assert.Equal(held, new UnattendedStore(dirs.State, _ => { }).Current);

        store.Clear();
        Assert.Null(store.Current);
        Assert.Null(new UnattendedStore(dirs.State, _ => { }).Current);

        // A corrupt file loads as no password with a warning, not an exception.
        File.WriteAllText(file, "{not json");
        Assert.Null(new UnattendedStore(dirs.State, log.Add).Current);
        Assert.Contains(log, l => l.StartsWith("[UNATTENDED] ⚠") && l.Contains("would not load"));
    }

    [Fact]
    public void TrustedCompaniesAddRenameRemoveAndACorruptFile()
    {
        using var dirs = new AgentServiceTests.Dirs();
        var file = Path.Combine(dirs.State, "trust.json");
        File.WriteAllText(file, """{"Trusted":[],"Blocked":["b-1"]}""");
        var store = new CompanyTrustStore(dirs.State, _ => { });
        Assert.True(store.IsBlocked("b-1"));
        store.AddTrusted("c-1", "First Co");
        // Adding the same company twice keeps a single entry.
        store.AddTrusted("c-1", "First Co");
        Assert.True(store.IsTrusted("c-1"));
        Assert.Single(store.Trusted);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        var since = store.Trusted[0].Since;

        // Trust and blocks follow a renamed company; trust keeps the day it was given.
        Assert.Contains("now Renamed Co (c-2)", store.Rename("c-1", "c-2", "Renamed Co"));
        Assert.Contains("it is neither trusted nor blocked", store.Rename("x-1", "x-2", "Other Co"));
        store.Rename("b-1", "b-2", "Blocked Co");
        var again = new CompanyTrustStore(dirs.State, _ => { });
        Assert.Equal([new CompanyTrustStore.Company("c-2", "Renamed Co", since)], again.Trusted);
        Assert.False(again.IsTrusted("c-1"));
        Assert.True(again.IsBlocked("b-2"));
        Assert.False(again.IsBlocked("b-1"));
        Assert.False(again.IsTrusted("x-2"));

        Assert.True(again.Remove("c-2"));
        // Removing a company that is not there returns false.
        Assert.False(again.Remove("c-2"));
        Assert.Empty(new CompanyTrustStore(dirs.State, _ => { }).Trusted);

        File.WriteAllText(file, "[[[");
        var log = new List<string>();
        var broken = new CompanyTrustStore(dirs.State, log.Add);
        Assert.Empty(broken.Trusted);
        // A corrupt file loses blocks as well as trust.
        Assert.False(broken.IsBlocked("b-2"));
        Assert.Contains(log, l => l.StartsWith("[TRUST] ⚠") && l.Contains("would not load"));
        // Adding after a corrupt load writes a file that loads again.
        broken.AddTrusted("c-3", "Third Co");
        Assert.True(new CompanyTrustStore(dirs.State, _ => { }).IsTrusted("c-3"));
    }

    [Fact]
    public void WireLinesSurviveAnyChunking()
    {
        var a = UiWire.Encode(new UiMessage { T = "consent", Fields = new() { ["COMPANY"] = "Ünïcode Co" } });
        var b = UiWire.Encode(new UiMessage { T = "password-result", Ok = false, Reason = "a;b\nc" });
        // Exactly one newline, at the end, so the newline inside Reason must travel escaped.
        Assert.Equal((byte)'\n', a[^1]);
        Assert.Single(a, (byte)'\n');
        // An Ok of false is left out of the line entirely.
        Assert.DoesNotContain("Ok", Encoding.UTF8.GetString(a));

        var r = new UiWire.LineReader(new Trickle([.. a, .. "garbage\n"u8, .. b]));
        Assert.Equal("Ünïcode Co", UiWire.Decode(r.ReadLine()!)!.Fields!["COMPANY"]);
        // A line that is no message decodes to null, and reading carries on after it.
        Assert.Null(UiWire.Decode(r.ReadLine()!));
        var m = UiWire.Decode(r.ReadLine()!)!;
        Assert.Equal(("password-result", false, "a;b\nc"), (m.T, m.Ok, m.Reason));
        // At the end of the stream ReadLine gives null.
        Assert.Null(r.ReadLine());
    }

    /// <summary>Gives at most three bytes a read, splitting lines and characters alike.</summary>
    sealed class Trickle(byte[] bytes) : MemoryStream(bytes)
    {
        /// <summary>
        /// Three bytes a read split two-byte characters such as "Ü" across reads.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 3));
    }
}
