// Stand-in for the game's player classes (Player, CharacterData, input, movement, health, block, jump, gravity),
// so the plug-ins run without the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InControl;
using Photon.Pun;
using Sonigon;
using UnityEngine;

public class Player : MonoBehaviour
{
    public int playerID;
    public int teamID;
    public CharacterData data;
    int _colorID = -1;

    void Awake() { data = GetComponent<CharacterData>(); }

    public int colorID() => _colorID >= 0 ? _colorID : teamID;
    public void AssignPlayerID(int id) { playerID = id; name = "Player " + id; }
    public void AssignTeamID(int id) { teamID = id; }
    public void AssignColorID(int id) { _colorID = id; }
    public PlayerSkin GetTeamColors() => PlayerSkinBank.GetPlayerSkinColors(colorID());

    /// <summary>Objects cards added to this player (CharacterStatModifiers.AddObjectToPlayer copies).</summary>
    public readonly List<GameObject> AddedObjects = new List<GameObject>();

    /// <summary>Puts gun, ammo, stats, block, gravity and health back to base values (the held cards are left alone).</summary>
    public void FullReset()
    {
        if (data == null) return;
        foreach (GameObject o in AddedObjects) if (o != null) Destroy(o);
        AddedObjects.Clear();
        Gun gun = data.weaponHandler != null ? data.weaponHandler.gun : GetComponentInChildren<Gun>(true);
        if (gun != null) { gun.ResetStats(); gun.GetComponentInChildren<GunAmmo>(true)?.ResetStats(); }
        data.stats?.ResetStats();
        data.block?.ResetStats();
        Gravity g = GetComponent<Gravity>();
        if (g != null) g.gravityForce = 45f;
        data.maxHealth = 100f;
        data.health = Mathf.Min(data.health, data.maxHealth);
        if (data.dead) data.health = data.maxHealth;
    }
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public bool isPlaying;
    public bool isGrounded;
    public float sinceGrounded;
    public GeneralInput input;
    public PlayerActions playerActions;
    public PlayerVelocity playerVel;
    public CharacterStatModifiers stats;
    public Block block;
    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;
    public PlayerJump jump;
    public List<CardInfo> currentCards = new List<CardInfo>();
    public PhotonView view;
    /// <summary>Stand-in: true once SetAI marked this body as driven by a PlayerAI rather than its actions.</summary>
    public bool isAI;

    void Awake() => Wire();

    internal void Wire()
    {
        player = GetComponent<Player>();
        input = GetComponent<GeneralInput>();
        playerVel = GetComponent<PlayerVelocity>();
        stats = GetComponent<CharacterStatModifiers>();
        block = GetComponent<Block>();
        healthHandler = GetComponent<HealthHandler>();
        weaponHandler = GetComponent<WeaponHandler>();
        jump = GetComponent<PlayerJump>();
        view = GetComponent<PhotonView>();
    }

    /// <summary>Hands the body to an AI: its actions are no longer read (the brain writes the input).</summary>
    public void SetAI(PlayerAI ai = null)
    {
        isAI = true;
        if (input != null) input.inputType = GeneralInput.InputType.None;
    }
}

/// <summary>Turns the player's actions (or an AI brain) into this frame's movement, aim and button state.</summary>
public class GeneralInput : MonoBehaviour
{
    public enum InputType { Keyboard, Controller, Either, None }
    public InputType inputType = InputType.Controller;
    public Vector3 direction;
    public Vector3 aimDirection = Vector3.right;
    public Vector3 lastAimDirection = Vector3.right;
    public bool jumpIsPressed, jumpWasPressed;
    public bool shootIsPressed, shootWasPressed, shootWasReleased;
    public bool shieldWasPressed;
    CharacterData _data;

    void Awake() => _data = GetComponent<CharacterData>();

    void Update()
    {
        if (_data == null || _data.isAI) return;
        PlayerActions a = _data.playerActions;
        if (a == null) return;
        a.Tick();
        float x = a.Move.X, y = a.Move.Y;
        direction = new Vector3(x, y, 0f);
        jumpIsPressed = a.Jump.IsPressed;
        jumpWasPressed = a.Jump.WasPressed;
        bool was = shootIsPressed;
        shootIsPressed = a.Fire.IsPressed;
        shootWasPressed = shootIsPressed && !was;
        shootWasReleased = !shootIsPressed && was;
        shieldWasPressed = a.Block.WasPressed;
        if (a.Aim.sqrMagnitude > 0.0001f) aimDirection = a.Aim;
        if (aimDirection.sqrMagnitude > 0.0001f) lastAimDirection = aimDirection.normalized;
        else aimDirection = lastAimDirection;
    }

