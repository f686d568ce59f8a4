// Stand-in for the game's gun, ammo and bullets (Gun, GunAmmo, ProjectileHit, MoveTransform, RayCastTrail,
// on-hit effects), so the plug-ins run without the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Sonigon;
using SoundImplementation;
using UnityEngine;

public class Gun : MonoBehaviour
{
    public const float BaseDamage = 55f, BaseSpeed = 55f, BaseGravity = 30f;
    public Player player;
    public float damage = 1f;
    public float bulletDamageMultiplier = 1f;
    public float attackSpeed = 1f;
    public float attackSpeedMultiplier = 1f;
    public float projectileSpeed = 1f;
    public float reloadTime = 1f;
    public float reloadTimeAdd;
    public int ammo;
    public int numberOfProjectiles;
    public int bursts;
    public float timeBetweenBullets = 0.1f;
    public float spread;
    public float evenSpread;
    public float gravity = 1f;
    public int reflects;
    public float speedMOnBounce = 1f;
    public float dmgMOnBounce = 1f;
    public float knockback = 1f;
    public float recoil;
    public float size;
    public Color projectileColor = Color.black;
    public bool dontAllowAutoFire;
    public bool isReloading;
    public float sinceAttack = 10f;
    public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];
    public ProjectilesToSpawn[] projectiles = new ProjectilesToSpawn[0];
    public Transform shootPosition;
    public SoundGun soundGun = new SoundGun();
    GunAmmo _ammo;

    GunAmmo Ammo => _ammo != null ? _ammo : (_ammo = GetComponentInChildren<GunAmmo>(true));

    void Awake() { if (player == null) player = GetComponentInParent<Player>(); }

    /// <summary>The player's own gun before any card (a card's Gun holds modifiers: 1 = unchanged, 0 = nothing added).</summary>
    public void ResetStats()
    {
        damage = bulletDamageMultiplier = projectileSpeed = gravity = knockback = speedMOnBounce = dmgMOnBounce = attackSpeedMultiplier = 1f;
        attackSpeed = 0.3f; reloadTime = 1.5f; reloadTimeAdd = 0f; numberOfProjectiles = 1; bursts = 0; timeBetweenBullets = 0.1f;
        spread = evenSpread = recoil = 0f; ammo = 0; reflects = 0; dontAllowAutoFire = false; isReloading = false;
        projectileColor = Color.black; objectsToSpawn = new ObjectsToSpawn[0];
        if (World.BulletPrefab != null) projectiles = new[] { new ProjectilesToSpawn { objectToSpawn = World.BulletPrefab } };
    }

    void Update() { sinceAttack += Time.deltaTime; }

    /// <summary>The aim as a rotation whose forward is the shot direction (with spread for the given shot).</summary>
    public Quaternion getShootRotation(int bulletID, int numOfProj, float charge)
    {
        Vector3 aim = Aim();
        float angle = 0f;
        if (numOfProj > 1)
        {
            float fan = Mathf.Max(spread, evenSpread, 0.05f) * 60f;
            angle = Mathf.Lerp(-fan, fan, numOfProj == 1 ? 0.5f : bulletID / (float)(numOfProj - 1));
        }
        Vector3 dir = Quaternion.AngleAxis(angle, Vector3.forward) * aim;
        return Quaternion.LookRotation(dir);
    }

    Vector3 Aim()
    {
        CharacterData d = player != null ? player.data : null;
        Vector3 a = d != null && d.input != null ? d.input.aimDirection : transform.forward;
        a.z = 0f;
        return a.sqrMagnitude > 0.0001f ? a.normalized : Vector3.right;
    }

    /// <summary>Fires when the attack speed and the magazine allow it (or when forced); true if it fired.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Attack(float charge, bool forceAttack = false, float damageM = 1f, float recoilMultiplier = 1f, bool useAmmo = true)
    {
        if (!forceAttack)
        {
            if (sinceAttack < attackSpeed * attackSpeedMultiplier) return false;
            if (isReloading) return false;
            if (useAmmo && Ammo != null && Ammo.CurrentAmmo <= 0) { Ammo.StartReload(); return false; }
        }
        sinceAttack = 0f;
        int shots = Mathf.Max(1, bursts);
        if (shots > 1 && timeBetweenBullets > 0f) StartCoroutine(Burst(shots, charge, damageM, useAmmo));
        else for (int i = 0; i < shots; i++) FireOnce(charge, damageM, useAmmo && i == 0);
        if (player != null && player.data != null && player.data.playerVel != null && recoil != 0f)
            player.data.playerVel.velocity -= (Vector2)Aim() * recoil * recoilMultiplier;
        return true;
    }

    IEnumerator Burst(int shots, float charge, float damageM, bool useAmmo)
    {
        for (int i = 0; i < shots; i++)
        {
            FireOnce(charge, damageM, useAmmo && i == 0);
            yield return new WaitForSeconds(timeBetweenBullets);
        }
    }

    void FireOnce(float charge, float damageM, bool useAmmo)
    {
        int n = Mathf.Max(1, numberOfProjectiles);
        string prefab = projectiles.Length > 0 && projectiles[0] != null && projectiles[0].objectToSpawn != null ? projectiles[0].objectToSpawn.name : World.BulletName;
        Vector3 at = shootPosition != null ? shootPosition.position : transform.position;
        float seed = UnityEngine.Random.value;
        soundGun?.PlayShot(n);
        for (int i = 0; i < n; i++)
        {
            GameObject bullet = PhotonNetwork.Instantiate(prefab, at, getShootRotation(i, n, charge));
            if (bullet == null) continue;
            BulletInit(bullet, n, damageM, seed, useAmmo && i == 0);
        }
    }

    /// <summary>Sets a spawned bullet up from this gun: owner, damage, speed, gravity, bounces; uses a round.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletInit(GameObject bullet, int usedNumberOfProjectiles, float damageM, float randomSeed, bool useAmmo = true)
    {
        ProjectileHit hit = bullet.GetComponent<ProjectileHit>();
        MoveTransform move = bullet.GetComponent<MoveTransform>();
        Vector3 dir = bullet.transform.forward;
        dir.z = 0f;
        if (dir.sqrMagnitude < 0.0001f) dir = Aim();
        if (spread > 0f && usedNumberOfProjectiles <= 1)
        {
            var rng = new System.Random((int)(randomSeed * 100000f) ^ bullet.GetInstanceID());
            dir = Quaternion.AngleAxis(((float)rng.NextDouble() * 2f - 1f) * spread * 60f, Vector3.forward) * dir;
        }
        if (hit != null)
        {
            hit.ownPlayer = player;
            hit.ownWeapon = gameObject;
            hit.damage = BaseDamage * damage * bulletDamageMultiplier * damageM;
            hit.force = knockback;
            hit.reflects = reflects;
            hit.speedMOnBounce = speedMOnBounce;
            hit.dmgMOnBounce = dmgMOnBounce;
            hit.objectsToSpawn = objectsToSpawn;
            hit.playersHit.Clear();
            if (player != null && player.data != null && player.data.healthHandler != null) hit.playersHit.Add(player.data.healthHandler);
        }
        if (move != null)
        {
            move.velocity = dir.normalized * BaseSpeed * projectileSpeed;
            move.gravity = BaseGravity * gravity;
        }
        RayCastTrail trail = bullet.GetComponent<RayCastTrail>();
        if (trail != null) trail.MoveRay();
        if (useAmmo && Ammo != null) Ammo.Shoot(bullet);
    }
}

