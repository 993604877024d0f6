/*
 * Drives the mod end to end through Play, which runs text commands such as press, click, hold,
 * wait, enemy, join and recv against a host and returns what they printed. Every assertion
 * therefore matches console lines: shown and hidden objects, animator triggers, sounds, hits, tips
 * and network bytes. Play.Bought starts a round where the stand is owned and Play.Fresh one where
 * it is not. Tests share only the loaded plug-in and its patches.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using StarPlatinumMod;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>One test a job of the plan, each driven the way a player drives it.</summary>
public class JobTests
{
    [Fact]
    public void Loading_BindsLoadsPatchesAndStarts_AndStaysInactiveWithoutTheBundle()
    {
        // Play.LoadLog holds what the first load printed; the config assertion depends on Bind
        // saving at once to BepInEx/config/GUID.cfg.
        Assert.Contains("Star Platinum 0.2.2 загружен.", Play.LoadLog);
        Assert.Contains("SummonKey = F", File.ReadAllText("BepInEx/config/local.starplatinum.cfg"));
        StarPlatinumController controller = StarPlatinumController.Instance;
        Assert.NotNull(controller);
        Assert.Contains("STAR PLATINUM STAND", Play.Run("start", "type store"));

        // The asset bundle file beside the plug-in DLL is moved away so that a second Host fails
        // to find it; the finally block puts it back, since the other tests need it.
        string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "starplatinum");
        File.Move(bundle, bundle + ".away");
        try
        {
            string log = Play.Capture(() => new Host(false));
            Assert.Contains("[Error  :Star Platinum] Не найден AssetBundle", log);
            Assert.DoesNotContain("загружен", log);
        }
        finally { File.Move(bundle + ".away", bundle); }
        // The failed load must keep the first controller and must not patch ParsePlayerSentence a
        // second time, hence exactly one prefix.
        Assert.Same(controller, StarPlatinumController.Instance);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Terminal), "ParsePlayerSentence")).Prefixes);
    }

    [Fact]
    public void Settings_OldDefaultKeysAndTimeStopBecomeTheNewOnes()
    {
        // The stored values H, Y and 5 must come back as C, T and 9, so these old stored values
        // are replaced by the new ones on load.
        Play.WithSettings("[Controls]\nTimeStopKey = H\nTauntKey = Y\n[TimeStop]\nDuration = 5\n", path =>
        {
            Assert.Equal(Key.C, StarPlatinumConfig.TimeStopKey.Value);
            Assert.Equal(Key.T, StarPlatinumConfig.TauntKey.Value);
            Assert.Equal(9f, StarPlatinumConfig.TimeStopDuration.Value);
        });
    }

    [Fact]
    public void Shop_ListsTheStand_BuysWithCreditsOrSaysTheyAreShort_DenyCancels()
    {
        Play.Fresh();
        Assert.Contains("* STAR PLATINUM STAND  //  Price: 1000 credits   (type STAR PLATINUM)", Play.Run("type store"));
        Assert.Contains("Type CONFIRM to buy or DENY to cancel.", Play.Run("type star platinum"));
        Assert.Contains("Not enough credits.\nPrice: 1000   You have: 0", Play.Run("type confirm"));
        // The sell command raises credits to the 1000 price; a cancelled purchase prints no
        // [credits] line, while buying syncs 1000 - 1000 = 0.
        Play.Run("sell 1000");
        string denied = Play.Run("type star platinum", "type deny");
        Assert.Contains("Purchase cancelled.", denied);
        Assert.DoesNotContain("[credits]", denied);
        string bought = Play.Run("type star platinum", "type confirm");
        Assert.Contains("[credits] 0", bought);
        Assert.Contains("Purchase complete.", bought);
        Assert.Contains("You already own the stand.", Play.Run("type star platinum"));
    }

    [Fact]
    public void Summon_OnlyOnceBought_FadesInFollowsAndFadesOut()
    {
        Play.Fresh();
        string unbought = Play.Run("press F");
        Assert.Contains("[tip] Star Platinum: Buy the stand at the ship terminal: type STAR PLATINUM (1000 credits).", unbought);
        Assert.DoesNotContain("Summon", unbought);

        Play.Bought();
        string summoned = Play.Run("press F");
        // Clone paths sit under StarPlatinum_ plus the player's number: 0 for the local player
        // here, and StarPlatinum_1 for client 1 in the multiplayer test.
        Assert.Contains("[shown] StarPlatinum_0/StarPlatinum(Clone)", summoned);
        Assert.Contains("[anim StarPlatinum_0/StarPlatinum(Clone)] Summon", summoned);

        Transform owner = StartOfRound.Instance.localPlayerController.transform;
        // After a second of frames, the stand must be within 2 units of an owner moved 10 units
        // away.
        owner.position = new Vector3(10f, 0f, 0f);
        Play.Run("wait 1");
        // Reads the controller's private stands map by reflection; key 0 is the local player's
        // stand.
        Dictionary<int, StarPlatinumStand> stands = (Dictionary<int, StarPlatinumStand>)typeof(StarPlatinumController)
            .GetField("stands", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(StarPlatinumController.Instance);
        Assert.True((stands[0].transform.position - owner.position).magnitude < 2f);

        string dismissed = Play.Run("press F");
        Assert.Contains("[anim StarPlatinum_0/StarPlatinum(Clone)] Dismiss", dismissed);
        // Dismiss starts a fade, so the object is hidden only after about a second more.
        Assert.DoesNotContain("[hidden]", dismissed);
        Assert.Contains("[hidden] StarPlatinum_0/StarPlatinum(Clone)", Play.Run("wait 1.3"));
    }

    [Fact]
    public void SinglePunch_HitsEnemiesInReachAfterTheDelay_WithTheShovelForceTimesTheMultiplier()
    {
        Play.Bought();
        Play.Run("enemy 10", "enemy 10 3", "press F");
        // There are two enemies with 10 hp each. The hit lands only after a delay, and the stub
        // shovel force of 1 times the multiplier gives 2, leaving hp 8 on each.
        string punch = Play.Run("click");
        Assert.Matches(@"\] Punch[RL]\n\[sound\] sp_punch", punch);
        Assert.DoesNotContain("[hit]", punch);
        Assert.Equal(2, Regex.Matches(Play.Run("wait 0.3"), @"\[hit\] Enemy\d+ takes 2, hp 8").Count);
    }

    [Fact]
    public void Barrage_HitsEveryTickUntilReleased()
    {
        Play.Bought();
        Play.Run("enemy 100", "press F", "join 1");
        string start = Play.Run("hold");
        Assert.Contains("[anim StarPlatinum_0/StarPlatinum(Clone)] Barrage=True", start);
        Assert.Contains("[sound] sp_barrage", start);
        Assert.Contains("[net] to 1: 04 00 03 84", start);
        // Holding hits repeatedly with force 1; a second of ticks must give at least three hits.
        Assert.True(Regex.Matches(Play.Run("wait 1"), @"takes 1, hp").Count >= 3);
        string stop = Play.Run("release");
        Assert.Contains("[anim StarPlatinum_0/StarPlatinum(Clone)] Barrage=False", stop);
        Assert.Contains("[sound stop] sp_barrage", stop);
        Assert.Contains("[net] to 1: 05 00 00 00", stop);
        // Once the button is released, no further tick may hit.
        Assert.DoesNotContain("[hit]", Play.Run("wait 1"));
    }

    /// <summary>
    /// Reads the number after "clock " in the status line, with invariant culture.
    /// </summary>
    static float Clock(string status)
    {
        return float.Parse(Regex.Match(status, @"clock ([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    [Fact]
    public void TimeStop_FreezesEnemiesAndTheClock_ThenAllResume()
    {
        Play.Bought();
        Play.Run("enemy 100 3", "press F");
        string stop = Play.Run("press C");
        Assert.Contains("[anim StarPlatinum_0/StarPlatinum(Clone)] TimeStop", stop);
        Assert.Contains("[sound] sp_timestop", stop);
        string frozen = Play.Run("status");
        Assert.Contains("enabled False, animator speed 0, agent stopped True, voice paused True", frozen);
        // The clock, read one second apart, must not move while time is stopped.
        Assert.Equal(Clock(frozen), Clock(Play.Run("wait 1", "status")));

        // The stop lasts the configured 9 seconds, so 1 + 8 seconds of waiting outlasts it.
        string resumed = Play.Run("wait 8");
        Assert.Contains("[hidden] SP_TimeStopOverlay", resumed);
        Assert.Contains("[sound] sp_resume", resumed);
        string after = Play.Run("status");
        Assert.Contains("enabled True, animator speed 1, agent stopped False, voice paused False", after);
        Assert.True(Clock(Play.Run("wait 1", "status")) > Clock(after));
    }

    [Fact]
    public void Taunt_PlaysOneOfTwoSoundsAndSendsIt()
    {
        Play.Bought();
        Play.Run("join 1", "press F");
        string taunt = Play.Run("press T");
        Assert.Contains("Выбран таунт", taunt);
        // The sound is picked at random, so the expected message follows whichever sound played.
        Assert.Contains(taunt.Contains("[sound] sp_taunt2") ? "[net] to 1: 07 00 00 0a" : "[sound] sp_taunt\n[net] to 1: 07 00 00 00", taunt);
    }

    [Fact]
    public void WhileTheStandIsOut_ItemsAndScanAreBlocked()
    {
        Play.Bought();
        Play.Run("press F");
        // Empty output means the item-use and scan handlers, which print in the game stub, were
        // skipped.
        Assert.Equal("", Play.Run("use", "scan"));
        string dismissed = Play.Run("press F", "use", "scan");
        Assert.Contains("[item] used", dismissed);
        Assert.Contains("[scan]", dismissed);
    }

    [Fact]
    public void Multiplayer_ActionsGoOutRelayedStandsActAndLateJoinersCatchUp()
    {
        Play.Bought();
        Play.Run("join 1");
        Assert.Contains("[net] to 1: 00 00 00 00", Play.Run("press F"));
        // Messages received from client 1 drive that client's stand.
        string remote = Play.Run("recv 1 00 01 00 00", "recv 1 02 01 03 84");
        Assert.Contains("[anim StarPlatinum_1/StarPlatinum(Clone)] Summon", remote);
        Assert.Contains("[anim StarPlatinum_1/StarPlatinum(Clone)] PunchR", remote);
        // A late joiner's request is answered with one message per stand that is out: the local
        // one and client 1's.
        string late = Play.Run("join 2", "recv 2 08 02 00 00");
        Assert.Contains("[net] to 2: 00 00 00 0a", late);
        Assert.Contains("[net] to 2: 00 01 00 0a", late);

        // Fresh(client: true) restarts as a client, which asks server 0 for state on start; the
        // server's reply then shows and summons stand 0.
        Assert.Contains("[net] to 0: 08 01 00 00", Play.Fresh(client: true));
        string server = Play.Run("recv 0 00 00 00 0a");
        Assert.Contains("[shown] StarPlatinum_0/StarPlatinum(Clone)", server);
        Assert.Contains("[anim StarPlatinum_0/StarPlatinum(Clone)] Summon", server);
    }

    [Fact]
    public void DeathLosesTheStand_LeavingClearsEverything()
    {
        Play.Bought();
        Play.Run("join 1", "press F");
        // Death dismisses the stand and announces it; after revival, pressing F gives the buy tip
        // again, because the stand is lost.
        string died = Play.Run("die");
        Assert.Contains("[anim StarPlatinum_0/StarPlatinum(Clone)] Dismiss", died);
        Assert.Contains("[net] to 1: 01 00 00 00", died);
        Assert.Contains("Игрок умер: стенд потерян.", died);
        Assert.Contains("[tip]", Play.Run("revive", "wait 5", "press F"));

        Play.Bought();
        Play.Run("join 1", "press F", "press C");
        // Leaving during a time stop hides the overlay without the resume sound and clears
        // ownership. After rejoining, a state request gets no reply.
        string left = Play.Run("leave");
        Assert.Contains("[hidden] SP_TimeStopOverlay", left);
        Assert.DoesNotContain("sp_resume", left);
        Assert.Contains("[tip]", Play.Run("start", "press F"));
        Assert.Equal("Player1 joined as client 1\n", Play.Run("join 1", "recv 1 08 01 00 00"));
    }
}
