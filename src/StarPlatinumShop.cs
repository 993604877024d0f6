/*
 * Sells the stand at the ship terminal and keeps the local ownership flag that ToggleSummon checks
 * through CanUse. It reads the typed command from the terminal screen, matches it against the
 * configured command, and builds terminal pages: an info page that arms PendingConfirm when a
 * purchase is possible, and a buy page that spends group credits. Ownership is per client; Reset
 * clears it when the session ends, and LoseStand clears it on death when purchase is required.
 */
using HarmonyLib;
using UnityEngine;

namespace StarPlatinumMod
{
    /// <summary>
    /// Стенд продаётся в терминале корабля: напиши команду (по умолчанию «star platinum»),
    /// при покупке — CONFIRM. Сбрасывается при выходе из сессии.
    /// </summary>
    public static class StarPlatinumShop
    {
        public static bool Owned;
        /// <summary>
        /// Set when the price offer is shown, marking a purchase as awaiting confirmation; Reset
        /// clears it.
        /// </summary>
        internal static bool PendingConfirm;
        static float nextHintAt;

        public static bool CanUse
        {
            // With purchase not required anyone can summon; otherwise only after buying here.
            get { return !StarPlatinumConfig.RequirePurchase.Value || Owned; }
        }

        public static void Reset()
        {
            Owned = false;
            PendingConfirm = false;
        }

        public static void ShowHint()
        {
            // Shown at most once every 4 seconds, however often the summon key is pressed.
            if (Time.time < nextHintAt) return;
            nextHintAt = Time.time + 4f;
            if (HUDManager.Instance == null) return;
            HUDManager.Instance.DisplayTip("Star Platinum",
                "Buy the stand at the ship terminal: type "
                + Cmd().ToUpperInvariant() + " (" + StarPlatinumConfig.ShopPrice.Value
                + " credits).",
                false, false, "SP_ShopHint");
        }

        internal static string Cmd()
        {
            string c = StarPlatinumConfig.ShopCommand.Value;
            // A blank setting falls back to the default command; otherwise the command is trimmed
            // and lower-cased so matching ignores case.
            if (string.IsNullOrWhiteSpace(c)) return "star platinum";
            return c.Trim().ToLowerInvariant();
        }

        /// <summary>Последний ввод — его TMP дописывает концом текста экрана.</summary>
        internal static string ReadInput(Terminal t)
        {
            if (t == null || t.screenText == null) return "";
            string text = t.screenText.text;
            int added = t.textAdded;
            // textAdded counts the characters typed since the last page. For example, a screen
            // ending in "Star Platinum" with textAdded 13 yields "star platinum". Counts outside
            // the text length give an empty string.
            if (string.IsNullOrEmpty(text) || added <= 0 || added > text.Length) return "";
            return text.Substring(text.Length - added).Trim().ToLowerInvariant();
        }

        internal static TerminalNode MakeNode(string text)
        {
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = text;
            node.clearPreviousText = true;
            return node;
        }

        internal static bool IsCommand(string input)
        {
            string want = Cmd();
            // Also matches with spaces removed, so "starplatinum" counts for "star platinum".
            return input == want || input.Replace(" ", "") == want.Replace(" ", "");
        }

        internal static TerminalNode InfoNode(Terminal t)
        {
            if (!StarPlatinumConfig.RequirePurchase.Value)
            {
                return MakeNode("STAR PLATINUM\n\nThe stand is free in this configuration.\nPress "
                    + StarPlatinumConfig.SummonKey.Value + " to summon it.\n\n");
            }
            if (Owned)
            {
                return MakeNode("STAR PLATINUM\n\nYou already own the stand.\nPress "
                    + StarPlatinumConfig.SummonKey.Value + " to summon it.\n"
                    + "It is lost when you die.\n\n");
            }

            // Only the offer path arms the confirmation; the free and already-owned pages leave it
            // unchanged.
            PendingConfirm = true;
            return MakeNode("STAR PLATINUM STAND\n\n"
                + "A spirit that fights beside you.\n"
                + "Price: " + StarPlatinumConfig.ShopPrice.Value + " credits   (group credits: "
                + t.groupCredits + ")\n"
                + "You lose it when you die.\n\n"
                + "Type CONFIRM to buy or DENY to cancel.\n\n");
        }

        internal static TerminalNode BuyNode(Terminal t)
        {
            int price = StarPlatinumConfig.ShopPrice.Value;

            if (Owned)
            {
                return MakeNode("You already own the stand.\n\n");
            }

            // Nothing is charged when credits fall short.
            if (t.groupCredits < price)
            {
                return MakeNode("Not enough credits.\nPrice: " + price + "   You have: "
                    + t.groupCredits + "\n\n");
            }

            t.groupCredits -= price;
            // Sends the new balance to the server so other players see the deduction. Ownership
            // itself stays local to this client.
            t.SyncGroupCreditsServerRpc(t.groupCredits, t.numberOfItemsInDropship);
            Owned = true;
            Plugin.Log.LogInfo("Стенд куплен за " + price + " кредитов.");

            return MakeNode("Purchase complete.\nPress " + StarPlatinumConfig.SummonKey.Value
                + " to summon Star Platinum.\n"
                + "Credits left: " + t.groupCredits + "\n\n");
        }
    }
}