    /// <summary>Stand-in: the brain's inputs for one frame (AI-driven bodies).</summary>
    public void SetFromAI(Vector2 move, Vector2 aim, bool jump, bool shoot, bool shield)
    {
        direction = move;
        if (aim.sqrMagnitude > 0.0001f) aimDirection = lastAimDirection = ((Vector3)aim).normalized;
        jumpWasPressed = jump && !jumpIsPressed;
        jumpIsPressed = jump;
        shootWasPressed = shoot && !shootIsPressed;
        shootWasReleased = !shoot && shootIsPressed;
        shootIsPressed = shoot;
        shieldWasPressed = shield;
    }
}

/// <summary>The player's bindable actions. Keyboard seats also read their default keys.</summary>
public class PlayerActions
{
    /// <summary>
    /// A plain class here; the game's PlayerActions extends InControl's PlayerActionSet.
    /// </summary>
    public PlayerAction Left = new PlayerAction("Left"), Right = new PlayerAction("Right"), Up = new PlayerAction("Up"),
        Down = new PlayerAction("Down"), Jump = new PlayerAction("Jump"), Fire = new PlayerAction("Fire"),
        Block = new PlayerAction("Block");
    public TwoAxisInputControl Move;
    /// <summary>The aim stick or mouse direction (stand-in: set by the host); every body reading these actions aims along it.</summary>
    public Vector2 Aim;
    public InputDevice Device { get; set; }
    int _frame = -1;

    public PlayerActions() { Move = new TwoAxisInputControl(this); }

    public IEnumerable<PlayerAction> All() { yield return Left; yield return Right; yield return Up; yield return Down; yield return Jump; yield return Fire; yield return Block; }

    /// <summary>Binds the keyboard seat's default keys (WASD, space, mouse buttons).</summary>
    public static PlayerActions CreateWithKeyboardBindings()
    {
        var a = new PlayerActions();
        a.Left.Keys.Add(KeyCode.A); a.Left.Keys.Add(KeyCode.LeftArrow);
        a.Right.Keys.Add(KeyCode.D); a.Right.Keys.Add(KeyCode.RightArrow);
        a.Up.Keys.Add(KeyCode.W); a.Up.Keys.Add(KeyCode.UpArrow);
        a.Down.Keys.Add(KeyCode.S); a.Down.Keys.Add(KeyCode.DownArrow);
        a.Jump.Keys.Add(KeyCode.Space);
        a.Fire.Mouse = 0; a.Block.Mouse = 1;
        return a;
    }

    public static PlayerActions CreateWithControllerBindings() { var a = new PlayerActions(); a.Device = new InputDevice("Controller"); return a; }

    /// <summary>Once a frame: remembers last frame's state so WasPressed/WasReleased hold for one frame.</summary>
    public void Tick()
    {
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        foreach (var a in All()) a.Tick();
    }
}

public class PlayerVelocity : MonoBehaviour
{
    public Vector2 velocity;
    public bool simulated = true;
    public float mass = 100f;
    public const float Radius = 0.55f;
    CharacterData _data;

    void Awake() => _data = GetComponent<CharacterData>();

    public void AddForce(Vector2 force, ForceMode2D forceMode)
    {
        if (forceMode == ForceMode2D.Force) force *= Time.fixedDeltaTime;
        velocity += force / Mathf.Max(1f, mass);
    }

    public void AddForce(Vector2 force) => AddForce(force, ForceMode2D.Force);

    void FixedUpdate()
    {
        if (_data == null || !simulated || !_data.isPlaying || _data.dead) return;
        float dt = Time.fixedDeltaTime;
        var st = _data.stats;
        float speed = 10f * (st != null ? st.movementSpeed : 1f);
        float want = _data.input != null ? Mathf.Clamp(_data.input.direction.x, -1f, 1f) * speed : 0f;
        float accel = _data.isGrounded ? 90f : 45f;
        velocity.x = Mathf.MoveTowards(velocity.x, want, accel * dt * (Mathf.Abs(velocity.x) > speed && want != 0f && Mathf.Sign(velocity.x) == Mathf.Sign(want) ? 0.2f : 1f));
        Move(velocity * dt);
    }

