/*
 * Checks the rules and error paths of the Star Platinum mod by driving a scripted session through
 * Play commands and asserting on the text each call returns. Each case starts from Play.Fresh or
 * Play.Bought. Cases that change a shared config entry restore it in a finally block, so a failed
 * assertion cannot leak that setting into later cases.
 */
using System.IO;
using BepInEx.Configuration;
using StarPlatinumMod;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The rules and error paths that the jobs rest on, related cases together.</summary>
public class RuleTests
{
    /// <summary>
    /// The first load maps the older TauntKey and Duration entries onto the current ones and writes
    /// both migrated flags to the file.
    /// </summary>
    [Fact]
    public void Settings_MigrationsRunOnce_KeepAPlayersChoices_AndSaveTheirFlags()
    {
        Play.WithSettings("[Controls]\nTauntKey = G\n[TimeStop]\nDuration = 7\n", path =>
        {
            Assert.Equal(Key.G, StarPlatinumConfig.TauntKey.Value);
            Assert.Equal(7f, StarPlatinumConfig.TimeStopDuration.Value);
            string saved = File.ReadAllText(path);
            Assert.Contains("ControlsAndTimeStopV2Migrated = True", saved);
            Assert.Contains("TimeStopDurationV2Migrated = True", saved);

            StarPlatinumConfig.TimeStopKey.Value = Key.H;
            StarPlatinumConfig.TimeStopDuration.Value = 5f;
            // Binding the same file again must leave the newly set H and 5 in place; if the
            // migration reran, it would copy the old Duration of 7 back.
            StarPlatinumConfig.Bind(new ConfigFile(path, true));
            Assert.Equal(Key.H, StarPlatinumConfig.TimeStopKey.Value);
            Assert.Equal(5f, StarPlatinumConfig.TimeStopDuration.Value);
        });
    }

    /// <summary>
    /// The 2000 credits sold first pay for the purchase made later in this case.
    /// </summary>
    [Fact]
    public void Shop_CommandMatchesWithoutSpaces_BlankFallsBack_OtherInputDropsConfirm_OwnedNeverArms()
    {
        Play.Fresh();
        Play.Run("sell 2000");
        Assert.Contains("Type CONFIRM", Play.Run("type starplatinum"));
        // Any other input between arming and confirming drops the pending purchase, so the later
        // CONFIRM is an unknown command and no credits move.
        string dropped = Play.Run("type store", "type confirm");
        Assert.Contains("unknown command", dropped);
        Assert.DoesNotContain("[credits]", dropped);
        // A blank command falls back to "star platinum". The upper-case form still matches, and a
        // bare "c" completes the purchase.
        StarPlatinumConfig.ShopCommand.Value = "  ";
        try { Assert.Contains("Purchase complete.", Play.Run("type STAR PLATINUM", "type c")); }
        finally { StarPlatinumConfig.ShopCommand.Value = "star platinum"; }
        string owned = Play.Run("type star platinum", "type confirm");
        Assert.Contains("You already own the stand.", owned);
        Assert.Contains("unknown command", owned);
        Assert.DoesNotContain("[credits]", owned);
    }

    [Fact]
    public void FreeMode_NeverArmsConfirm_AndDeathKeepsTheStand()
    {
        // With purchase not required, the stand survives die and revive, and F still summons it
        // afterwards.
        Play.Bought();
        StarPlatinumConfig.RequirePurchase.Value = false;
        try
        {
            string info = Play.Run("type star platinum", "type confirm");
            Assert.Contains("The stand is free in this configuration.", info);
            Assert.Contains("unknown command", info);
            Play.Run("press F", "die", "revive", "wait 5");
        }
        finally { StarPlatinumConfig.RequirePurchase.Value = true; }
        Assert.Contains("] Summon", Play.Run("press F"));
    }

    [Fact]
    public void SinglePunch_HandsAlternate_CooldownHolds_NoHitOnceDismissed()
    {
        Play.Bought();
        Play.Run("enemy 100", "press F");
        // Whichever hand threw the first punch, the second punch must come from the other one.
        string first = Play.Run("click");
        // Punches stay blocked until 5 s after the first one: clicks at 0 s and 4.5 s punch
        // nothing, and a click at 5.0 s punches.
        Assert.DoesNotContain("Punch", Play.Run("click", "wait 4.5", "click"));
        string second = Play.Run("wait 0.5", "click");
        Assert.Contains(first.Contains("PunchR") ? "PunchL" : "PunchR", second);
        Assert.DoesNotContain("[hit]", Play.Run("press F", "wait 0.5"));
    }

