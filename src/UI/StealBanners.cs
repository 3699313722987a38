/*
 * Sends stolen-skill banners into the game's unlock message queue, or holds them in a list while
 * there is no MessageHud or no local player yet. ReleaseHeld must be called once a player exists
 * to empty that list, and Reset drops what is held. After queuing, Queue takes back the count that
 * each unlock message adds, through a writable reference to a private field. DescribeCanvas
 * reports where the banners would draw, as diagnostic text.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using SkillSteal.Core;
using UnityEngine;

namespace SkillSteal.UI
{
    /// <summary>
    /// Queues one unlock banner per stolen skill. Banners that arrive while the game can't show
    /// them (before a character is up) are held and released later.
    /// </summary>
    internal static class StealBanners
    {
        /// <summary>
        /// Gives a writable ref to MessageHud's private m_unlockMsgCount, so Queue can lower it in
        /// place.
        /// </summary>
        private static readonly AccessTools.FieldRef<MessageHud, int> UnlockMsgCount =
            AccessTools.FieldRefAccess<MessageHud, int>("m_unlockMsgCount");

        private static readonly List<StealBanner> Held = new List<StealBanner>();

        /// <summary>Banners held back because nothing could show them yet.</summary>
        public static int HeldCount => Held.Count;

        /// <summary>Adds the mod's English translation tokens.</summary>
        public static void Register()
        {
            // AddTranslation takes the language by ref; {0} in each text is filled with a skill or
            // player name.
            string english = "English";
            LocalizationManager.Instance.GetLocalization().AddTranslation(ref english, new Dictionary<string, string>
            {
                { "sksteal_lose", "-1 {0}" },
                { "sksteal_gain", "+1 {0}" },
                { "sksteal_capped_title", "+0 {0}" },
                { "sksteal_stolen_by", "Stolen by {0}" },
                { "sksteal_stolen_from", "Stolen from {0}" },
                { "sksteal_capped", "Already at max level" }
            });
        }

        /// <summary>
        /// Queues the banners (client). Returns how many were queued; when they can't be shown yet
        /// they are held until a character is up.
        /// </summary>
        public static int Show(IList<StealBanner> banners)
        {
            // The setting is checked before holding, so banners that arrive while ShowBanners is
            // off are dropped, not held for later.
            if (banners == null || banners.Count == 0 || !PluginConfig.ShowBanners.Value)
            {
                return 0;
            }

            if (!CanShowNow())
            {
                // Held banners build up across calls until ReleaseHeld or Reset, and Show returns
                // 0 for them.
                Held.AddRange(banners);
                Log.Debug($"Holding {banners.Count} banner(s) until the player spawns");
                return 0;
            }

            return Queue(banners);
        }

        /// <summary>Shows the held banners once a character is up.</summary>
        public static void ReleaseHeld()
        {
            if (Held.Count == 0 || !CanShowNow())
            {
                return;
            }

            // The list is emptied before queuing, so each held banner is released only once.
            List<StealBanner> released = new List<StealBanner>(Held);
            Held.Clear();
            Log.Debug($"Releasing {released.Count} held banner(s)");
            Queue(released);
        }

        public static void Reset() => Held.Clear();

        public static string DescribeCanvas()
        {
            MessageHud instance = MessageHud.instance;
            if (instance == null)
            {
                return "MessageHud not available";
            }

            string banners = Describe(instance.GetComponentInParent<Canvas>());
            string loading = Hud.instance != null && Hud.instance.m_loadingScreen != null
                ? Describe(Hud.instance.m_loadingScreen.GetComponentInParent<Canvas>())
                : "n/a";
            return $"banners: {banners}; loading screen: {loading}; hudHidden={Hud.IsUserHidden()}";
        }

        /// <summary>
        /// Banners are queued only when both the HUD and a local player exist.
        /// </summary>
        private static bool CanShowNow() => MessageHud.instance != null && Player.m_localPlayer != null;

        private static int Queue(IList<StealBanner> banners)
        {
            MessageHud hud = MessageHud.instance;
            int queued = 0;
            foreach (StealBanner banner in banners)
            {
                hud.QueueUnlockMsg(banner.Icon, banner.Title, banner.Line);
                queued++;
            }

            // QueueUnlockMsg also counts each banner toward a "new log entries" message; take ours
            // back off the count.
            try
            {
                // If the count was 3 and 2 banners were queued, it becomes 1; Mathf.Max keeps it
                // from going below 0.
                ref int count = ref UnlockMsgCount(hud);
                count = Mathf.Max(0, count - queued);
            }
            catch (System.Exception ex)
            {
                // Only logged: the banners are already queued and the method still returns how
                // many.
                Log.Warning("Could not adjust the unlock message count (a \"new log entries\" message may appear): " + ex.Message);
            }

            Log.Debug($"Queued {queued} banner(s)");
            return queued;
        }

        private static string Describe(Canvas canvas)
        {
            if (canvas == null)
            {
                return "no canvas";
            }

            Canvas root = canvas.rootCanvas;
            // Names the canvas and its root, with render mode and sorting orders, for diagnostic
            // output.
            return $"{canvas.name} (root {root.name}, {root.renderMode}, sortingOrder {canvas.sortingOrder}/{root.sortingOrder})";
        }
    }
}
