/*
 * Hooks game startup and ship departure through Harmony. Before StartOfRound.Start runs, the
 * popcorn item and theater moon are registered. After it, the screen, network messages and
 * terminal are set up. The popcorn prefab is built after GameNetworkManager.Start, and ShipLeave
 * tells the moon first. The item, moon, terminal and prefab steps each sit in their own try, so
 * one failure is logged and the next step still runs.
 */
using HarmonyLib;
using UnityEngine;

namespace CinemaMod
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class StartOfRoundPatch
    {
        static void Prefix(StartOfRound __instance)
        {
            try { CinemaItem.RegisterItem(__instance); }
            catch (System.Exception e) { Plugin.Log.LogError("Popcorn item: " + e); }
            try { CinemaMoon.RegisterLevel(__instance); }
            catch (System.Exception e) { Plugin.Log.LogError("Theater moon: " + e); }
        }

        static void Postfix()
        {
            // Screen and network setup are not guarded, so an exception here ends the Postfix
            // before the terminal step.
            CinemaScreen.Create();
            CinemaNet.Register();
            try { CinemaMoon.RegisterTerminal(Object.FindObjectOfType<Terminal>()); }
            catch (System.Exception e) { Plugin.Log.LogError("Theater terminal: " + e); }
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    internal static class GameNetworkManagerStartPatch
    {
        static void Postfix()
        {
            try { CinemaItem.CreatePrefab(); }
            catch (System.Exception e) { Plugin.Log.LogError("Popcorn bucket prefab: " + e); }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
    internal static class ShipLeavePatch
    {
        static void Prefix() => CinemaMoon.OnShipLeaving();
    }
}
