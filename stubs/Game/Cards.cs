// Stand-in for the game's cards (CardInfo, its stats and theme, ApplyCardStats, the pick and the card bars),
// so the plug-ins run without the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CardInfo : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare }
    public string cardName = "";
    public string cardDestription = "";
    public Rarity rarity;
    public CardThemeColor.CardThemeColorType colorTheme;
    public CardInfoStat[] cardStats = new CardInfoStat[0];
    public GameObject cardArt;
    public bool allowMultiple = true;
    public CardInfo sourceCard;
    public override string ToString() => cardName;
}

public class CardInfoStat
{
    public enum SimpleAmount { notAssigned, aLittleBitOf, Some, aLotOf, aHugeAmountOf, slightlyLower, Lower, aLotLower, slightlySmaller, smaller }
    public bool positive;
    public string stat;
    public string amount;
    public SimpleAmount simepleAmount;
}

public class CardThemeColor
{
    public enum CardThemeColorType { DestructiveRed, FirepowerYellow, DefensiveBlue, TechWhite, EvilPurple, PoisonGreen, NatureBrown, ColdBlue, MagicPink }
}

public enum PickerType { Team, Player }

/// <summary>Carries a card's stat changes onto a player.</summary>
public class ApplyCardStats : MonoBehaviour
{
    /// <summary>
    /// Copies this card's modifiers onto the player: the card's Gun (multipliers and additions), its ammo onto the
    /// magazine, CharacterStatModifiers (health scales max health), Block, and the object it adds to the player.
    /// </summary>
    public void ApplyStats(Player player)
    {
        if (player == null || player.data == null) return;
        CharacterData d = player.data;
        Gun from = GetComponent<Gun>();
        Gun to = d.weaponHandler != null ? d.weaponHandler.gun : player.GetComponentInChildren<Gun>(true);
        if (from != null && to != null)
        {
            to.damage *= from.damage;
            to.bulletDamageMultiplier *= from.bulletDamageMultiplier;
            to.attackSpeed *= from.attackSpeed;
            to.projectileSpeed *= from.projectileSpeed;
            to.reloadTime *= from.reloadTime;
            to.reloadTimeAdd += from.reloadTimeAdd;
            to.gravity *= from.gravity;
            to.knockback *= from.knockback;
            to.speedMOnBounce *= from.speedMOnBounce;
            to.dmgMOnBounce *= from.dmgMOnBounce;
            to.numberOfProjectiles += from.numberOfProjectiles;
            to.bursts += from.bursts;
            to.reflects += from.reflects;
            to.spread += from.spread;
            to.evenSpread += from.evenSpread;
            to.recoil += from.recoil;
            to.ammo += from.ammo;
            if (from.dontAllowAutoFire) to.dontAllowAutoFire = true;
            if (from.projectileColor.a > 0f) to.projectileColor = from.projectileColor;
            if (from.objectsToSpawn != null && from.objectsToSpawn.Length > 0) to.objectsToSpawn = to.objectsToSpawn.Concat(from.objectsToSpawn).ToArray();
            GunAmmo ammo = to.GetComponentInChildren<GunAmmo>(true);
            if (ammo != null && from.ammo != 0) { ammo.maxAmmo = Mathf.Max(1, ammo.maxAmmo + from.ammo); ammo.ReDrawTotalBullets(); }
        }
        CharacterStatModifiers s = GetComponent<CharacterStatModifiers>();
        if (s != null && d.stats != null)
        {
            d.stats.movementSpeed *= s.movementSpeed;
            d.stats.jump *= s.jump;
            d.stats.gravity *= s.gravity;
            d.stats.sizeMultiplier *= s.sizeMultiplier;
            d.stats.lifeSteal += s.lifeSteal;
            d.stats.regen += s.regen;
            d.stats.numberOfJumps += s.numberOfJumps;
            d.stats.respawns += s.respawns;
            if (s.health != 1f) { d.maxHealth *= s.health; d.health *= s.health; }
            if (s.AddObjectToPlayer != null)
            {
                GameObject added = UnityEngine.Object.Instantiate(s.AddObjectToPlayer, player.transform.position, Quaternion.identity);
                added.transform.SetParent(player.transform, true);
                added.SetActive(true);
                player.AddedObjects.Add(added);
            }
            d.stats.ConfigureMassAndSize();
        }
        Block b = GetComponent<Block>();
        if (b != null && d.block != null)
        {
            d.block.cdMultiplier *= b.cdMultiplier;
            d.block.cdAdd += b.cdAdd;
            d.block.additionalBlocks += b.additionalBlocks;
            d.block.objectsToSpawn.AddRange(b.objectsToSpawn);
        }
    }

    /// <summary>The game's pick of this card: given to the picker (by player id) with everything a pick does.</summary>
    public void Pick(int pickerID, bool forcePick = false, PickerType pickerType = PickerType.Player)
    {
        if (PlayerManager.instance == null) return;
        foreach (Player p in PlayerManager.instance.players.ToArray())
        {
            bool mine = pickerType == PickerType.Player ? p.playerID == pickerID : p.teamID == pickerID;
            if (mine) ModdingUtils.Utils.Cards.instance.AddCardToPlayer(p, GetComponent<CardInfo>(), false, "", 0f, 0f, true);
        }
    }
}

