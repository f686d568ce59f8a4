// Stand-in for the game's managers (GameManager, PlayerManager, PlayerAssigner, MapManager, TimeHandler, UI, pop-ups,
// menu, lobby, art, networked physics objects), so the plug-ins run without the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Sonigon;
using UnboundLib.GameModes;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool isPlaying;
    public bool battleOngoing;
    void Awake() => instance = this;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();
    public SoundEvent[] soundCharacterSpawn = { new SoundEvent("CharacterSpawn") };
    public SoundEvent soundCharacterDie = new SoundEvent("CharacterDie");

    void Awake() => instance = this;

    public Player GetPlayerWithID(int playerID) => players.FirstOrDefault(p => p != null && p.playerID == playerID);

    /// <summary>How many teams still have a living player.</summary>
    public int TeamsAlive() => players.Where(p => p != null && p.data != null && !p.data.dead).Select(p => p.teamID).Distinct().Count();

    public void PlayerJoined(Player player)
    {
        if (!players.Contains(player)) players.Add(player);
        GameModeManager.CurrentHandler?.PlayerJoined(player);
    }

    /// <summary>A player died: the game mode is told how many teams are left.</summary>
    public void PlayerDied(Player player)
    {
        int alive = TeamsAlive();
        GameModeManager.CurrentHandler?.PlayerDied(player, alive);
    }

    public void SetPlayersSimulated(bool simulated)
    {
        foreach (Player p in players.ToArray())
            if (p != null && p.data != null && p.data.playerVel != null) { p.data.playerVel.simulated = simulated; if (!simulated) p.data.playerVel.velocity = Vector2.zero; }
    }

    public void RevivePlayers()
    {
        foreach (Player p in players.ToArray())
            if (p != null && p.data != null && p.data.healthHandler != null) { p.data.healthHandler.Revive(true); p.data.isPlaying = true; }
    }

    /// <summary>Every player back to a fresh start: cards taken (OnRemoveCard runs), stats reset, revived.</summary>
    public void ResetCharacters()
    {
        foreach (Player p in players.ToArray())
        {
            if (p == null || p.data == null) continue;
            foreach (CardInfo c in p.data.currentCards.ToArray().Reverse())
            {
                var custom = c != null ? c.GetComponent<UnboundLib.Cards.CustomCard>() : null;
                if (custom != null) custom.OnRemoveCard(p, p.data.weaponHandler?.gun, p.data.weaponHandler?.gun?.GetComponentInChildren<GunAmmo>(true), p.data, p.data.healthHandler, p.GetComponent<Gravity>(), p.data.block, p.data.stats);
            }
            p.data.currentCards.Clear();
            p.FullReset();
            p.data.healthHandler.Revive(true);
        }
        CardBarHandler.instance?.ResetCardBards();
    }

    public void SetPlayersVisible(bool visible)
    {
        foreach (Player p in players.ToArray())
            if (p != null) foreach (var r in p.GetComponentsInChildren<SpriteRenderer>(true)) r.enabled = visible;
    }

    /// <summary>Moves every player to the spawn points, revived and playing.</summary>
    public void MovePlayers(Vector3[] spawnPoints)
    {
        int i = 0;
        foreach (Player p in players.ToArray())
        {
            if (p == null || p.data == null) continue;
            Vector3 at = spawnPoints[i++ % spawnPoints.Length];
            p.transform.position = at;
            if (p.data.playerVel != null) p.data.playerVel.velocity = Vector2.zero;
            p.data.healthHandler.Revive(true);
            p.data.isPlaying = true;
        }
    }
}

/// <summary>Lets players join and makes their bodies (the one player factory).</summary>
public class PlayerAssigner : MonoBehaviour
{
    public static PlayerAssigner instance;
    public GameObject playerPrefab;
    public List<CharacterData> players = new List<CharacterData>();
    public int maxPlayers = 4;
    public bool playersCanJoin = true;

    void Awake() => instance = this;

    public void SetPlayersCanJoin(bool canJoin) { playersCanJoin = canJoin; }