    /// <summary>Moves by delta, stopping on the arena's colliders (ground layers), and updates grounded state.</summary>
    void Move(Vector2 delta)
    {
        float r = Radius * (_data.stats != null ? Mathf.Max(0.2f, _data.stats.sizeMultiplier) : 1f);
        int mask = LayerMask.GetMask("Default", "IgnorePlayer");
        Vector2 pos = transform.position;
        PlayerCollision pc = GetComponent<PlayerCollision>();
        if (pc != null && pc.IgnoringWalls) pos.x += delta.x;
        else if (Mathf.Abs(delta.x) > 0f)
        {
            Vector2 d = new Vector2(Mathf.Sign(delta.x), 0f);
            RaycastHit2D hit = Cast(pos, d, r + Mathf.Abs(delta.x), mask);
            if (hit) { pos.x = hit.point.x - d.x * r; velocity.x = 0f; }
            else pos.x += delta.x;
        }
        bool grounded = false;
        if (delta.y <= 0f)
        {
            RaycastHit2D hit = Cast(pos, Vector2.down, r + Mathf.Abs(delta.y) + 0.02f, mask);
            if (hit) { pos.y = hit.point.y + r; if (velocity.y < 0f) velocity.y = 0f; grounded = true; }
            else pos.y += delta.y;
        }
        else
        {
            RaycastHit2D hit = Cast(pos, Vector2.up, r + delta.y, mask);
            if (hit) { pos.y = hit.point.y - r; velocity.y = 0f; }
            else pos.y += delta.y;
        }
        transform.position = new Vector3(pos.x, pos.y, transform.position.z);
        _data.isGrounded = grounded;
        if (grounded) _data.sinceGrounded = 0f; else _data.sinceGrounded += Time.fixedDeltaTime;
    }

    RaycastHit2D Cast(Vector2 from, Vector2 dir, float dist, int mask)
    {
        foreach (RaycastHit2D h in Physics2D.RaycastAll(from, dir, dist, mask))
        {
            if (h.collider == null || h.collider.isTrigger) continue;
            if (h.collider.transform.IsChildOf(transform)) continue;
            if (h.collider.GetComponentInParent<Player>() != null) continue;
            return h;
        }
        return default(RaycastHit2D);
    }
}

public class CharacterStatModifiers : MonoBehaviour
{
    public float movementSpeed = 1f;
    public float jump = 1f;
    public float gravity = 1f;
    public float sizeMultiplier = 1f;
    public float health = 1f;
    public float lifeSteal;
    public float regen;
    public int numberOfJumps;
    public int respawns;
    public GameObject AddObjectToPlayer;
    CharacterData _data;

    void Awake() => _data = GetComponent<CharacterData>();

    public void ResetStats()
    {
        movementSpeed = jump = gravity = sizeMultiplier = health = 1f;
        lifeSteal = regen = 0f; numberOfJumps = respawns = 0; AddObjectToPlayer = null;
        ConfigureMassAndSize();
    }

    /// <summary>Scales the body with sizeMultiplier and sets its mass to match.</summary>
    public void ConfigureMassAndSize()
    {
        float s = Mathf.Max(0.1f, sizeMultiplier);
        transform.localScale = Vector3.one * 1.2f * s;
        if (_data != null && _data.playerVel != null) _data.playerVel.mass = 100f * s * s;
    }
}

public class Block : MonoBehaviour
{
    public float cooldown = 4f;
    public float cdMultiplier = 1f;
    public float cdAdd;
    public float counter = 4f;
    public float sinceBlock = 10f;
    public float blockWindow = 0.3f;
    public int additionalBlocks;
    public List<GameObject> objectsToSpawn = new List<GameObject>();
    CharacterData _data;

    void Awake() => _data = GetComponent<CharacterData>();

    public void ResetStats() { cooldown = 4f; cdMultiplier = 1f; cdAdd = 0f; additionalBlocks = 0; objectsToSpawn.Clear(); }

    public float Cooldown() => (cooldown + cdAdd) * cdMultiplier;
    public bool IsBlocking() => sinceBlock < blockWindow;
    public bool IsOnCD() => counter < Cooldown();

