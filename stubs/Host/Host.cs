// The stand-in host: it loads the mod as the loader does, sets up the game's session objects and turns
// typed commands into what a player does, then runs the frames. None of the mod's logic is here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

public class Host
{
    const float Dt = 1f / 60f;

    /// <summary>Whether the next session joins as a client (slot 1) rather than hosting (slot 0).</summary>
    public bool Client;
    readonly List<GameObject> scene = new List<GameObject>();
    NetworkManager nm;
    StartOfRound sor;
    Terminal terminal;
    TimeOfDay clock;
    int enemies;

    /// <summary>As the loader does: each class of the mod's DLL that carries BepInPlugin goes on one GameObject.</summary>
    public Host(bool client)
    {
        Client = client;
        Assembly mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "StarPlatinumMod.dll"));
        GameObject manager = new GameObject("BepInEx_Manager");
        foreach (Type t in mod.GetTypes())
            if (t.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(t);
    }

    GameObject Make(string name)
    {
        GameObject go = new GameObject(name);
        scene.Add(go);
        return go;
    }

    /// <summary>A new session: four player slots, the shovel item, the managers, and the local player connecting.</summary>
    public void Start()
    {
        nm = NetworkManager.Singleton = new NetworkManager { IsListening = true, IsServer = !Client, LocalClientId = Client ? 1UL : 0UL };
        sor = Make("StartOfRound").AddComponent<StartOfRound>();
        Make("RoundManager").AddComponent<RoundManager>();
        Make("HUDManager").AddComponent<HUDManager>();
        clock = Make("TimeOfDay").AddComponent<TimeOfDay>();
        terminal = Make("Terminal").AddComponent<Terminal>();
        Item shovel = ScriptableObject.CreateInstance<Item>();
        shovel.spawnPrefab = Make("Shovel");
        shovel.spawnPrefab.AddComponent<Shovel>();
        sor.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        sor.allItemsList.itemsList.Add(shovel);

        // The slots stand in a row, each 2 m in front of the one before, all facing forward.
        sor.allPlayerScripts = new PlayerControllerB[4];
        for (int i = 0; i < 4; i++)
        {
            GameObject go = Make("Player" + i);
            go.transform.position = new Vector3(0f, 0f, 2f * i);
            go.AddComponent<Collider>().radius = 1f;
            PlayerControllerB p = sor.allPlayerScripts[i] = go.AddComponent<PlayerControllerB>();
            p.playerClientId = (ulong)i;
            GameObject eye = new GameObject("Camera");
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            p.gameplayCamera = eye.AddComponent<Camera>();
        }
        // A client finds the server's player already in slot 0.
        if (Client) Join(0);
        PlayerControllerB local = sor.allPlayerScripts[Client ? 1 : 0];
        local.actualClientId = nm.LocalClientId;
        nm.ConnectedClientsIds.Add(nm.LocalClientId);
        local.ConnectClientToPlayerObject();
    }

    /// <summary>Another player connects, in the next free slot.</summary>
    void Join(ulong client)
    {
        PlayerControllerB p = sor.allPlayerScripts.First(s => !s.isPlayerControlled);
        p.isPlayerControlled = true;
        p.actualClientId = client;
        nm.ConnectedClientsIds.Add(client);
        Console.WriteLine(p.name + " joined as client " + client);
    }

    void Leave()
    {
        foreach (GameObject go in scene) UnityEngine.Object.Destroy(go);
        scene.Clear();
        if (nm != null) nm.IsListening = false;
    }

    /// <summary>An enemy that many metres in front of the local player's eyes, on the NavMesh, its voice playing.</summary>
    void Enemy(int hp, float metres)
    {
        Transform eye = sor.localPlayerController.gameplayCamera.transform;
        GameObject go = Make("Enemy" + ++enemies);
        go.transform.position = eye.position + eye.forward * metres;
        EnemyAI e = go.AddComponent<EnemyAI>();
        e.enemyHP = hp;
        e.creatureAnimator = go.AddComponent<Animator>();
        e.agent = go.AddComponent<NavMeshAgent>();
        e.creatureVoice = go.AddComponent<AudioSource>();
        e.creatureVoice.clip = new AudioClip { name = go.name + " voice" };
        e.creatureVoice.Play();
        go.AddComponent<Collider>();
        go.AddComponent<EnemyAICollisionDetect>().mainScript = e;
        RoundManager.Instance.SpawnedEnemies.Add(e);
    }

    void Status()
    {
        Console.WriteLine("credits " + terminal.groupCredits + ", clock " + clock.currentDayTime.ToString("0.00", CultureInfo.InvariantCulture));
        foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            Console.WriteLine(e.name + ": hp " + e.enemyHP + ", enabled " + e.enabled + ", animator speed " + e.creatureAnimator.speed
                + ", agent stopped " + e.agent.isStopped + ", voice paused " + e.creatureVoice.isPaused);
    }

    /// <summary>One typed command, then one frame (press and click let go after it).</summary>
    public void Do(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        if (sor == null && w[0] != "start")
        {
            Console.WriteLine("no session: type start");
            return;
        }
        PlayerControllerB lp = sor?.localPlayerController;
        ButtonControl tap = null;
        switch (w[0])
        {
            case "type": terminal.Submit(line.Trim().Substring(4).Trim()); break;
            case "press": (tap = Keyboard.current[Enum.Parse<Key>(w[1], true)]).Press(); break;
            case "click": (tap = Mouse.current.rightButton).Press(); break;
            case "hold": Mouse.current.leftButton.Press(); break;
            case "release": Mouse.current.leftButton.Release(); break;
            case "wait":
                for (int i = (int)Math.Round(float.Parse(w[1], CultureInfo.InvariantCulture) / Dt); i > 0; i--) Engine.Frame(Dt);
                break;
            case "enemy": Enemy(int.Parse(w[1]), w.Length > 2 ? float.Parse(w[2], CultureInfo.InvariantCulture) : 2f); break;
            case "sell": terminal.SyncGroupCreditsServerRpc(terminal.groupCredits + int.Parse(w[1]), terminal.numberOfItemsInDropship); break;
            case "use": lp.ActivateItem_performed(); break;
            case "scan": HUDManager.Instance.PingScan_performed(); break;
            case "chat": lp.isTypingChat = !lp.isTypingChat; break;
            case "die": lp.isPlayerDead = true; break;
            case "revive": lp.isPlayerDead = false; break;
            case "join": Join(ulong.Parse(w[1])); break;
            case "recv": nm.CustomMessagingManager.Receive(ulong.Parse(w[1]), w.Skip(2).Select(h => Convert.ToByte(h, 16)).ToArray()); break;
            case "leave": Leave(); break;
            case "start":
                Leave();
                Engine.Frame(Dt);
                Start();
                break;
            case "status": Status(); break;
            default:
                Console.WriteLine("unknown command: " + w[0]);
                return;
        }
        Engine.Frame(Dt);
        tap?.Release();
    }
}