    /// <summary>Builds one player body (unregistered, not playing): what the player prefab instantiates to.</summary>
    public static GameObject MakePlayer(Vector3 position, Quaternion rotation)
    {
        var go = new GameObject("Player");
        go.layer = LayerMask.NameToLayer("Player");
        go.transform.position = position;
        go.transform.localScale = Vector3.one * 1.2f;
        var col = go.AddComponent<CircleCollider2D>();
        col.radius = 0.5f;
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<PhotonView>();
        var data = go.AddComponent<CharacterData>();
        var player = go.AddComponent<Player>();
        go.AddComponent<GeneralInput>();
        go.AddComponent<PlayerVelocity>();
        go.AddComponent<CharacterStatModifiers>();
        go.AddComponent<Block>();
        go.AddComponent<HealthHandler>();
        go.AddComponent<PlayerJump>();
        go.AddComponent<Gravity>();
        go.AddComponent<PlayerCollision>();

        var gunGo = new GameObject("Gun");
        gunGo.transform.SetParent(go.transform, false);
        var gun = gunGo.AddComponent<Gun>();
        gun.player = player;
        var shoot = new GameObject("ShootPosition");
        shoot.transform.SetParent(gunGo.transform, false);
        shoot.transform.localPosition = new Vector3(1f, 0f, 0f);
        gun.shootPosition = shoot.transform;
        var ammoGo = new GameObject("Ammo");
        ammoGo.transform.SetParent(gunGo.transform, false);
        var ammo = ammoGo.AddComponent<GunAmmo>();
        var pop = new GameObject("Rounds");
        pop.transform.SetParent(ammoGo.transform, false);
        ammo.populate = pop.AddComponent<Populate>();
        gun.ResetStats();

        go.AddComponent<WeaponHandler>();
        data.Wire();
        player.data = data;
        data.playerActions = new PlayerActions();
        var oob = new GameObject("OutOfBounds");
        oob.transform.SetParent(go.transform, false);
        oob.AddComponent<OutOfBoundsHandler>().data = data;
        data.stats.ConfigureMassAndSize();
        return go;
    }

    /// <summary>A player joins: a body from the factory, registered, with its lobby seat. The first human is on the keyboard.</summary>
    public Player JoinPlayer(bool human = true)
    {
        if (!playersCanJoin) throw new InvalidOperationException("players cannot join now");
        if (CharacterSelectionInstance.Seated >= maxPlayers) throw new InvalidOperationException("the game is full (" + maxPlayers + " players)");
        GameObject go = PhotonNetwork.Instantiate(playerPrefab.name, MapManager.SpawnPoint(players.Count), Quaternion.identity);
        Player p = go.GetComponent<Player>();
        CharacterData d = p.data;
        int id = 0;
        while (PlayerManager.instance.players.Any(q => q != null && q.playerID == id) || players.Any(q => q != null && q.player != null && q.player.playerID == id)) id++;
        p.AssignPlayerID(id);
        p.AssignTeamID(id);
        p.AssignColorID(id);
        bool keyboard = human && !players.Any(c => c != null && c.input != null && c.input.inputType == GeneralInput.InputType.Keyboard);
        d.playerActions = keyboard ? PlayerActions.CreateWithKeyboardBindings() : PlayerActions.CreateWithControllerBindings();
        d.input.inputType = keyboard ? GeneralInput.InputType.Keyboard : GeneralInput.InputType.Controller;
        if (!human) { var brain = new GameObject("AI"); brain.transform.SetParent(go.transform, false); brain.AddComponent<PlayerAI>(); d.SetAI(null); }
        d.isPlaying = false;
        d.playerVel.simulated = false;
        players.Add(d);
        Console.WriteLine("[Game] player " + id + " joined" + (human ? keyboard ? " (keyboard)" : " (controller)" : " (bot)"));
        CharacterSelectionInstance.Seat(p);
        PlayerManager.instance.PlayerJoined(p);
        return p;
    }
}

/// <summary>Loads the arena (a plain box with a crate) and calls players into it.</summary>
public class MapManager : MonoBehaviour
{
    public static MapManager instance;
    public int currentLevelID;
    /// <summary>Stand-in: the playing field's extent (players beyond it are out of bounds).</summary>
    public static Rect Bounds = new Rect(-35f, -20f, 70f, 45f);
    public GameObject currentMap;

    void Awake() => instance = this;

    public static Vector3 SpawnPoint(int i)
    {
        float[] xs = { -15f, 15f, -6f, 6f, -24f, 24f, 0f };
        return new Vector3(xs[((i % xs.Length) + xs.Length) % xs.Length], -9f, 0f);
    }