public class ProjectilesToSpawn
{
    public GameObject objectToSpawn;
}

/// <summary>An on-hit effect a gun carries (spawned where its bullets hit).</summary>
public class ObjectsToSpawn
{
    public GameObject effect;

    /// <summary>Spawns the effect at the hit; the spawned copy is told its spawner.</summary>
    public static GameObject[] SpawnObject(Transform spawnerTransform, HitInfo hit, ObjectsToSpawn objectToSpawn, HealthHandler playerHealth, PlayerSkin playerSkins, float damage = 55f, SpawnedAttack spawnedAttack = null, bool wasBlocked = false)
    {
        if (objectToSpawn == null || objectToSpawn.effect == null) return new GameObject[0];
        GameObject go = UnityEngine.Object.Instantiate(objectToSpawn.effect, (Vector3)hit.point, Quaternion.LookRotation(hit.normal == Vector2.zero ? Vector3.up : (Vector3)hit.normal));
        go.SetActive(true);
        if (spawnedAttack != null)
        {
            var copy = go.GetComponent<SpawnedAttack>() ?? go.AddComponent<SpawnedAttack>();
            copy.spawner = spawnedAttack.spawner;
        }
        return new[] { go };
    }
}

/// <summary>What a ray or bullet hit.</summary>
public class HitInfo
{
    public Vector2 point;
    public Vector2 normal;
    public Collider2D collider;
    public Transform transform;
    public Rigidbody2D rigidbody;
}

