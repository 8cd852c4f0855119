using System.IO;
using System.Linq;
using BepInEx.Logging;
using VikingQoL.Core;
using Xunit;

namespace VikingQoL.Tests;

public class CoreTests : GameTest
{
    [Fact]
    public void Load_writes_every_setting_and_patches_everything()
    {
        string file = ModConfig.File.ConfigFilePath;
        Assert.Equal("dralavan.vikingqol.cfg", Path.GetFileName(file));
        string text = File.ReadAllText(file);
        Assert.Contains("[Server - Stacks]", text);
        Assert.Contains("[Personal - Map]", text);
        foreach (var pair in ModConfig.File)
            Assert.Contains(pair.Key.Key + " = ", text);
        Assert.Contains(ManualLogSource.History, l => l.EndsWith("VikingQoL 1.4.0 loaded (client)."));
        Assert.DoesNotContain(ManualLogSource.History, l => l.Contains("Failed to patch"));
    }
}