/// <summary>The pick between rounds: offers cards and gives one to the picker.</summary>
public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    /// <summary>Stand-in: playerID → card title that player takes at its next pick (else the first offered).</summary>
    public static readonly Dictionary<int, string> Picks = new Dictionary<int, string>();
    public CardInfo[] cards = new CardInfo[0];
    public int picks;
    public int pickrID = -1;
    public PickerType pickerType;
    public bool IsPicking;
    public List<CardInfo> offered = new List<CardInfo>();

    void Awake() => instance = this;

    /// <summary>Offers up to five allowed cards to each pick and gives the chosen one (as a coroutine).</summary>
    public IEnumerator DoPick(int picksToSet, int picketIDToSet, PickerType pTypeToSet = PickerType.Team)
    {
        picks = picksToSet;
        pickrID = picketIDToSet;
        pickerType = pTypeToSet;
        IsPicking = true;
        for (int n = 0; n < picksToSet; n++)
        {
            Player picker = Picker();
            Offer(picker);
            // A fixed 0.1 s wait takes the place of the picker's choice in this stub, whereas the
            // game waits for the player to pick a card.
            yield return new WaitForSeconds(0.1f);
            CardInfo chosen = Choose(picker);
            if (chosen != null && picker != null)
            {
                Console.WriteLine("[Game] player " + picker.playerID + " picks " + chosen.cardName);
                ModdingUtils.Utils.Cards.instance.AddCardToPlayer(picker, chosen, false, "", 0f, 0f, true);
            }
            else Console.WriteLine("[Game] no card to pick");
            yield return null;
        }
        offered.Clear();
        picks = 0;
        IsPicking = false;
    }

    Player Picker()
    {
        if (PlayerManager.instance == null) return null;
        return pickerType == PickerType.Player ? PlayerManager.instance.GetPlayerWithID(pickrID)
            : PlayerManager.instance.players.FirstOrDefault(p => p.teamID == pickrID);
    }

    void Offer(Player picker)
    {
        offered.Clear();
        var pool = cards.Where(c => c != null && (picker == null || ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(picker, c))).ToList();
        while (offered.Count < 5 && pool.Count > 0)
        {
            // weighted by rarity, as the game draws
            float total = pool.Sum(Weight), roll = UnityEngine.Random.value * total;
            int i = 0;
            for (; i < pool.Count - 1; i++) { roll -= Weight(pool[i]); if (roll <= 0f) break; }
            offered.Add(pool[i]);
            pool.RemoveAt(i);
        }
        Console.WriteLine("[Game] offered: " + string.Join(", ", offered.Select(c => c.cardName)));
    }

    static float Weight(CardInfo c) => Mathf.Max(0.0001f, RarityLib.Utils.RarityUtils.GetRarityData(c.rarity)?.relativeRarity ?? 1f);

    CardInfo Choose(Player picker)
    {
        if (picker != null && Picks.TryGetValue(picker.playerID, out string title))
        {
            Picks.Remove(picker.playerID);
            CardInfo named = cards.FirstOrDefault(c => c != null && string.Equals(c.cardName, title, StringComparison.OrdinalIgnoreCase));
            if (named != null) return named;
            Console.WriteLine("[Game] no card titled '" + title + "'; taking the first offered");
        }
        return offered.FirstOrDefault();
    }
}

public class CardChoiceVisuals : MonoBehaviour
{
    public static CardChoiceVisuals instance;
    public int shownFor = -1;
    void Awake() => instance = this;
    /// <summary>
    /// Only records whose pick is shown in this stub, whereas the game lays out and animates the
    /// offered cards on screen.
    /// </summary>
    public void Show(int pickerID = 0, bool animateIn = false) { shownFor = pickerID; }
    public void Hide() { shownFor = -1; }
}

/// <summary>The card bars: the cards shown for each player (nothing is drawn).</summary>
public class CardBarHandler : MonoBehaviour
{
    public static CardBarHandler instance;
    public readonly Dictionary<int, List<CardInfo>> Bars = new Dictionary<int, List<CardInfo>>();
    void Awake() => instance = this;

    public void AddCard(int playerID, CardInfo card)
    {
        if (!Bars.TryGetValue(playerID, out var bar)) Bars[playerID] = bar = new List<CardInfo>();
        bar.Add(card);
    }

    public void ResetCardBards() => Bars.Clear();

    /// <summary>Rebuilds the bars from the players' current cards.</summary>
    public void Rebuild()
    {
        Bars.Clear();
        if (PlayerManager.instance == null) return;
        foreach (Player p in PlayerManager.instance.players)
            if (p != null && p.data != null) foreach (CardInfo c in p.data.currentCards) AddCard(p.playerID, c);
    }
}