/// <summary>Marks an object as spawned by a player's attack.</summary>
public class SpawnedAttack : MonoBehaviour
{
    public Player spawner;
}

/// <summary>A blast that hurts and pushes the players in range once, when it appears.</summary>
public class Explosion : MonoBehaviour
{
    public float range = 3f;
    public float damage = 30f;
    public float force = 2000f;
    public Sonigon.SoundEvent soundDamage;
    bool _done;

    void Start()
    {
        if (_done) return;
        _done = true;
        SpawnedAttack sa = GetComponentInParent<SpawnedAttack>();
        if (soundDamage != null) SoundManager.Instance?.Play(soundDamage, transform);
        if (PlayerManager.instance == null) return;
        foreach (Player p in PlayerManager.instance.players.ToArray())
        {
            if (p == null || p.data == null || p.data.dead) continue;
            Vector2 to = p.transform.position - transform.position;
            if (to.magnitude > range * transform.localScale.x) continue;
            Vector2 dir = to.sqrMagnitude < 0.0001f ? Vector2.up : to.normalized;
            p.data.healthHandler.CallTakeDamage(dir * damage, transform.position, gameObject, sa != null ? sa.spawner : null);
            p.data.healthHandler.CallTakeForce(dir * force, ForceMode2D.Impulse);
        }
    }
}

public class GunAmmo : MonoBehaviour
{
    public int maxAmmo = 3;
    public float reloadTimeMultiplier = 1f;
    public Populate populate;
    private int currentAmmo = 3;
    private float freeReloadCounter;
    private float reloadCounter;
    Gun _gun;

    Gun G => _gun != null ? _gun : (_gun = GetComponentInParent<Gun>());
    /// <summary>Stand-in: the rounds left in the magazine.</summary>
    public int CurrentAmmo => currentAmmo;

    void Start() { currentAmmo = MaxAmmo(); ReDrawTotalBullets(); }

    int MaxAmmo() => Mathf.Max(1, maxAmmo);

    public void ResetStats() { maxAmmo = 3; reloadTimeMultiplier = 1f; ReloadAmmo(false); ReDrawTotalBullets(); }

    public float ReloadTime() => G == null ? 1.5f : Mathf.Max(0.1f, (G.reloadTime + G.reloadTimeAdd) * reloadTimeMultiplier);

    void Update()
    {
        if (G == null) return;
        if (G.isReloading)
        {
            reloadCounter -= Time.deltaTime;
            if (reloadCounter <= 0f) ReloadAmmo();
            return;
        }
        if (currentAmmo < MaxAmmo())
        {
            freeReloadCounter += Time.deltaTime;
            if (freeReloadCounter > ReloadTime() + 1f) ReloadAmmo(false);
        }
        if (currentAmmo > MaxAmmo()) { currentAmmo = MaxAmmo(); ReDrawTotalBullets(); }
    }