    /// <summary>Builds the arena: floor, walls and ceiling on the ground layer, plus one movable crate.</summary>
    public void LoadLevel()
    {
        if (currentMap != null) Destroy(currentMap);
        currentMap = new GameObject("Map " + currentLevelID);
        Box("Floor", new Vector2(0f, -12f), new Vector2(74f, 4f));
        Box("WallLeft", new Vector2(-35f, 5f), new Vector2(4f, 38f));
        Box("WallRight", new Vector2(35f, 5f), new Vector2(4f, 38f));
        Box("Ceiling", new Vector2(0f, 24f), new Vector2(74f, 4f));
        Box("Platform", new Vector2(0f, -2f), new Vector2(12f, 1f));
        var crate = new GameObject("Crate");
        crate.transform.SetParent(currentMap.transform, false);
        crate.transform.position = new Vector3(8f, -9f, 0f);
        crate.layer = LayerMask.NameToLayer("Default");
        // 1.2 wide: a small box, so one driven into a player (radius 0.6) comes within a ram's reach of its centre (1.3).
        crate.AddComponent<BoxCollider2D>().size = new Vector2(1.2f, 1.2f);
        var rb = crate.AddComponent<Rigidbody2D>();
        rb.mass = 20f;
        rb.gravityScale = 2f;
        rb.freezeRotation = true;
        crate.AddComponent<PhotonView>();
        crate.AddComponent<NetworkPhysicsObject>();
    }

    void Box(string name, Vector2 at, Vector2 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(currentMap.transform, false);
        go.transform.position = at;
        go.layer = LayerMask.NameToLayer("Default");
        go.AddComponent<BoxCollider2D>().size = size;
        go.AddComponent<SpriteRenderer>();
    }

    /// <summary>
    /// forceLoad is ignored, and every call rebuilds the same box arena under a new ID, unlike the
    /// game, which loads a different map.
    /// </summary>
    public void LoadNextLevel(bool callInNow = false, bool forceLoad = false)
    {
        currentLevelID++;
        LoadLevel();
        Console.WriteLine("[Game] map " + currentLevelID + " loaded");
        if (callInNow) CallInNewMapAndMovePlayers(currentLevelID);
    }

    /// <summary>Brings the loaded map in and puts every player on a spawn point, revived and playing.</summary>
    public void CallInNewMapAndMovePlayers(int mapID)
    {
        if (currentMap == null) LoadLevel();
        if (PlayerManager.instance == null) return;
        var points = Enumerable.Range(0, Mathf.Max(1, PlayerManager.instance.players.Count)).Select(SpawnPoint).ToArray();
        PlayerManager.instance.MovePlayers(points);
    }
}

/// <summary>Slow-motion and speed-up of game time.</summary>
public class TimeHandler : MonoBehaviour
{
    public static TimeHandler instance;
    public float baseTimeScale = 1f;
    void Awake() => instance = this;
    public void DoSpeedUp() { Time.timeScale = baseTimeScale; }
    public void DoSlowDown() { Time.timeScale = baseTimeScale * 0.5f; }
    public void StartGame() { Time.timeScale = baseTimeScale; }
}

/// <summary>Screen texts: printed to the console as lines.</summary>
public class UIHandler : MonoBehaviour
{
    public static UIHandler instance;
    public PopUpHandler popUpHandler;
    public string loopText, joinText;

    void Awake() { instance = this; popUpHandler = GetComponent<PopUpHandler>() ?? gameObject.AddComponent<PopUpHandler>(); }

    static void Say(string text) => Console.WriteLine("[Screen] " + text);

    /// <summary>
    /// The colour and speed arguments are ignored and the text is only printed, unlike the game's
    /// handler, which draws the text on screen.
    /// </summary>
    public void DisplayScreenText(Color color, string text, float speed) => Say(text);
    public void DisplayScreenTextLoop(string text) { loopText = text; Say(text); }
    public void DisplayScreenTextLoop(Color color, string text) { loopText = text; Say(text); }
    public void StopScreenTextLoop() { loopText = null; }
    public void ShowJoinGameText(string text, Color color) { joinText = text; Say(text); }
    public void HideJoinGameText() { joinText = null; }
    public void ShowRoundOver(int p1Rounds, int p2Rounds) => Say("ROUND OVER " + p1Rounds + " - " + p2Rounds);
    /// <summary>
    /// The round counts are ignored and only the points are printed, unlike the game's counter,
    /// which shows both rounds and points.
    /// </summary>
    public void ShowRoundCounterSmall(int p1Rounds, int p2Rounds, int p1Points, int p2Points) => Say("POINTS " + p1Points + " - " + p2Points);
    public void DisplayRoundStartText(string text) => Say(text);
}

/// <summary>Yes/no prompts, answered from PopUpHandler.Answers (stand-in; nothing queued means yes).</summary>
public class PopUpHandler : MonoBehaviour
{
    public enum YesNo { Yes, No }
    /// <summary>Stand-in: the answers to the next pop-ups, in order.</summary>
    public static readonly Queue<bool> Answers = new Queue<bool>();
    public bool isPicking;

    public void StartPicking(Player player, Action<YesNo> functionToCall)
    {
        isPicking = true;
        StartCoroutine(Answer(functionToCall));
    }

