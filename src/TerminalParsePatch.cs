/*
 * Harmony prefix and postfix on Terminal.ParsePlayerSentence. The prefix reads the typed command.
 * While a purchase awaits confirmation, "confirm"/"c" returns the buy result and "deny"/"d" a
 * cancellation. Otherwise the stand command returns an info node. Returning false skips the game's
 * own parsing. The postfix adds a price line for the stand to the "store" output.
 */
using HarmonyLib;
using UnityEngine;

namespace StarPlatinumMod;

/// <summary>Перехватываем ввод терминала: команда стенда и подтверждение покупки.
/// В выводе "store" добавляем строку стенда под стандартным списком товаров.</summary>
[HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
internal static class TerminalParsePatch
{
    [HarmonyPrefix]
    private static bool Prefix(Terminal __instance, ref TerminalNode __result)
    {
        string cmd = StarPlatinumShop.ReadInput(__instance);

        if (StarPlatinumShop.PendingConfirm)
        {
            // The flag is cleared before matching, so any other input drops the pending purchase
            // and is parsed normally.
            StarPlatinumShop.PendingConfirm = false;
            if (cmd == "confirm" || cmd == "c")
            {
                __result = StarPlatinumShop.BuyNode(__instance);
                return false;
            }
            if (cmd == "deny" || cmd == "d")
            {
                __result = StarPlatinumShop.MakeNode("Purchase cancelled.\n\n");
                return false;
            }
        }

        // An empty input is never treated as the stand command.
        if (cmd.Length > 0 && StarPlatinumShop.IsCommand(cmd))
        {
            __result = StarPlatinumShop.InfoNode(__instance);
            return false;
        }

        // true lets the game's own parser handle every other input.
        return true;
    }

    [HarmonyPostfix]
    private static void Postfix(Terminal __instance, TerminalNode __result)
    {
        if (__result == null || __result.displayText == null) return;
        if (StarPlatinumShop.ReadInput(__instance) != "store") return;
        // Skips the output if it already names the stand, so the line is never added twice.
        if (__result.displayText.Contains("STAR PLATINUM")) return;

        string line = $"\n* STAR PLATINUM STAND  //  Price: {StarPlatinumConfig.ShopPrice.Value} credits" +
                      $"   (type {StarPlatinumShop.Cmd().ToUpperInvariant()})\n";
        __result.displayText += line;
    }
}
