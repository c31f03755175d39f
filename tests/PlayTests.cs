/*
 * Checks pointing the client at a server. PlayTests writes the server's signed address into a
 * client's WTF/Config.wtf through the shared fixture, ServerAddressTests pins what
 * ServerConnection.Verify and PublicIPv4 accept, and RealmConfigTests pins how RealmConfig.Rewrite
 * edits the raw config bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[Collection("server")]
public class PlayTests
{
    private readonly ServerFixture fixture;
    public PlayTests(ServerFixture fixture) { this.fixture = fixture; }

    [Fact]
    public async Task PlayWritesTheServedAddressAndBacksUpTheOldConfig()
    {
        string client = fixture.Client(), address = await Engine.FetchServerAddress();
        Assert.Equal("198.51.101.20", address);
        byte[] old = Encoding.ASCII.GetBytes("SET locale \"enUS\"\r\nSET realmlist \"old.example\"\r\n");
        Directory.CreateDirectory(Path.Combine(client, "WTF")); File.WriteAllBytes(Path.Combine(client, "WTF/Config.wtf"), old);
        // True means the file was rewritten; the second call finds the address already set and
        // returns false, and the Single below proves that call made no second backup.
        Assert.True(Engine.ConfigureServer(client, address, true));
        Assert.Equal("SET locale \"enUS\"\r\nSET realmlist \"198.51.101.20\"\r\n", File.ReadAllText(Path.Combine(client, "WTF/Config.wtf")));
        Assert.False(Engine.ConfigureServer(client, address, true));
        Assert.Equal(old, File.ReadAllBytes(Directory.GetFiles(Path.Combine(client, "NackensWorld-Backups"), "Config.wtf", SearchOption.AllDirectories).Single()));
    }
}

public class ServerAddressTests
{
    private const long Now = 1000000;

    private static GameConnection Valid() { return new GameConnection { schema = 1, kind = "nackens-world-connection", address = "198.51.101.20", authPort = 3724, worldPort = 8085, issuedAt = Now + 60, expiresAt = Now + 600 }; }

    [Fact]
    public void VerifyTakesOnlyAFreshSignedAddress()
    {
        using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048), other = new RSACryptoServiceProvider(2048))
        {
            string publicKey = key.ToXmlString(false);
            Assert.Equal("198.51.101.20", ServerConnection.Verify(GameServer.Sign(key, Valid()), publicKey, Now).address);
            // With the clock fixed at Now, each change crosses one limit: issued 61 s ahead where
            // 60 passes, issued 601 s back with a 602 s span, a 601 s span where 540 passes,
            // expiry exactly at Now, or a port, kind or private address unlike the valid one;
            // every case must fail with the stale message.
            Action<GameConnection>[] stale = {
                c => c.issuedAt = Now + 61,
                c => { c.issuedAt = Now - 601; c.expiresAt = Now + 1; },
                c => c.expiresAt = c.issuedAt + 601,
                c => { c.issuedAt = Now - 300; c.expiresAt = Now; },
                c => c.authPort = 3725,
                c => c.worldPort = 8086,
                c => c.kind = "other",
                c => c.address = "10.0.0.1",
            };
            foreach (Action<GameConnection> change in stale)
            {
                GameConnection c = Valid(); change(c);
                Assert.StartsWith("Die Serveradresse ist nicht aktuell.", Assert.Throws<InvalidOperationException>(() => ServerConnection.Verify(GameServer.Sign(key, c), publicKey, Now)).Message);
            }
            Assert.Equal("Die Serveradresse hat keine gültige Signatur.", Assert.Throws<InvalidOperationException>(() => ServerConnection.Verify(GameServer.Sign(other, Valid()), publicKey, Now)).Message);
        }
    }

    [Theory]
    [InlineData("198.51.101.20", true)]
    [InlineData("10.1.2.3", false)]
    [InlineData("172.16.0.1", false)]
    [InlineData("192.168.1.1", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData("100.64.0.1", false)]
    [InlineData("169.254.1.1", false)]
    [InlineData("192.0.2.1", false)]
    [InlineData("192.0.3.1", true)]
    [InlineData("192.2.0.1", true)]
    [InlineData("198.51.100.1", false)]
    [InlineData("203.0.113.1", false)]
    [InlineData("198.18.0.1", false)]
    [InlineData("224.0.0.1", false)]
    [InlineData("0.1.2.3", false)]
    [InlineData("8.08.8.8", false)]
    [InlineData("8.8.8.256", false)]
    public void PublicIPv4RefusesEveryNonPublicRange(string address, bool isPublic)
    {
        // Private, loopback, shared, link-local, documentation, benchmarking, multicast and
        // zero-first ranges are refused, as is text with a leading-zero or over-255 octet;
        // neighbours of the first documentation block pass, so blocks must be matched exactly.
        Assert.Equal(isPublic, ServerConnection.PublicIPv4(address));
    }
}

public class RealmConfigTests
{
    private const string Line = "SET realmlist \"a.example\"";

    [Fact]
    public void RewriteKeepsTheFilesEncodingAndLineEndings()
    {
        // UTF-8 and both UTF-16 byte orders with a BOM must keep their preamble, encoding and CRLF
        // endings; the lowercase realmlist line shows that the key matches regardless of case.
        foreach (Encoding e in new Encoding[] { new UTF8Encoding(true), new UnicodeEncoding(false, true), new UnicodeEncoding(true, true) })
        {
            byte[] before = e.GetPreamble().Concat(e.GetBytes("SET a \"ö\"\r\nset realmlist x\r\n")).ToArray();
            Assert.Equal(e.GetPreamble().Concat(e.GetBytes("SET a \"ö\"\r\n" + Line + "\r\n")), RealmConfig.Rewrite(before, "a.example"));
        }
        // Without a BOM, bytes that are not valid UTF-8 stay unchanged, and the new line is
        // appended as ASCII with the file's own LF ending.
        byte[] latin = { (byte)'S', (byte)'E', (byte)'T', (byte)' ', (byte)'a', (byte)' ', 0xF6, (byte)'\n' };
        Assert.Equal(latin.Concat(Encoding.ASCII.GetBytes(Line + "\n")), RealmConfig.Rewrite(latin, "a.example"));
        // A UTF-8 BOM followed by invalid UTF-8 is refused.
        Assert.Equal("Die Verbindungsdatei hat eine beschädigte Zeichenkodierung.", Assert.Throws<InvalidOperationException>(() => RealmConfig.Rewrite(new byte[] { 0xEF, 0xBB, 0xBF, 0xF6, (byte)'\n' }, "a.example")).Message);
    }

    /// <summary>
    /// The first realmlist is replaced in place and later ones are dropped; CR-only endings stay; a
    /// missing last ending is added in the file's style before the appended line, and an empty file
    /// gets the line with CRLF.
    /// </summary>
    [Theory]
    [InlineData("SET a 1\nSET realmlist old\nSET b 2\nSET realmlist other\n", "SET a 1\n" + Line + "\nSET b 2\n")]
    [InlineData("SET a 1\rSET realmlist old\rSET b 2\r", "SET a 1\r" + Line + "\rSET b 2\r")]
    [InlineData("SET a 1\r\nSET b 2", "SET a 1\r\nSET b 2\r\n" + Line + "\r\n")]
    [InlineData("", Line + "\r\n")]
    public void RewriteReplacesTheFirstRealmlistAndDropsTheRest(string before, string after)
    {
        Assert.Equal(after, Encoding.UTF8.GetString(RealmConfig.Rewrite(Encoding.UTF8.GetBytes(before), "a.example")));
    }

    [Fact]
    public void RewriteRefusesAnAddressThatIsNoHostName()
    {
        // A quote and line break in the address would end the value and start another line, so the
        // address is refused.
        Assert.Equal("Ungültige Serveradresse.", Assert.Throws<InvalidOperationException>(() => RealmConfig.Rewrite(new byte[0], "a.example\"\r\nSET x")).Message);
    }
}