    /// <summary>Uses a round; an empty magazine starts the reload.</summary>
    public void Shoot(GameObject projectile)
    {
        currentAmmo--;
        freeReloadCounter = 0f;
        SetActiveBullets();
        if (currentAmmo <= 0) StartReload();
    }

    internal void StartReload()
    {
        if (G == null || G.isReloading) return;
        G.isReloading = true;
        reloadCounter = ReloadTime();
    }

    public void ReloadAmmo(bool playSound = true)
    {
        if (G != null) G.isReloading = false;
        currentAmmo = MaxAmmo();
        freeReloadCounter = 0f;
        reloadCounter = 0f;
        SetActiveBullets(true);
    }

    public void SetActiveBullets(bool forceTurnOn = false)
    {
        if (populate == null) return;
        Transform t = populate.transform;
        for (int i = 0; i < t.childCount; i++) t.GetChild(i).gameObject.SetActive(forceTurnOn ? i < currentAmmo || i < MaxAmmo() && currentAmmo >= MaxAmmo() : i < currentAmmo);
    }

    public void ReDrawTotalBullets()
    {
        if (populate == null) return;
        Transform t = populate.transform;
        for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
        populate.times = MaxAmmo();
        populate.DoPopulate();
        SetActiveBullets();
    }
}

/// <summary>Fills its transform with copies of a target (the ammo display's rounds).</summary>
public class Populate : MonoBehaviour
{
    public GameObject target;
    public int times;

    public void DoPopulate()
    {
        for (int i = 0; i < times; i++)
        {
            GameObject round = target != null ? UnityEngine.Object.Instantiate(target) : new GameObject("Round");
            round.SetActive(true);
            round.transform.SetParent(transform, false);
        }
    }
}

public class ProjectileHit : MonoBehaviour
{
    public float damage = 55f;
    public float dealDamageMultiplierr = 1f;
    public float force = 1f;
    public int reflects;
    public float speedMOnBounce = 1f;
    public float dmgMOnBounce = 1f;
    public Player ownPlayer;
    public GameObject ownWeapon;
    public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];
    public List<HealthHandler> playersHit = new List<HealthHandler>();
    bool _done;

    public void RemoveOwnPlayerFromPlayersHit()
    {
        if (ownPlayer != null && ownPlayer.data != null) playersHit.Remove(ownPlayer.data.healthHandler);
    }

    /// <summary>The bullet met something: a player (viewID of its view) takes the damage unless blocked; walls bounce it or end it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(Vector2 hitPoint, Vector2 hitNormal, Vector2 vel, int viewID = -1, bool wasBlocked = false)
    {
        if (_done) return;
        PhotonView view = viewID != -1 ? PhotonView.Find(viewID) : null;
        HealthHandler health = view != null ? view.GetComponent<HealthHandler>() : null;
        var info = new HitInfo { point = hitPoint, normal = hitNormal, transform = view != null ? view.transform : null };
        if (view != null) info.collider = view.GetComponentInChildren<Collider2D>();
        Vector2 dir = vel.sqrMagnitude > 0.0001f ? vel.normalized : -hitNormal;
        if (health != null)
        {
            if (!playersHit.Contains(health)) playersHit.Add(health);
            if (!wasBlocked)
            {
                float dmg = damage * dealDamageMultiplierr;
                if (dmg > 0f) health.CallTakeDamage(dir * dmg, hitPoint, ownWeapon, ownPlayer);
                health.CallTakeForce(dir * 40f * force * Mathf.Max(10f, dmg), ForceMode2D.Impulse, false, false, 0f);
            }
            if (ownPlayer != null && ownPlayer.data != null && ownPlayer.data.weaponHandler != null && ownPlayer.data.weaponHandler.gun != null)
                ownPlayer.data.weaponHandler.gun.soundGun?.PlayImpact(info, null);
        }
        else if (view != null && view.GetComponent<NetworkPhysicsObject>() is NetworkPhysicsObject npo)
            npo.BulletPush(dir * 300f * force, hitPoint, ownPlayer != null ? ownPlayer.data : null);
        var sa = new GameObject("SpawnedAttackOrigin").AddComponent<SpawnedAttack>();
        sa.spawner = ownPlayer;
        foreach (ObjectsToSpawn o in objectsToSpawn)
            ObjectsToSpawn.SpawnObject(transform, info, o, health, ownPlayer != null ? ownPlayer.GetTeamColors() : null, damage * dealDamageMultiplierr, sa, wasBlocked);
        UnityEngine.Object.Destroy(sa.gameObject);
        if (health == null && reflects > 0)
        {
            reflects--;
            MoveTransform mt = GetComponent<MoveTransform>();
            if (mt != null) mt.velocity = Vector2.Reflect(vel, hitNormal) * speedMOnBounce;
            damage *= dmgMOnBounce;
            transform.position = hitPoint + hitNormal * 0.05f;
            GetComponent<RayCastTrail>()?.MoveRay();
            return;
        }
        if (health != null && wasBlocked && reflects > 0) return;
        _done = true;
        PhotonNetwork.Destroy(gameObject);
    }
}