    void Update()
    {
        sinceBlock += Time.deltaTime;
        counter += Time.deltaTime;
        if (_data == null || _data.dead || !_data.isPlaying || _data.input == null) return;
        if (_data.input.shieldWasPressed && !IsOnCD()) TryBlock();
    }

    public void TryBlock()
    {
        if (IsOnCD()) return;
        counter = 0f;
        RPCA_DoBlock(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD = false, bool onlyBlockEffects = false)
    {
        sinceBlock = 0f;
        if (!dontSetCD) counter = 0f;
        foreach (GameObject o in objectsToSpawn)
            if (o != null) { GameObject made = UnityEngine.Object.Instantiate(o, transform.position, Quaternion.identity); }
    }
}

public class HealthHandler : MonoBehaviour
{
    public float flyingFor;
    CharacterData _data;

    void Awake() => _data = GetComponent<CharacterData>();

    CharacterData D => _data != null ? _data : (_data = GetComponent<CharacterData>());

    void Update()
    {
        if (flyingFor > 0f) flyingFor -= Time.deltaTime;
        if (D == null || D.dead || !D.isPlaying) return;
        float regen = D.stats != null ? D.stats.regen : 0f;
        if (regen > 0f) Heal(regen * Time.deltaTime);
        if (transform.position.y < -60f || Mathf.Abs(transform.position.x) > 120f)
            CallTakeDamage(Vector2.up * (D.maxHealth * 10f + 1000f), transform.position, null, null, true);
    }

    public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
    {
        if (D == null || damage == Vector2.zero) return;
        DoDamage(damage, position, Color.white, damagingWeapon, damagingPlayer, false, lethal, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool healthRemoval = false, bool lethal = true, bool ignoreBlock = false)
    {
        if (D == null || D.dead || !D.isPlaying) return;
        if (!ignoreBlock && D.block != null && D.block.IsBlocking()) return;
        float amount = damage.magnitude;
        D.health -= amount;
        if (damagingPlayer != null && damagingPlayer.data != null && damagingPlayer.data.stats != null && damagingPlayer.data.stats.lifeSteal > 0f && damagingPlayer != D.player)
            damagingPlayer.data.healthHandler?.Heal(amount * damagingPlayer.data.stats.lifeSteal);
        if (D.health <= 0f)
        {
            if (lethal) Die(damage);
            else D.health = 1f;
        }
    }

    public void Heal(float healAmount)
    {
        if (D == null || D.dead || healAmount <= 0f) return;
        D.health = Mathf.Min(D.maxHealth, D.health + healAmount);
    }

    /// <summary>Death: the body is marked dead, hidden, and the game mode is told.</summary>
    void Die(Vector2 deathDirection)
    {
        if (D.dead) return;
        D.health = 0f;
        D.dead = true;
        Console.WriteLine("[Game] player " + (D.player != null ? D.player.playerID : -1) + " died");
        SoundManager.Instance?.Play(PlayerManager.instance != null ? PlayerManager.instance.soundCharacterDie : null, transform);
        gameObject.SetActive(false);
        if (PlayerManager.instance != null && D.player != null) PlayerManager.instance.PlayerDied(D.player);
    }

    public void Revive(bool isFullRevive = true)
    {
        if (D == null) return;
        gameObject.SetActive(true);
        D.dead = false;
        D.health = isFullRevive ? D.maxHealth : Mathf.Max(1f, D.maxHealth * 0.5f);
        if (D.playerVel != null) D.playerVel.velocity = Vector2.zero;
        if (D.block != null) { D.block.counter = D.block.Cooldown(); D.block.sinceBlock = 10f; }
        Gun gun = D.weaponHandler != null ? D.weaponHandler.gun : null;
        GunAmmo ammo = gun != null ? gun.GetComponentInChildren<GunAmmo>(true) : null;
        if (ammo != null) ammo.ReloadAmmo(false);
    }

    public void CallTakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
    {
        TakeForce(force, forceMode, forceIgnoreMass, ignoreBlock, setFlying);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
    {
        if (D == null || D.dead || D.playerVel == null) return;
        if (!ignoreBlock && D.block != null && D.block.IsBlocking()) return;
        if (setFlying > flyingFor) flyingFor = setFlying;
        if (forceIgnoreMass) force *= D.playerVel.mass / 100f;
        D.playerVel.AddForce(force, forceMode);
    }
}

public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
    CharacterData _data;

    void Awake() { _data = GetComponent<CharacterData>(); gun = GetComponentInChildren<Gun>(true); }

    void Update()
    {
        if (gun == null) gun = GetComponentInChildren<Gun>(true);
        if (_data == null || gun == null || _data.dead || !_data.isPlaying || _data.input == null) return;
        if (_data.playerVel != null && !_data.playerVel.simulated) return;
        Vector3 aim = _data.input.aimDirection;
        if (aim.sqrMagnitude > 0.0001f)
        {
            gun.transform.rotation = Quaternion.LookRotation(aim.normalized);
            gun.shootPosition.position = transform.position + aim.normalized * 1.2f * (_data.stats != null ? _data.stats.sizeMultiplier : 1f);
        }
        bool press = gun.dontAllowAutoFire ? _data.input.shootWasPressed : _data.input.shootIsPressed;
        if (press) gun.Attack(0f);
    }
}

public class PlayerJump : MonoBehaviour
{
    public float upForce = 22f;
    CharacterData _data;
    int _jumpsLeft;