    IEnumerator Answer(Action<YesNo> call)
    {
        yield return null;
        bool yes = Answers.Count == 0 || Answers.Dequeue();
        Console.WriteLine("[Screen] answer: " + (yes ? "YES" : "NO"));
        isPicking = false;
        call?.Invoke(yes ? YesNo.Yes : YesNo.No);
    }
}

public class MainMenuHandler : MonoBehaviour
{
    public static MainMenuHandler instance;
    public bool isOpen = true;
    void Awake() => instance = this;
    /// <summary>
    /// Only flips isOpen; no menu is hidden or shown here, unlike the game's handler.
    /// </summary>
    public void Close() { isOpen = false; }
    public void Open() { isOpen = true; }
}

/// <summary>A lobby seat: the player behind it and whether they are ready. All seats ready starts the game.</summary>
public class CharacterSelectionInstance : MonoBehaviour
{
    static readonly List<CharacterSelectionInstance> All = new List<CharacterSelectionInstance>();
    public CharacterSelectionInstance[] selectors = new CharacterSelectionInstance[0];
    public Player currentPlayer;
    public bool isReady;

    void OnDestroy() { All.Remove(this); Share(); }

    static void Share()
    {
        All.RemoveAll(s => s == null);
        var arr = All.ToArray();
        foreach (var s in arr) s.selectors = arr;
    }

    /// <summary>Stand-in: the seat of a joining player.</summary>
    internal static CharacterSelectionInstance Seat(Player p)
    {
        var go = new GameObject("CharacterSelection " + p.playerID);
        var s = go.AddComponent<CharacterSelectionInstance>();
        s.StartPicking(p);
        All.Add(s);
        Share();
        return s;
    }

    public static int Seated { get { All.RemoveAll(s => s == null); return All.Count(s => s.currentPlayer != null); } }

    public static CharacterSelectionInstance Of(Player p) { All.RemoveAll(s => s == null); return All.FirstOrDefault(s => s.currentPlayer == p); }

    public void StartPicking(Player pickingPlayer) { currentPlayer = pickingPlayer; isReady = false; }

    /// <summary>Marks this seat ready; once every seat with a player is ready, the menu closes and the current mode starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReadyUp()
    {
        isReady = !isReady;
        var seated = selectors.Where(s => s != null && s.currentPlayer != null).ToList();
        if (!isReady || seated.Any(s => !s.isReady)) return;
        MainMenuHandler.instance?.Close();
        GameModeManager.CurrentHandler?.StartGame();
    }
}

/// <summary>The score balls between points; only its sounds are used here.</summary>
public class PointVisualizer : MonoBehaviour
{
    public static PointVisualizer instance;
    public SoundEvent soundWinRound = new SoundEvent("soundWinRound");
    public SoundEvent sound_UI_Arms_Race_A_Ball_Shrink_Go_To_Left_Corner = new SoundEvent("sound_UI_Arms_Race_A_Ball_Shrink_Go_To_Left_Corner");
    public SoundEvent sound_UI_Arms_Race_B_Ball_Go_Down_Then_Expand = new SoundEvent("sound_UI_Arms_Race_B_Ball_Go_Down_Then_Expand");
    public SoundEvent sound_UI_Arms_Race_C_Ball_Pop_Shake = new SoundEvent("sound_UI_Arms_Race_C_Ball_Pop_Shake");
    void Awake() => instance = this;
}

/// <summary>The background art set; NextArt moves to the next one.</summary>
public class ArtHandler : MonoBehaviour
{
    public static ArtHandler instance;
    public int currentArt;
    void Awake() => instance = this;
    /// <summary>
    /// Only counts up; no background art changes here, unlike the game's handler, which switches
    /// the visible art set.
    /// </summary>
    public void NextArt() { currentArt++; }
}

public class NetworkConnectionHandler : MonoBehaviour
{
    public static NetworkConnectionHandler instance;
    void Awake() => instance = this;
    /// <summary>
    /// Only prints a line; no connection is touched here, unlike the game's handler, which restarts
    /// the network session.
    /// </summary>
    public void NetworkRestart() { Console.WriteLine("[Game] network restart"); }
}

/// <summary>A loose physics object (the crate): pushed by bullets and players.</summary>
public class NetworkPhysicsObject : MonoBehaviour
{
    public Rigidbody2D rig;
    public PhotonView view;
    public CharacterData owner;

    void Awake() { rig = GetComponent<Rigidbody2D>(); view = GetComponent<PhotonView>(); }

    public void RequestOwnership(CharacterData data) { owner = data; }

    public void BulletPush(Vector2 force, Vector2 worldPos, CharacterData asker)
    {
        if (rig == null) rig = GetComponent<Rigidbody2D>();
        if (rig != null) rig.AddForceAtPosition(force, worldPos, ForceMode2D.Impulse);
    }
}
