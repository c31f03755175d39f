using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[Collection("server")]
public class UpdateTests
{
    private readonly ServerFixture fixture;
    public UpdateTests(ServerFixture fixture) { this.fixture = fixture; }

    [Fact]
    public async Task CheckFindsTheServedReleaseAndTheFilesThatDiffer()
    {
        Manifest m = Engine.Verify(await Engine.FetchManifest());
        Assert.Equal(7, m.sequence);
        Assert.Equal(new[] { "Neue Bots." }, m.notes);
        Assert.Equal(new[] { "Data/enUS/wow-update-enUS-18413.MPQ", "Data/wow-update-base-18413.MPQ", "Interface/AddOns/LocalMoPBots/Bots.lua" }, Engine.Changed(m, fixture.Client()).Select(e => e.path));
    }

    [Fact]
    public void VerifyRefusesAManifestSignedWithAnotherKey()
    {
        byte[] payload = Convert.FromBase64String(Engine.Json.Deserialize<Envelope>(fixture.Server.Latest).payload);
        using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
        {
            string forged = Engine.Json.Serialize(new Envelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(other.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
            Assert.Equal("Signatur ungültig. Das Update wurde nicht installiert.", Assert.Throws<InvalidOperationException>(() => Engine.Verify(forged)).Message);
        }
    }
}
