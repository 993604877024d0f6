// Stand-in for the game's own classes that the mod reads, calls and patches. The methods patched by
// name are real methods, called where the game calls them, and never inlined, so the patch runs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

namespace TMPro
{
    public class TMP_InputField
    {
        public string text = "";
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour, IHittable
    {
        public ulong playerClientId, actualClientId;
        public bool isPlayerControlled, isPlayerDead, isTypingChat, inTerminalMenu, isFreeCamera;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public int health = 100;

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            health -= force;
            Console.WriteLine("[hit] " + name + " takes " + force + ", hp " + health);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_performed() { Console.WriteLine("[item] used"); }

        /// <summary>The local player takes its slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
            StartOfRound.Instance.localPlayerController = this;
            isPlayerControlled = true;
        }
    }
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public AllItemsList allItemsList;

    void Awake() { Instance = this; }
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class Item : ScriptableObject
{
    public GameObject spawnPrefab;
}

public class Shovel : MonoBehaviour
{
    public int shovelHitForce = 1;
}

public class EnemyAI : MonoBehaviour
{
    public int enemyHP;
    public bool isEnemyDead;
    public Animator creatureAnimator;
    public NavMeshAgent agent;
    public AudioSource creatureVoice, creatureSFX;

    /// <summary>Dies at 0 hp.</summary>
    public void HitEnemy(int force)
    {
        enemyHP -= force;
        Console.WriteLine("[hit] " + name + " takes " + force + ", hp " + enemyHP);
        if (enemyHP > 0 || isEnemyDead) return;
        isEnemyDead = true;
        Console.WriteLine("[dead] " + name);
    }
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        mainScript.HitEnemy(force);
        return true;
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    void Awake() { Instance = this; }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    void Awake() { Instance = this; }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "")
    {
        Console.WriteLine("[tip] " + headerText + ": " + bodyText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PingScan_performed() { Console.WriteLine("[scan]"); }
}

/// <summary>The day's clock moves on each frame.</summary>
public class TimeOfDay : MonoBehaviour
{
    public float currentDayTime, globalTime;

    void Update()
    {
        MoveTimeOfDay();
        MoveGlobalTime();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveTimeOfDay() { currentDayTime += Time.deltaTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveGlobalTime() { globalTime += Time.deltaTime; }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
}

/// <summary>Knows "store" and nothing else; the answer is printed.</summary>
public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText = new TMP_InputField();
    public int textAdded, groupCredits, numberOfItemsInDropship;
    readonly TerminalNode store = Node("Welcome to the Company store.\n* Shovel  //  Price: 30\n"), unknown = Node("unknown command\n");

    static TerminalNode Node(string text)
    {
        TerminalNode n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = text;
        n.clearPreviousText = true;
        return n;
    }

    /// <summary>The player types text and presses Enter.</summary>
    public void Submit(string typed)
    {
        screenText.text += typed;
        textAdded = typed.Length;
        TerminalNode node = ParsePlayerSentence();
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + node.displayText;
        textAdded = 0;
        Console.WriteLine(node.displayText.TrimEnd());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded).Trim().ToLowerInvariant();
        return typed == "store" ? store : unknown;
    }

    /// <summary>
    /// Only sets the fields and prints; in Netcode for GameObjects a ServerRpc called on a client
    /// sends a message to the server rather than running where it is called.
    /// </summary>
    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
        Console.WriteLine("[credits] " + newGroupCredits);
    }
}
