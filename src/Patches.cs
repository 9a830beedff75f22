/*
 * Harmony postfixes that report successful game actions to the Noir tracker: a scanner firing, a
 * ping on a non-player body, the start of scrapping and the start of cooking. Each one acts only
 * on the server, resolves the acting player's master, and logs any exception instead of letting it
 * reach the patched method.
 */
using System;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks {
    [HarmonyPatch(typeof(EquipmentSlot), "FireScanner")]
    internal static class ScannerPatch {
        /// <summary>
        /// __result is the return value of FireScanner, so only fires that returned true count
        /// toward the distinct stages for the body's master.
        /// </summary>
        private static void Postfix(EquipmentSlot __instance, bool __result) {
            try {
                if (__result && NetworkServer.active && __instance.characterBody != null) {
                    Noir.ScannerUsed(__instance.characterBody.master);
                }
            } catch (Exception e) {
                Plugin.Log.LogError(e);
            }
        }
    }

    [HarmonyPatch(typeof(PingerController), "CmdPing")]
    internal static class PingPatch {
        private static void Postfix(PingerController __instance, PingerController.PingInfo __0) {
            try {
                if (!NetworkServer.active) {
                    return;
                }
                GameObject target = __0.targetGameObject;
                if (target == null) {
                    return;
                }
                CharacterBody t = target.GetComponent<CharacterBody>();
                // Any body whose team is not Player counts as an enemy. Pings on allies, on drones
                // of the Player team, or on objects with no CharacterBody are dropped.
                if (t == null || t.teamComponent == null || t.teamComponent.teamIndex == TeamIndex.Player) {
                    return;
                }
                // The master is looked up on the pinger's own object; if there is none,
                // EnemyPinged receives null and ignores the ping.
                Noir.EnemyPinged(__instance.GetComponent<CharacterMaster>(), t);
            } catch (Exception e) {
                Plugin.Log.LogError(e);
            }
        }
    }

    [HarmonyPatch(typeof(ScrapperController), "BeginScrapping", new Type[] { typeof(UniquePickup) })]
    internal static class ScrapPatch {
        private static void Postfix(ScrapperController __instance) {
            try {
                if (!NetworkServer.active) {
                    return;
                }
                // The private interactor field is read by name. A null interactor gives a null
                // master, which Count drops, and the tenth scrap start grants Drifter.
                Interactor i = Traverse.Create(__instance).Field("interactor").GetValue<Interactor>();
                Noir.Count("EvrotorNoirDrifter", Noir.MasterOf(i), 10);
            } catch (Exception e) {
                Plugin.Log.LogError(e);
            }
        }
    }

    [HarmonyPatch(typeof(MealPrepController), "BeginCookingServer")]
    internal static class CookPatch {
        /// <summary>
        /// __0 is the first argument of BeginCookingServer, taken as the cooking Interactor; the
        /// third cook and every later one grant.
        /// </summary>
        private static void Postfix(Interactor __0) {
            try {
                if (NetworkServer.active) {
                    Noir.Count("EvrotorNoirChef", Noir.MasterOf(__0), 3);
                }
            } catch (Exception e) {
                Plugin.Log.LogError(e);
            }
        }
    }
}
