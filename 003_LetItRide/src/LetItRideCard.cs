/*
 * Defines the card on the UnboundLib CustomCard base, with its title, description, four text-only
 * stat lines, rare rarity and yellow theme. The add and remove hooks are empty, so the card
 * changes no player stats itself, and SetupCard only lets a player hold several copies. GetCardArt
 * reads a PNG embedded in the assembly, wraps it in a UI Image that fills its parent, and caches
 * that object for every later call.
 */
using System;
using System.IO;
using UnboundLib.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LetItRide
{
    // The gamble, on the public CustomCard base.
    public class LetItRideCard : CustomCard
    {
        /// <summary>
        /// Set by Plugin once BuildCard hands back the built card; null until then.
        /// </summary>
        internal static CardInfo Card;
        /// <summary>
        /// Cached art object kept across scene loads. It stays null after a failed load, so the
        /// next call tries again.
        /// </summary>
        private static GameObject _art;

        protected override string GetTitle()
        {
            return "Let It Ride";
        }

        protected override string GetDescription()
        {
            return "Hold W, A, S and D together to bet one of your cards on a slot machine. Win and you keep it and gain another for the rest of the match.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Win a new card", "25%"),
                Stat(true, "Nothing happens", "50%"),
                Stat(false, "Lose the staked card", "25%"),
                Stat(true, "Extra copies", "Shorter wait"),
            };
        }

        /// <summary>
        /// Builds a stat row from text alone, with no simple amount assigned.
        /// </summary>
        private static CardInfoStat Stat(bool positive, string statText, string amount)
        {
            return new CardInfoStat { positive = positive, stat = statText, amount = amount, simepleAmount = CardInfoStat.SimpleAmount.notAssigned };
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Rare;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.FirepowerYellow;
        }

        public override string GetModName()
        {
            return "Let It Ride";
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Lets the same card be taken more than once.
            cardInfo.allowMultiple = true;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
        }

        // The card art is loaded once from the embedded PNG and reused.
        protected override GameObject GetCardArt()
        {
            if (_art != null)
            {
                return _art;
            }
            try
            {
                // The name must match the embedded resource's manifest name; a mismatch yields a
                // null stream, which is reported as missing.
                using (Stream s = typeof(LetItRideCard).Assembly.GetManifestResourceStream("LetItRide.Art.letitride.png"))
                {
                    if (s == null)
                    {
                        Plugin.Warn("Card art is missing from the DLL.");
                        return null;
                    }
                    byte[] bytes = new byte[s.Length];
                    int read = 0;
                    // Read may return fewer bytes than asked for, so this loops until the buffer
                    // is full or the stream ends early.
                    while (read < bytes.Length)
                    {
                        int n = s.Read(bytes, read, bytes.Length - read);
                        if (n <= 0)
                        {
                            break;
                        }
                        read += n;
                    }
                    // LoadImage replaces this 2x2 size with the PNG's own dimensions.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(tex, bytes))
                    {
                        // Nothing is cached on a decode failure, so the next call retries.
                        return null;
                    }
                    tex.filterMode = FilterMode.Bilinear;
                    UnityEngine.Object.DontDestroyOnLoad(tex);
                    // The rect covers the whole texture at 100 pixels per unit, and preserveAspect
                    // keeps the PNG's proportions inside the image rect.
                    Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                    GameObject art = new GameObject("LIR_Art", typeof(RectTransform));
                    UnityEngine.Object.DontDestroyOnLoad(art);
                    Image image = art.AddComponent<Image>();
                    image.sprite = sprite;
                    image.preserveAspect = true;
                    image.raycastTarget = false;
                    image.color = UnityEngine.Color.white;
                    RectTransform rt = art.GetComponent<RectTransform>();
                    // Anchors at 0 and 1 with zero offsets stretch the rect to fill whatever
                    // parent it is placed under.
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.offsetMin = Vector2.zero;
                    rt.offsetMax = Vector2.zero;
                    rt.localScale = Vector3.one;
                    _art = art;
                    return art;
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and null is returned instead of being rethrown.
                Plugin.Warn("Card art failed: " + e.Message);
                return null;
            }
        }
    }
}
