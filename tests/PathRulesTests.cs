/*
 * Pins Engine's path rules: SafePath must reject escaping, backslashed, rooted, device-named,
 * dot-ended or empty segments and must not pass through a linked folder, while Allowed admits only
 * set names.
 */
using System;
using System.IO;
using Xunit;

public class PathRulesTests
{
    [Theory]
    [InlineData("../Wow.exe")]
    [InlineData("Data/../../Wow.exe")]
    [InlineData("Data\\enUS\\x.MPQ")]
    [InlineData("C:/Wow.exe")]
    [InlineData("/etc/passwd")]
    [InlineData("Data/CON.txt")]
    [InlineData("Data./x.MPQ")]
    [InlineData("Data//x.MPQ")]
    public void SafePathRefusesUnsafeShapes(string relative)
    {
        Assert.Throws<InvalidOperationException>(() => Engine.SafePath(Path.GetTempPath(), relative));
    }

    [Fact]
    public void SafePathResolvesInsideTheRootButNotThroughALinkedFolder()
    {
        string root = Path.Combine(Path.GetTempPath(), "nw-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "Data"));
        Assert.Equal(Path.Combine(root, "Data", "enUS", "x.MPQ"), Engine.SafePath(root, "Data/enUS/x.MPQ"));
        // Runs the ln command, so this test needs a system that has it; the linked Interface
        // folder points at the temp folder, which lies outside root.
        System.Diagnostics.Process.Start("ln", "-s " + Path.GetTempPath() + " " + Path.Combine(root, "Interface")).WaitForExit();
        Assert.Throws<InvalidOperationException>(() => Engine.SafePath(root, "Interface/AddOns/LocalMoPBots/Bots.lua"));
    }

    [Theory]
    [InlineData("Wow.exe", true)]
    [InlineData("Data/enUS/wow-update-enUS-18413.MPQ", true)]
    [InlineData("Interface/AddOns/LocalMoPBots/Bots.lua", true)]
    [InlineData("Interface/AddOns/LocalMoPBots/Art/Icon.BLP", true)]
    [InlineData("Interface/AddOns/LocalMoPBots/Bots.dll", false)]
    [InlineData("Interface/AddOns/OtherAddon/Bots.lua", false)]
    [InlineData("Data/other.MPQ", false)]
    [InlineData("wow.exe", false)]
    public void AllowedNamesOnlyTheClientFilesAndTheAddOn(string path, bool allowed)
    {
        // Names match case-sensitively, and inside the allowed add-on folder some file types pass
        // while others, such as .dll, do not.
        Assert.Equal(allowed, Engine.Allowed(path));
    }
}