    void Awake() => _data = GetComponent<CharacterData>();

    void Update()
    {
        if (_data == null || _data.dead || !_data.isPlaying || _data.input == null) return;
        if (_data.playerVel != null && !_data.playerVel.simulated) return;
        if (_data.isGrounded) _jumpsLeft = _data.stats != null ? _data.stats.numberOfJumps : 0;
        if (_data.input.jumpWasPressed) Jump();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool forceJump = false, float multiplier = 1f)
    {
        if (_data == null || _data.playerVel == null) return;
        if (!forceJump)
        {
            if (_data.sinceGrounded > 0.1f && !_data.isGrounded)
            {
                if (_jumpsLeft <= 0) return;
                _jumpsLeft--;
            }
        }
        float j = upForce * (_data.stats != null ? _data.stats.jump : 1f) * multiplier;
        _data.playerVel.velocity = new Vector2(_data.playerVel.velocity.x, j);
        _data.isGrounded = false;
        _data.sinceGrounded = 0.2f;
    }
}

public class Gravity : MonoBehaviour
{
    public float gravityForce = 45f;
    CharacterData _data;

    void Awake() => _data = GetComponent<CharacterData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (_data == null || _data.playerVel == null || !_data.playerVel.simulated || !_data.isPlaying || _data.dead) return;
        if (_data.isGrounded) return;
        float g = gravityForce * (_data.stats != null ? _data.stats.gravity : 1f);
        _data.playerVel.velocity += Vector2.down * g * Time.fixedDeltaTime;
    }
}

/// <summary>Watches the player against the camera's view edges.</summary>
public class OutOfBoundsHandler : MonoBehaviour
{
    public CharacterData data;
    bool outOfBounds;
    bool almostOutOfBounds;

    void Awake() => data = GetComponentInParent<CharacterData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (data == null || data.dead || !data.isPlaying) { outOfBounds = almostOutOfBounds = false; return; }
        Vector2 p = data.transform.position;
        // The limits come from the fixed MapManager.Bounds rectangle here, not from the camera's
        // view as in the game.
        Rect r = MapManager.Bounds;
        outOfBounds = p.x < r.xMin || p.x > r.xMax || p.y < r.yMin || p.y > r.yMax;
        almostOutOfBounds = !outOfBounds && (p.x < r.xMin + 2f || p.x > r.xMax - 2f || p.y < r.yMin + 2f || p.y > r.yMax - 2f);
        if (outOfBounds && data.playerVel != null)
        {
            // pushed back in, as the game's bounds do
            Vector2 v = data.playerVel.velocity;
            if (p.x < r.xMin) v.x = Mathf.Abs(v.x) + 5f; else if (p.x > r.xMax) v.x = -Mathf.Abs(v.x) - 5f;
            if (p.y > r.yMax) v.y = -Mathf.Abs(v.y);
            data.playerVel.velocity = v;
        }
    }
}

public class PlayerCollision : MonoBehaviour
{
    int _ignoreUntil;
    public bool IgnoringWalls => Time.frameCount < _ignoreUntil;
    public void IgnoreWallForFrames(int frames) { _ignoreUntil = Time.frameCount + frames; }
}

/// <summary>Plain bot: walks towards the nearest living enemy, jumps over walls, fires now and then, blocks sometimes.</summary>
public class PlayerAI : MonoBehaviour
{
    protected Player player;
    protected CharacterData data;
    protected float fireChance = 0.5f;
    protected float keepDistance = 4f;
    float _nextThink, _fireUntil;
    bool _jump;
    Vector2 _move;