/// <summary>Moves a bullet: velocity with gravity.</summary>
public class MoveTransform : MonoBehaviour
{
    public float gravity = 30f;
    public float drag;
    public float multiplier = 1f;
    public Vector3 velocity;
    public float maxLife = 8f;
    float _born = -1f;

    void Update()
    {
        if (_born < 0f) _born = Time.time;
        float dt = Time.deltaTime * multiplier;
        velocity += Vector3.down * gravity * dt;
        if (drag > 0f) velocity *= Mathf.Max(0f, 1f - drag * dt);
        Vector3 step = velocity * dt;
        transform.position += step;
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity.normalized);
        if (Time.time - _born > maxLife || transform.position.y < -80f) PhotonNetwork.Destroy(gameObject);
    }
}

/// <summary>Checks the path a bullet moved along since the last frame and reports what it met to ProjectileHit.</summary>
public class RayCastTrail : MonoBehaviour
{
    public Vector3 lastPos;
    public float size = 0.15f;
    bool _started;

    void Start() { if (!_started) MoveRay(); }

    /// <summary>Restarts the trail from where the bullet is now (nothing in between is checked).</summary>
    public void MoveRay() { lastPos = transform.position; _started = true; }

    void LateUpdate()
    {
        Vector3 now = transform.position;
        Vector2 d = now - lastPos;
        float dist = d.magnitude;
        if (dist < 1e-5f) return;
        ProjectileHit hit = GetComponent<ProjectileHit>();
        MoveTransform move = GetComponent<MoveTransform>();
        int mask = LayerMask.GetMask("Default", "IgnorePlayer", "Player");
        foreach (RaycastHit2D h in Physics2D.RaycastAll(lastPos, d / dist, dist + size, mask))
        {
            if (h.collider == null || h.collider.isTrigger) continue;
            Player p = h.collider.GetComponentInParent<Player>();
            Vector2 vel = move != null ? (Vector2)move.velocity : d / Mathf.Max(Time.deltaTime, 1e-4f);
            if (p != null)
            {
                if (p.data == null || p.data.dead || hit == null || hit.playersHit.Contains(p.data.healthHandler)) continue;
                bool blocked = p.data.block != null && p.data.block.IsBlocking();
                int id = p.data.view != null ? p.data.view.ViewID : -1;
                lastPos = now;
                hit.RPCA_DoHit(h.point, h.normal, vel, id, blocked);
                return;
            }
            if (hit == null) { PhotonNetwork.Destroy(gameObject); return; }
            PhotonView v = h.collider.GetComponentInParent<PhotonView>();
            lastPos = now;
            hit.RPCA_DoHit(h.point, h.normal, vel, v != null ? v.ViewID : -1, false);
            return;
        }
        lastPos = now;
    }
}