    [Fact]
    public void Strike_SkipsDeadEnemiesAndTheOwner_HitsPlayersOnlyWithHitPlayers()
    {
        Play.Bought();
        // The enemy has 2 hp, so the first strike kills it and the next click finds only a dead
        // target.
        Play.Run("enemy 2", "press F", "click", "wait 5");
        Assert.DoesNotContain("[hit]", Play.Run("click", "wait 5"));

        Play.Run("join 1");
        // Looking 65 degrees down, the ray meets the owner's own collider, and the sphere at full
        // reach holds both the owner and Player1 in front.
        StartOfRound.Instance.localPlayerController.gameplayCamera.transform.localRotation = Quaternion.Euler(65f, 0f, 0f);
        Assert.DoesNotContain("[hit]", Play.Run("click", "wait 5"));
        StarPlatinumConfig.HitPlayers.Value = true;
        try
        {
            string hit = Play.Run("click", "wait 0.3");
            Assert.Contains("[hit] Player1 takes 2, hp 98", hit);
            Assert.DoesNotContain("Player0", hit);
        }
        finally { StarPlatinumConfig.HitPlayers.Value = false; }
    }

    /// <summary>
    /// Timeline from the hold: no hit by 0.2 s, then a 1-damage hit by 0.32 s. Barrage is False by
    /// 6.02 s, stays off through 7.82 s and is back by 8.12 s.
    /// </summary>
    [Fact]
    public void Barrage_CarriesFractions_StopsAtItsMaximumLength_ThenCoolsDown()
    {
        Play.Bought();
        Play.Run("enemy 100", "press F", "hold");
        Assert.DoesNotContain("[hit]", Play.Run("wait 0.2"));
        Assert.Contains("takes 1, hp 99", Play.Run("wait 0.12"));
        Assert.Contains("Barrage=False", Play.Run("wait 5.7"));
        Assert.DoesNotContain("Barrage=True", Play.Run("wait 1.8"));
        Assert.Contains("Barrage=True", Play.Run("wait 0.3"));
        Play.Run("release");
    }

    [Fact]
    public void TimeStop_CooldownCountsFromItsStart_ASecondOneWhileRunningIsIgnored()
    {
        Play.Bought();
        // The stop starts at 0 s. The message received at 2 s starts no new stop, and resume
        // arrives between 8.9 s and 9.1 s.
        Play.Run("join 1", "press F", "press C", "wait 2");
        Assert.DoesNotContain("sp_timestop", Play.Run("recv 1 06 01 00 64", "wait 6.9"));
        Assert.Contains("sp_resume", Play.Run("wait 0.2"));
        // C is refused at 28.8 s and accepted at 29.1 s, so the cooldown counts from the start and
        // not from the resume.
        Assert.DoesNotContain("sp_timestop", Play.Run("wait 19.7", "press C"));
        Assert.Contains("sp_timestop", Play.Run("wait 0.3", "press C"));
    }

    [Fact]
    public void TimeStop_GivesEachEnemyBackExactlyItsState_OnlyPlayingVoicesResume()
    {
        Play.Bought();
        Play.Run("enemy 100", "enemy 100", "press F");
        // The first enemy is put in a paused state: disabled, animator at half speed, agent
        // stopped, voice silent. Afterwards it must come back the same, while the second enemy is
        // restored as active.
        EnemyAI still = RoundManager.Instance.SpawnedEnemies[0], busy = RoundManager.Instance.SpawnedEnemies[1];
        still.enabled = false;
        still.creatureAnimator.speed = 0.5f;
        still.agent.isStopped = true;
        still.creatureVoice.Stop();
        Play.Run("press C", "wait 9.1");
        Assert.False(still.enabled);
        Assert.Equal(0.5f, still.creatureAnimator.speed);
        Assert.True(still.agent.isStopped);
        Assert.False(still.creatureVoice.isPlaying);
        Assert.True(busy.enabled);
        Assert.True(busy.creatureVoice.isPlaying);
    }

    [Fact]
    public void Network_PitchShiftedBy90_ForeignSlotDropped_NoEchoToSender_LateJoinGetsTimeLeft()
    {
        Play.Bought();
        Play.Run("join 1", "join 2", "press F");
        // This pitch has to appear in the outgoing bytes that the pattern below checks.
        StartOfRound.Instance.localPlayerController.gameplayCamera.transform.localRotation = Quaternion.Euler(-30f, 0f, 0f);
        Assert.Matches(@"\[net\] to 1: 0[23] 00 02 58", Play.Run("click"));
        // A message from client 2 about a slot it does not own produces no output at all.
        Assert.Equal("", Play.Run("recv 2 00 01 00 00"));
        string relayed = Play.Run("recv 1 00 01 00 00");
        Assert.Contains("[net] to 2: 00 01 00 00", relayed);
        Assert.DoesNotContain("[net] to 1", relayed);
        Play.Run("press C", "wait 2");
        // A client joining during the stop is told the time still left.
        Assert.Contains("[net] to 3: 06 00 00 46", Play.Run("join 3", "recv 3 08 03 00 00"));
    }
}
