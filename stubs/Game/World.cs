// Stand-in for the game's scene (the managers, the arena, the player and bullet prefabs) with the stand-in-only
// entry points the host and the tests use (World.Create, World.Join, World.Ready), so the plug-ins run without the game.
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class World
{
    public const string PlayerPrefabName = "Player";
    public const string BulletName = "Bullet_Base";
    /// <summary>The bullet prefab guns name in projectiles[0].objectToSpawn (an inactive template; the factory builds the copies).</summary>
    public static GameObject BulletPrefab;
    /// <summary>The object holding the game's managers.</summary>
    public static GameObject Game;

    /// <summary>Builds the game's managers and the arena on a cleared engine; call once after Engine.Reset(), before the plug-ins load.</summary>
    public static void Create()
    {
        UnboundLib.Unbound.ResetLibraries();
        Sonigon.SoundManager.Reset();
        SoundImplementation.SoundVolumeManager.Reset();
        CardChoice.Picks.Clear();
        PopUpHandler.Answers.Clear();

        BulletPrefab = new GameObject(BulletName);
        BulletPrefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(BulletPrefab);
        PhotonNetwork.Prefabs[PlayerPrefabName] = PlayerAssigner.MakePlayer;
        PhotonNetwork.Prefabs[BulletName] = MakeBullet;

        var cam = new GameObject("MainCamera");
        cam.transform.position = new Vector3(0f, 2f, -10f);
        var c = cam.AddComponent<Camera>();
        c.orthographicSize = 20f;
        cam.tag = "MainCamera";
        cam.AddComponent<MainCam>();
        UnityEngine.Object.DontDestroyOnLoad(cam);

        Game = new GameObject("Game");
        UnityEngine.Object.DontDestroyOnLoad(Game);
        Game.AddComponent<GameManager>();
        Game.AddComponent<PlayerManager>();
        var assigner = Game.AddComponent<PlayerAssigner>();
        assigner.playerPrefab = new GameObject(PlayerPrefabName);
        assigner.playerPrefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(assigner.playerPrefab);
        Game.AddComponent<MapManager>();
        Game.AddComponent<TimeHandler>();
        Game.AddComponent<CardChoice>();
        Game.AddComponent<CardChoiceVisuals>();
        Game.AddComponent<CardBarHandler>();
        Game.AddComponent<PopUpHandler>();
        Game.AddComponent<UIHandler>();
        Game.AddComponent<MainMenuHandler>();
        Game.AddComponent<PointVisualizer>();
        Game.AddComponent<ArtHandler>();
        Game.AddComponent<NetworkConnectionHandler>();
        MapManager.instance.LoadLevel();

        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    /// <summary>A player joins through the player factory (the first human on the keyboard, others on controllers; bots get a PlayerAI).</summary>
    public static Player Join(bool human = true) => PlayerAssigner.instance.JoinPlayer(human);

    /// <summary>The player's lobby seat readies up (through CharacterSelectionInstance.ReadyUp); all seats ready starts the mode.</summary>
    public static void Ready(Player player)
    {
        var seat = CharacterSelectionInstance.Of(player);
        if (seat != null && !seat.isReady) seat.ReadyUp();
    }

    /// <summary>Every joined player readies up.</summary>
    public static void ReadyAll()
    {
        foreach (Player p in PlayerManager.instance.players.ToArray())
            if (p != null && GameManager.instance != null && !GameManager.instance.isPlaying) Ready(p);
    }

    /// <summary>Builds one bullet: moves, checks its path and hits (the bullet prefab's copy).</summary>
    public static GameObject MakeBullet(Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(BulletName);
        go.layer = LayerMask.NameToLayer("Projectile");
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.transform.localScale = Vector3.one * 0.3f;
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<PhotonView>();
        go.AddComponent<MoveTransform>();
        go.AddComponent<ProjectileHit>();
        go.AddComponent<RayCastTrail>();
        return go;
    }

    /// <summary>The scene was reloaded (back to the menu): players left with it; the menu is open again.</summary>
    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (PlayerManager.instance == null) return;
        PlayerManager.instance.players.RemoveAll(p => p == null);
        PlayerAssigner.instance.players.RemoveAll(d => d == null);
        GameManager.instance.isPlaying = false;
        GameManager.instance.battleOngoing = false;
        MainMenuHandler.instance.Open();
        PlayerAssigner.instance.SetPlayersCanJoin(true);
        MapManager.instance.LoadLevel();
        Console.WriteLine("[Game] back to the menu");
    }
}
