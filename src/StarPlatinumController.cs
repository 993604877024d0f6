/*
 * Runs the stand feature for every player on one client. It reads the local player's keys and
 * mouse, drives their stand, and turns messages from StarPlatinumNetwork into the same stand calls
 * for other players. Stands sit in a dictionary keyed by player client id; each is created on
 * first summon and destroyed once its owner stops being player-controlled. Each frame Update
 * retries network registration, prunes stands, ticks the time stop and then handles input, in that
 * order. When the session ends it clears stands, time stop, network and shop state. A time stop
 * freezes every spawned enemy on this client and later restores each one's saved state.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StarPlatinumMod
{
    /// <summary>
    /// Главный контроллер. Стенд живёт как обычный MonoBehaviour, а вся синхронизация — через
    /// StarPlatinumNetwork (named messages).
    /// </summary>
    public class StarPlatinumController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. The static queries used by the Harmony patches read state through it and
        /// report false while it is null.
        /// </summary>
        public static StarPlatinumController Instance;

        /// <summary>
        /// Stands keyed by the player index from Idx, for local and remote players alike.
        /// GetOrCreate replaces an entry whose stand compares equal to null.
        /// </summary>
        readonly Dictionary<int, StarPlatinumStand> stands = new Dictionary<int, StarPlatinumStand>();
        /// <summary>
        /// Hand for the next single punch. TrySinglePunch flips it on each accepted punch, so
        /// punches go right, left, right.
        /// </summary>
        bool nextHandRight = true;
        /// <summary>
        /// Non-spatial source created in Awake, used for the time-stop start and resume sounds.
        /// </summary>
        AudioSource globalSrc;

        // =========================================================
        // QUERIES (Harmony patches)
        // =========================================================

        public static bool LocalStandSummoned
        {
            get
            {
                return Instance != null && Instance.LocalStand != null
                    && Instance.LocalStand.IsSummoned;
            }
        }

        public static bool TimeStopActive
        {
            get { return Instance != null && Instance.tsActive; }
        }

        static int Idx(PlayerControllerB p)
        {
            // This value is the dictionary key. Cast to a byte, it is also the player field of
            // network messages, and OnRemote uses it to index allPlayerScripts.
            return (int)p.playerClientId;
        }

        StarPlatinumStand LocalStand
        {
            get
            {
                StartOfRound sor = StartOfRound.Instance;
                // Returns null until the round and the local player exist and the local player has
                // a stand entry.
                if (sor == null || sor.localPlayerController == null) return null;
                StarPlatinumStand s;
                stands.TryGetValue(Idx(sor.localPlayerController), out s);
                return s;
            }
        }

        void Awake()
        {
            Instance = this;
            globalSrc = gameObject.AddComponent<AudioSource>();
            globalSrc.spatialBlend = 0f;   // 2D — слышно везде и не зависит от дистанции
            globalSrc.playOnAwake = false;
        }

        void Update()
        {
            StartOfRound sor = StartOfRound.Instance;
            Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;

            if (sor == null || nm == null || !nm.IsListening)
            {
                // Сессия закончилась — чистим состояние, чтобы не тащить его в следующую.
                if (stands.Count > 0) ClearAll();
                // With silent set to true, the frozen enemies are restored and the overlay hidden
                // without the resume sound.
                if (tsActive) EndTimeStop(true);
                StarPlatinumNetwork.Reset();
                StarPlatinumShop.Reset();
                return;
            }

            // Retried at most once per second until a handler is registered. RegisterNetworkPatch
            // also calls Register directly when the player connects.
            if (!StarPlatinumNetwork.IsRegistered && Time.time >= nextRegisterTry)
            {
                nextRegisterTry = Time.time + 1f;
                StarPlatinumNetwork.Register();
            }

            // Order matters: stale stands are pruned first, then the time stop is advanced or
            // ended, then local input is read.
            CleanupStands(sor);
            TimeStopTick();
            HandleLocalInput(sor);
        }

        void CleanupStands(StartOfRound sor)
        {
            // Created only when a stand must be removed, because entries cannot be removed while
            // the dictionary is being enumerated.
            List<int> dead = null;
            foreach (KeyValuePair<int, StarPlatinumStand> kv in stands)
            {
                StarPlatinumStand s = kv.Value;
                // A stand is gone when it was destroyed or its owner is no longer
                // player-controlled. Gone stands are dismissed, destroyed and removed from the
                // map.
                bool gone = s == null || s.Owner == null || !s.Owner.isPlayerControlled;
                // The local player's own death is left to LoseStand, which also sends the Dismiss.
                bool dying = s != null
                    && s.Owner != null
                    && s.Owner.isPlayerDead
                    && !s.IsLocal;

                // A dead remote player's stand is only dismissed and stays in the map, so
                // GetOrCreate returns it again on a later Summon message.
                if (!gone && !dying)
                {
                    continue;
                }

                if (s != null && s.IsSummoned)
                {
                    s.Dismiss();
                }

                if (gone)
                {
                    if (s != null)
                    {
                        UnityEngine.Object.Destroy(s.gameObject);
                    }
                    if (dead == null)
                    {
                        dead = new List<int>();
                    }
                    dead.Add(kv.Key);
                }
            }

            if (dead != null)
            {
                foreach (int k in dead)
                {
                    stands.Remove(k);
                }
            }
        }

        void ClearAll()
        {
            foreach (StarPlatinumStand s in stands.Values)
            {
                if (s != null) UnityEngine.Object.Destroy(s.gameObject);
            }
            // Clears the barrage flag directly instead of calling StopBarrage, so no BarrageStop
            // is sent and no barrage cooldown is set.
            stands.Clear();
            barrageActive = false;
        }

        StarPlatinumStand GetOrCreate(PlayerControllerB p)
        {
            int key = Idx(p);
            StarPlatinumStand s;
            // An existing live stand is reused. A null result from Create is returned and not
            // stored.
            if (stands.TryGetValue(key, out s) && s != null) return s;

            s = StarPlatinumStand.Create(p);
            if (s == null) return null;
            stands[key] = s;
            return s;
        }

        // =========================================================
        // INPUT (local player only)
        // =========================================================

        static bool InputBlocked(PlayerControllerB lp)
        {
            // Chat, the terminal, free camera or an open quick menu suppress all stand input.
            return lp.isTypingChat || lp.inTerminalMenu || lp.isFreeCamera
                || (lp.quickMenuManager != null && lp.quickMenuManager.isMenuOpen);
        }

        void HandleLocalInput(StartOfRound sor)
        {
            PlayerControllerB lp = sor.localPlayerController;
            StarPlatinumStand stand = LocalStand;

            // Checked before isPlayerControlled, so LoseStand runs on every frame the local player
            // stays dead. After the first frame it finds nothing left to dismiss or revoke.
            if (lp != null && lp.isPlayerDead)
            {
                LoseStand(lp, stand);
                return;
            }

            if (lp == null || !lp.isPlayerControlled)
            {
                if (barrageActive) StopBarrage();
                return;
            }

            if (InputBlocked(lp))
            {
                // Losing input mid-barrage ends the barrage, which also starts its cooldown.
                if (barrageActive) StopBarrage();
                return;
            }

            Keyboard kb = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (kb == null || mouse == null) return;

            // The toggle may create, summon or dismiss the stand, so LocalStand is read again just
            // after.
            if (kb[StarPlatinumConfig.SummonKey.Value].wasPressedThisFrame)
            {
                ToggleSummon(lp, stand);
            }

            stand = LocalStand;
            if (stand == null || !stand.IsSummoned)
            {
                if (barrageActive) StopBarrage();
                return;
            }

            if (kb[StarPlatinumConfig.TauntKey.Value].wasPressedThisFrame)
            {
                // Range with integer bounds excludes the maximum, so pick is 0 or 1. It travels as
                // the float argument, and the receiver maps values from 0.5 upward back to 1.
                int pick = UnityEngine.Random.Range(0, 2);
                Plugin.Log.LogInfo("Выбран таунт: "
                    + (pick == 1 ? "sp_taunt2 (второй MP3)" : "sp_taunt (первый MP3)"));
                stand.PlayTaunt(pick);
                StarPlatinumNetwork.Send(SpMsg.Taunt, Idx(lp), pick);
            }

            if (kb[StarPlatinumConfig.TimeStopKey.Value].wasPressedThisFrame)
            {
                TryTimeStop(lp);
            }

            // The right button needs a fresh press per punch. The left button is polled as held,
            // so a barrage lasts only while it stays down.
            if (mouse.rightButton.wasPressedThisFrame)
            {
                TrySinglePunch(lp, stand);
            }

            if (mouse.leftButton.isPressed)
            {
                TryBarrage(lp, stand);
            }
            else if (barrageActive)
            {
                StopBarrage();
            }

            // Ticks are driven here, not in TryBarrage. With, say, a 0.1 s interval and 3 s
            // maximum, the first strike lands 0.15 s after the start and the rest every 0.1 s,
            // until 3 s pass or the button is released.
            if (barrageActive)
            {
                if (Time.time - barrageStart >= StarPlatinumConfig.BarrageMaxDuration.Value)
                {
                    StopBarrage();
                    return;
                }
                if (Time.time >= barrageNextTick)
                {
                    barrageNextTick = Time.time + StarPlatinumConfig.BarrageTickInterval.Value;
                    // The same barrageAcc dictionary goes to every strike of one barrage, and it
                    // is emptied when a barrage starts or stops.
                    StarPlatinumCombat.Strike(lp, stand,
                        StarPlatinumConfig.BarrageMultiplier.Value, barrageAcc);
                }
            }
        }

        // =========================================================
        // ACTIONS
        // =========================================================

        void LoseStand(PlayerControllerB lp, StarPlatinumStand stand)
        {
            // Handles the local player's death. It ends any barrage, then dismisses and announces
            // the stand. Ownership is revoked only when purchase is required, so a free stand can
            // still be summoned after respawn.
            if (barrageActive) StopBarrage();
            if (stand != null && stand.IsSummoned)
            {
                stand.Dismiss();
                StarPlatinumNetwork.Send(SpMsg.Dismiss, Idx(lp), 0f);
            }
            if (StarPlatinumShop.Owned && StarPlatinumConfig.RequirePurchase.Value)
            {
                StarPlatinumShop.Owned = false;
                Plugin.Log.LogInfo("Игрок умер: стенд потерян.");
            }
        }

        void ToggleSummon(PlayerControllerB lp, StarPlatinumStand stand)
        {
            // A summoned stand is dismissed regardless of shop state. Summoning first needs
            // CanUse; otherwise a throttled purchase hint appears.
            if (stand != null && stand.IsSummoned)
            {
                if (barrageActive) StopBarrage();
                stand.Dismiss();
                StarPlatinumNetwork.Send(SpMsg.Dismiss, Idx(lp), 0f);
                return;
            }

            if (!StarPlatinumShop.CanUse)
            {
                StarPlatinumShop.ShowHint();
                return;
            }

            StarPlatinumStand s = GetOrCreate(lp);
            if (s == null) return;
            s.Summon(false);
            // Local summons send 0 as the argument, so receivers call Summon(false). Only state
            // replayed by the server carries 1.
            StarPlatinumNetwork.Send(SpMsg.Summon, Idx(lp), 0f);
        }

        // ---------------------------------------------------------
        // SINGLE PUNCH (ПКМ)
        // ---------------------------------------------------------

        void TrySinglePunch(PlayerControllerB lp, StarPlatinumStand stand)
        {
            if (Time.time < nextSingleAt) return;
            // The cooldown starts as soon as a punch is accepted, before its hit lands.
            nextSingleAt = Time.time + StarPlatinumConfig.SingleCooldown.Value;

            bool right = nextHandRight;
            nextHandRight = !nextHandRight;

            float pitch = StarPlatinumCombat.GetAimPitch(lp);

            // Визуал сразу (все видят вынесенную ко взгляду руку), удар — после
            // короткого замаха.
            stand.Punch(right, pitch);
            // Pitch is sent with 90 added because SendTo clamps the argument at zero. For example,
            // a pitch of -30 goes out as 60, is encoded as 600, and OnRemote decodes it and
            // subtracts 90 to get -30.
            StarPlatinumNetwork.Send(right ? SpMsg.PunchR : SpMsg.PunchL, Idx(lp), pitch + 90f);

            // Damage is applied only on this client, after the wind-up delay; other clients
            // receive only the animation message.
            StartCoroutine(HitAfter(StarPlatinumConfig.SingleHitDelay.Value, stand,
                StarPlatinumConfig.SingleMultiplier.Value));
        }

        System.Collections.IEnumerator HitAfter(float delay, StarPlatinumStand stand,
            float multiplier)
        {
            yield return new WaitForSeconds(delay);
            StartOfRound sor = StartOfRound.Instance;
            // The stand may have been dismissed or destroyed during the delay, in which case the
            // hit is dropped.
            if (stand == null || !stand.IsSummoned || sor == null
                || sor.localPlayerController == null)
            {
                yield break;
            }
            // Each single punch gets a fresh dictionary, while all strikes of one barrage share
            // barrageAcc.
            StarPlatinumCombat.Strike(sor.localPlayerController, stand, multiplier,
                new Dictionary<object, float>());
        }

        // ---------------------------------------------------------
        // BARRAGE (ЛКМ удерживать)
        // ---------------------------------------------------------

        void TryBarrage(PlayerControllerB lp, StarPlatinumStand stand)
        {
            // Called on every frame the button is held, but it starts a barrage only when none is
            // running and the cooldown from the last stop has passed.
            if (barrageActive || Time.time < barrageReadyAt) return;
            barrageActive = true;
            barrageStart = Time.time;
            barrageNextTick = Time.time + 0.15f;
            barrageAcc.Clear();

            float pitch = StarPlatinumCombat.GetAimPitch(lp);
            stand.StartBarrage(pitch);
            StarPlatinumNetwork.Send(SpMsg.BarrageStart, Idx(lp), pitch + 90f);
        }

        void StopBarrage()
        {
            // The early return makes the cooldown and the BarrageStop message happen once per
            // barrage.
            if (!barrageActive) return;
            barrageActive = false;
            // The cooldown counts from the stop, whatever caused it: release, maximum duration, a
            // menu or death.
            barrageReadyAt = Time.time + StarPlatinumConfig.BarrageCooldown.Value;
            barrageAcc.Clear();

            StartOfRound sor = StartOfRound.Instance;
            StarPlatinumStand stand = LocalStand;
            if (stand != null) stand.StopBarrage();
            if (sor != null && sor.localPlayerController != null)
            {
                StarPlatinumNetwork.Send(SpMsg.BarrageStop, Idx(sor.localPlayerController), 0f);
            }
        }

        // ---------------------------------------------------------
        // TIME STOP ("ザ・ワールド")
        // ---------------------------------------------------------

        void TryTimeStop(PlayerControllerB lp)
        {
            if (tsActive || Time.time < tsReadyAt) return;
            float dur = StarPlatinumConfig.TimeStopDuration.Value;
            // The cooldown counts from the end of the stop. With a 5 s duration and a 20 s
            // cooldown, the next stop is allowed 25 s after this one began.
            tsReadyAt = Time.time + dur + StarPlatinumConfig.TimeStopCooldown.Value;
            // Starts locally at once. Other clients start theirs when the message arrives, with
            // the duration rounded to tenths of a second.
            BeginTimeStop(Idx(lp), dur);
            StarPlatinumNetwork.Send(SpMsg.TimeStopStart, Idx(lp), dur);
        }

        // ---------------------------------------------------------
        // NETWORK INTAKE
        // ---------------------------------------------------------

        public void OnRemote(SpMsg kind, int p, float arg)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;
            // Drops messages that name the local player or an index outside allPlayerScripts,
            // since local actions were already applied when sent.
            if (p < 0 || p >= sor.allPlayerScripts.Length) return;
            PlayerControllerB remote = sor.allPlayerScripts[p];
            if (remote == null || remote == sor.localPlayerController) return;

            StarPlatinumStand stand;
            // Only Summon creates a stand. Other actions for a player with no entry are ignored.
            stands.TryGetValue(p, out stand);

            switch (kind)
            {
                case SpMsg.Summon:
                    stand = GetOrCreate(remote);
                    // The flag is true only for an argument of 1, which is what SendState uses
                    // when replaying state to a late joiner.
                    if (stand != null) stand.Summon(arg > 0.5f);
                    break;
                case SpMsg.Dismiss:
                    if (stand != null) stand.Dismiss();
                    break;
                case SpMsg.PunchR:
                    if (stand != null) stand.Punch(true, arg - 90f);
                    break;
                case SpMsg.PunchL:
                    if (stand != null) stand.Punch(false, arg - 90f);
                    break;
                case SpMsg.BarrageStart:
                    if (stand != null) stand.StartBarrage(arg - 90f);
                    break;
                case SpMsg.BarrageStop:
                    if (stand != null) stand.StopBarrage();
                    break;
                case SpMsg.Taunt:
                    if (stand != null)
                    {
                        stand.PlayTaunt(arg >= 0.5f ? 1 : 0);
                    }
                    break;
                case SpMsg.TimeStopStart:
                    // A time stop arriving while one is active is ignored, so the first one's end
                    // time stands.
                    if (!tsActive) BeginTimeStop(p, arg);
                    break;
            }
        }

        void BeginTimeStop(int ownerIdx, float duration)
        {
            // Shared by local and remote starts. It sets the end time, plays the cast on the
            // owner's stand if this client has it, then the sound, the tint and a first freeze
            // pass.
            tsActive = true;
            tsEnd = Time.time + duration;
            StarPlatinumStand stand;
            if (stands.TryGetValue(ownerIdx, out stand) && stand != null)
                stand.CastTimeStop();
            Play2D(StarPlatinumAssets.TimeStop);
            SetOverlay(true);
            FreezeEnemies();
        }

        void TimeStopTick()
        {
            if (!tsActive) return;
            FreezeEnemies();   // подхватывает мобов, заспавнившихся уже во время заморозки
            if (Time.time >= tsEnd) EndTimeStop(false);
        }

        void EndTimeStop(bool silent)
        {
            if (!tsActive) return;
            tsActive = false;
            // Every frozen enemy gets its saved state back before the map is emptied.
            foreach (KeyValuePair<EnemyAI, Frozen> kv in new List<KeyValuePair<EnemyAI, Frozen>>(frozen))
            {
                Unfreeze(kv.Key, kv.Value);
            }
            frozen.Clear();
            SetOverlay(false);
            if (!silent) Play2D(StarPlatinumAssets.Resume);
        }

        /// <summary>
        /// For each live enemy it saves the enabled flag, animator speed, agent stop flag and
        /// playing voice and effect sources, then halts them and disables the AI component. Enemies
        /// already in frozen are skipped, so their saved state is not overwritten by the frozen
        /// values.
        /// </summary>
        void FreezeEnemies()
        {
            RoundManager rm = RoundManager.Instance;
            if (rm == null || rm.SpawnedEnemies == null) return;
            for (int i = 0; i < rm.SpawnedEnemies.Count; i++)
            {
                EnemyAI e = rm.SpawnedEnemies[i];
                if (e == null || e.isEnemyDead || frozen.ContainsKey(e)) continue;

                Frozen f = new Frozen();
                f.wasEnabled = e.enabled;

                if (e.creatureAnimator != null)
                {
                    f.animSpeed = e.creatureAnimator.speed;
                    e.creatureAnimator.speed = 0f;
                }
                // The agent is changed only when it is enabled and on a navmesh; otherwise
                // agentStopped keeps its default of false.
                if (e.agent != null && e.agent.enabled && e.agent.isOnNavMesh)
                {
                    f.agentStopped = e.agent.isStopped;
                    e.agent.isStopped = true;
                    e.agent.velocity = Vector3.zero;
                }

                // Only sources that were playing are paused and recorded, so Unfreeze resumes just
                // those.
                AudioSource[] srcs = { e.creatureVoice, e.creatureSFX };
                foreach (AudioSource src in srcs)
                {
                    if (src != null && src.isPlaying)
                    {
                        src.Pause();
                        f.paused.Add(src);
                    }
                }

                e.enabled = false;
                frozen[e] = f;
            }
        }

        void Unfreeze(EnemyAI e, Frozen f)
        {
            // A destroyed enemy is skipped; otherwise each snapshot value is written back.
            if (e == null) return;
            e.enabled = f.wasEnabled;
            if (e.creatureAnimator != null) e.creatureAnimator.speed = f.animSpeed;
            if (e.agent != null && e.agent.enabled && e.agent.isOnNavMesh)
                e.agent.isStopped = f.agentStopped;
            foreach (AudioSource src in f.paused)
            {
                if (src != null) src.UnPause();
            }
        }

        // =========================================================
        // SOUND / OVERLAY
        // =========================================================

        void Play2D(AudioClip c)
        {
            if (c == null) return;
            // PlayOneShot on the shared source lets overlapping clips play together.
            globalSrc.PlayOneShot(c, StarPlatinumConfig.Volume.Value);
        }

        void SetOverlay(bool on)
        {
            // Built once and kept across scene loads; later calls only show or hide it.
            if (overlay == null)
            {
                overlay = new GameObject("SP_TimeStopOverlay");
                UnityEngine.Object.DontDestroyOnLoad(overlay);
                Canvas c = overlay.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 50;

                GameObject tint = new GameObject("Tint", typeof(RectTransform));
                tint.transform.SetParent(overlay.transform, false);
                RectTransform rt = (RectTransform)tint.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                UnityEngine.UI.Image img = tint.AddComponent<UnityEngine.UI.Image>();
                // Translucent purple tint over the whole screen. raycastTarget false keeps it from
                // catching UI clicks.
                img.color = new Color(0.45f, 0.30f, 0.80f, 0.18f);
                img.raycastTarget = false;
            }
            overlay.SetActive(on);
        }

        // =========================================================
        // TIME STOP STATE
        // =========================================================

        readonly Dictionary<object, float> barrageAcc = new Dictionary<object, float>();

        /// <summary>
        /// Saved state per frozen enemy. Entries stay until EndTimeStop clears the map.
        /// </summary>
        readonly Dictionary<EnemyAI, Frozen> frozen = new Dictionary<EnemyAI, Frozen>();
        GameObject overlay;
        /// <summary>
        /// Earliest Time.time for the next registration attempt.
        /// </summary>
        float nextRegisterTry;
        /// <summary>
        /// The three ready times are Time.time deadlines before which the single punch, barrage and
        /// time stop are refused.
        /// </summary>
        float nextSingleAt;
        float barrageReadyAt;
        float tsReadyAt;
        bool barrageActive;
        float barrageStart;
        /// <summary>
        /// Time.time of the next barrage strike.
        /// </summary>
        float barrageNextTick;
        bool tsActive;
        /// <summary>
        /// Time.time at which TimeStopTick ends the current stop.
        /// </summary>
        float tsEnd;

        /// <summary>
        /// Per-enemy snapshot that FreezeEnemies takes and Unfreeze writes back.
        /// </summary>
        class Frozen
        {
            public bool wasEnabled;
            public float animSpeed;
            public bool agentStopped;
            public List<AudioSource> paused = new List<AudioSource>();
        }
    }
}
