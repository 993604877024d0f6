using System.IO;
using HarmonyLib;
using StarPlatinumMod;
using Xunit;

/// <summary>One test a job of the plan, each driven the way a player drives it.</summary>
public class JobTests
{
    [Fact]
    public void Loading_BindsLoadsPatchesAndStarts_AndStaysInactiveWithoutTheBundle()
    {
        Assert.Contains("Star Platinum 0.2.2 загружен.", Play.LoadLog);
        Assert.Contains("SummonKey = F", File.ReadAllText("BepInEx/config/local.starplatinum.cfg"));
        StarPlatinumController controller = StarPlatinumController.Instance;
        Assert.NotNull(controller);
        Assert.Contains("STAR PLATINUM STAND", Play.Run("start", "type store"));

        string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "starplatinum");
        File.Move(bundle, bundle + ".away");
        try
        {
            string log = Play.Capture(() => new Host(false));
            Assert.Contains("[Error  :Star Platinum] Не найден AssetBundle", log);
            Assert.DoesNotContain("загружен", log);
        }
        finally { File.Move(bundle + ".away", bundle); }
        Assert.Same(controller, StarPlatinumController.Instance);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Terminal), "ParsePlayerSentence")).Prefixes);
    }
}
