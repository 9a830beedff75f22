/*
 * Watches server interactions for purchases of objects whose name contains GoldChest and turns
 * each one into two events: one raised on any stage, and one raised only where the stage counts.
 * When Tropics scenes exist in the scene catalog, only those scenes count and the Summer
 * descriptions are rewritten to match; otherwise every stage counts. DetectTropics needs the scene
 * catalog already filled, and Init must run once for either event to fire. Each server tracker
 * subscribes on install, unsubscribes on uninstall, and grants only for its own player's master
 * and body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChallengingUnlocks.helper;
using RoR2;
using RoR2.Achievements;
using UnityEngine.Networking;

namespace ChallengingUnlocks {
    internal static class Summer {
        /// <summary>
        /// Set only by DetectTropics; while it is false, StageCounts accepts every stage.
        /// </summary>
        internal static bool TropicsInstalled;
        static readonly HashSet<string> tropicsScenes = new HashSet<string> { "tropics_wormsworms", "tropicsnight_wormsworms" };

        /// <summary>
        /// Raised only when the current stage counts; SummerServer listens to this one.
        /// </summary>
        internal static event Action<CharacterMaster> OnLegendaryOpened;
        /// <summary>
        /// Raised for every legendary purchase regardless of stage; FreereinServer counts these per
        /// run.
        /// </summary>
        internal static event Action<CharacterMaster> OnAnyLegendaryOpened;

        /// <summary>
        /// Finding any one of the scenes is enough, and the flag is never cleared here, so a repeat
        /// call cannot turn it off.
        /// </summary>
        internal static void DetectTropics() {
            foreach (var s in tropicsScenes) {
                if (SceneCatalog.FindSceneIndex(s) != SceneIndex.Invalid) TropicsInstalled = true;
            }
            if (TropicsInstalled) {
                // Overwrites the description tokens so the text matches the narrower stage rule;
                // without Tropics the tokens are left untouched.
                Plugin.Tokens["ACHIEVEMENT_" + "EvrotorSummerRailgunner".ToUpperInvariant() + "_DESCRIPTION"] =
                    "As Railgunner, open a Legendary Chest on Sunset Tropics or Midnight Tropics.";
                Plugin.Tokens["ACHIEVEMENT_" + "EvrotorSummerVoidFiend".ToUpperInvariant() + "_DESCRIPTION"] =
                    "As 「V??oid Fiend』, open a Legendary Chest on Sunset Tropics or Midnight Tropics.";
                Plugin.Log.LogInfo("Sunset Tropics detected; Summer skins require the Tropics.");
            }
        }

        internal static bool LegendaryCountsHere() { return StageCounts(); }
        static bool StageCounts() {
            if (TropicsInstalled) {
                // mostRecentSceneDef can be null before any stage has loaded, and then nothing
                // counts.
                var scene = SceneCatalog.mostRecentSceneDef;
                return scene != null && tropicsScenes.Contains(scene.cachedName);
            }
            return true;
        }

        internal static void Init() {
            // The handler is added on every call, so calling Init twice would raise both events
            // twice per chest.
            GlobalEventManager.OnInteractionsGlobal += (interactor, interactable, obj) =>
            {
                try {
                    // Only the server handles the purchase; clients and interactions with objects
                    // that have no PurchaseInteraction stop here.
                    if (!NetworkServer.active || obj == null || obj.GetComponent<PurchaseInteraction>() == null) return;
                    // The chest is recognised by name alone, so a spawned copy named
                    // GoldChest(Clone) also matches.
                    if (!obj.name.Contains("GoldChest")) return;
                    var master = Noir.MasterOf(interactor);
                    // Copying the event into a local keeps an unsubscribe between the null check
                    // and the call from invoking a null delegate.
                    var any = OnAnyLegendaryOpened;
                    if (master != null && any != null) any(master);
                    // The any-stage event has already fired, so a chest on a non-Tropics stage
                    // still counts for FreereinServer before this filter returns.
                    if (!StageCounts()) return;
                    var h = OnLegendaryOpened;
                    if (master != null && h != null) h(master);
                } catch (Exception e) {
                    Plugin.Log.LogError(e);
                }
            };
        }
    }

    /// <summary>
    /// One instance runs per installed achievement, and every instance receives every Dotflare
    /// grant, so each one filters by its own identifier and player.
    /// </summary>
    public class DotflareServer : RoR2.Achievements.BaseServerAchievement {
        public override void OnInstall() {
            base.OnInstall();
            Dotflare.OnGrant += Handle;
        }

        public override void OnUninstall() {
            Dotflare.OnGrant -= Handle;
            base.OnUninstall();
        }

        void Handle(string id, CharacterMaster master) {
            string body;
            if (achievementDef == null || id != achievementDef.identifier) return;
            if (networkUser == null || networkUser.master != master) return;
            // An id with no entry in Dotflare.Bodies never grants, and the player must also be
            // playing the mapped body.
            if (Dotflare.Bodies.TryGetValue(id, out body) && Players.PlaysAs(networkUser, body)) Grant();
        }
    }

    /// <summary>
    /// The grant condition for this unlock lives in ExtraServer.
    /// </summary>
    [RegisterAchievement("EvrotorTF2Engineer", "Skins.Evrotor.EvrotorTF2Engineer", null, 5u, typeof(ExtraServer))]
    public class TF2EngiAchievement : ServerTrackedAchievement {
    }

    public class SummerServer : BaseServerAchievement {
        public override void OnInstall() {
            base.OnInstall();
            Summer.OnLegendaryOpened += Handle;
        }

        public override void OnUninstall() {
            Summer.OnLegendaryOpened -= Handle;
            base.OnUninstall();
        }

        void Handle(CharacterMaster master) {
            if (networkUser == null || networkUser.master != master) return;
            // Any identifier other than EvrotorSummerRailgunner, including a null achievementDef,
            // falls back to VoidSurvivorBody, so this one class serves both Summer unlocks.
            var body = achievementDef != null && achievementDef.identifier == "EvrotorSummerRailgunner" ? "RailgunnerBody" : "VoidSurvivorBody";
            if (Players.PlaysAs(networkUser, body)) Grant();
        }
    }
}