    protected virtual void Start()
    {
        player = GetComponentInParent<Player>();
        data = player != null ? player.data : null;
        if (data != null) data.SetAI(null);
    }

    protected virtual void Update()
    {
        if (data == null || data.dead || data.input == null) return;
        Player target = Nearest();
        Vector2 aim = Vector2.zero;
        bool shoot = false, shield = false;
        if (target != null)
        {
            Vector2 to = (Vector2)(target.transform.position - player.transform.position);
            aim = to;
            if (Time.time >= _nextThink)
            {
                _nextThink = Time.time + 0.3f;
                _move = Mathf.Abs(to.x) > keepDistance ? new Vector2(Mathf.Sign(to.x), 0f) : Vector2.zero;
                _jump = to.y > 2f || (data.playerVel != null && Mathf.Abs(data.playerVel.velocity.x) < 0.5f && _move.x != 0f);
                if (UnityEngine.Random.value < fireChance) _fireUntil = Time.time + 0.15f;
            }
            shoot = Time.time < _fireUntil;
            shield = to.magnitude < 3f && UnityEngine.Random.value < 0.02f;
        }
        else _move = Vector2.zero;
        data.input.SetFromAI(_move, aim, _jump && data.isGrounded, shoot, shield);
    }

    protected Player Nearest()
    {
        if (PlayerManager.instance == null) return null;
        Player best = null; float bd = float.MaxValue;
        foreach (Player p in PlayerManager.instance.players)
        {
            if (p == null || p == player || p.teamID == player.teamID || p.data == null || p.data.dead || !p.gameObject.activeInHierarchy) continue;
            float d = ((Vector2)(p.transform.position - player.transform.position)).sqrMagnitude;
            if (d < bd) { bd = d; best = p; }
        }
        return best;
    }
}

/// <summary>Rusher: closes in and fires often.</summary>
public class PlayerAIWilhelm : PlayerAI { protected override void Start() { base.Start(); keepDistance = 1f; fireChance = 0.7f; } }
/// <summary>Marksman: keeps its distance and fires often.</summary>
public class PlayerAIPhilip : PlayerAI { protected override void Start() { base.Start(); keepDistance = 12f; fireChance = 0.8f; } }
public class PlayerAIDavid : PlayerAI { }
public class PlayerAIMinion : PlayerAI { protected override void Start() { base.Start(); keepDistance = 2f; } }
public class PlayerAIPetter : PlayerAI { }
public class PlayerAIZorro : PlayerAI { protected override void Start() { base.Start(); keepDistance = 6f; } }

/// <summary>A player's colours.</summary>
public class PlayerSkin
{
    public Color color, backgroundColor, winText, particleEffect;
}

public static class PlayerSkinBank
{
    static readonly Color[] Colors =
    {
        new Color(1f, 0.55f, 0.15f, 1f), new Color(0.2f, 0.55f, 1f, 1f), new Color(0.9f, 0.2f, 0.2f, 1f), new Color(0.3f, 0.85f, 0.3f, 1f),
        new Color(0.8f, 0.3f, 0.9f, 1f), new Color(0.95f, 0.9f, 0.25f, 1f), new Color(0.3f, 0.9f, 0.9f, 1f), new Color(0.95f, 0.5f, 0.7f, 1f),
    };

    public static PlayerSkin GetPlayerSkinColors(int team)
    {
        Color c = Colors[((team % Colors.Length) + Colors.Length) % Colors.Length];
        return new PlayerSkin { color = c, backgroundColor = c * 0.5f, winText = Color.Lerp(c, Color.white, 0.3f), particleEffect = c };
    }
}

/// <summary>Points the camera; the game's main camera holder.</summary>
public class MainCam : MonoBehaviour
{
    /// <summary>
    /// Holds only the instance; no camera is attached or moved here, unlike the game's MainCam.
    /// </summary>
    public static MainCam instance;
    void Awake() => instance = this;
}

/// <summary>A surface that hurts on touch (the game's spikes); marks colliders that are not safe ground.</summary>
public class DamageBox : MonoBehaviour
{
    /// <summary>
    /// Only stores a damage value; nothing here applies it on contact, unlike the game's damage
    /// boxes.
    /// </summary>
    public float damage = 25f;
}
