/*
 * Watches every host-side interaction for Legendary Chest purchases and raises two events.
 * OnAnyLegendaryOpened fires on any stage, while OnLegendaryOpened fires only where StageCounts
 * allows. DetectTropics decides that rule once, and it must run after SceneCatalog is filled, or
 * every lookup returns Invalid and the flag stays false. SummerServer picks its required body from
 * its own achievement id.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Achievements;
using RoR2.ContentManagement;
using RoR2.Stats;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    internal static class Summer
    {
        /// <summary>
        /// Only ever set to true, never cleared, so a later DetectTropics call can't switch the
        /// Tropics rule off.
        /// </summary>
        internal static bool TropicsInstalled;
        internal static event Action<CharacterMaster> OnLegendaryOpened;
        internal static event Action<CharacterMaster> OnAnyLegendaryOpened;

        // When the Tropics stages are installed, the Summer achievements require a Legendary Chest opened on one of them.
        private static readonly HashSet<string> tropicsScenes = new HashSet<string> { "tropics_wormsworms", "tropicsnight_wormsworms" };

        internal static void DetectTropics()
        {
            foreach (string scene in tropicsScenes)
                if (SceneCatalog.FindSceneIndex(scene) != SceneIndex.Invalid) TropicsInstalled = true;
            if (!TropicsInstalled) return;
            // The replaced descriptions are shown only when the Tropics stages exist, matching the
            // stricter rule in StageCounts.
            Plugin.Tokens["ACHIEVEMENT_EVROTORSUMMERRAILGUNNER_DESCRIPTION"] = "As Railgunner, open a Legendary Chest on Sunset Tropics or Midnight Tropics.";
            Plugin.Tokens["ACHIEVEMENT_EVROTORSUMMERVOIDFIEND_DESCRIPTION"] = "As 「V??oid Fiend』, open a Legendary Chest on Sunset Tropics or Midnight Tropics.";
            Plugin.Log.LogInfo("Sunset Tropics detected; Summer skins require the Tropics.");
        }

        // Without the Tropics any stage counts; with them, only a Tropics stage does.
        internal static bool LegendaryCountsHere() { return StageCounts(); }

        private static bool StageCounts()
        {
            if (!TropicsInstalled) return true;
            SceneDef scene = SceneCatalog.mostRecentSceneDef;
            // Compares the cached name of the most recently loaded scene; with no scene def yet,
            // no stage counts.
            return scene != null && tropicsScenes.Contains(scene.cachedName);
        }

        internal static void Init()
        {
            GlobalEventManager.OnInteractionsGlobal += (interactor, interactable, obj) => {
                try
                {
                    // The null and PurchaseInteraction checks come first, so obj.name is only read
                    // on a purchasable object.
                    if (!NetworkServer.active || obj == null || obj.GetComponent<PurchaseInteraction>() == null) return;
                    // Contains matches instantiated copies whose names carry a "(Clone)" suffix.
                    if (!obj.name.Contains("GoldChest")) return;
                    CharacterMaster master = Noir.MasterOf(interactor);
                    // Each handler is copied before its null check so that a concurrent
                    // unsubscribe can't null it mid-call.
                    Action<CharacterMaster> any = OnAnyLegendaryOpened;
                    if (master != null && any != null) any(master);
                    // OnAnyLegendaryOpened has already fired by this point, so Freerein counts
                    // chests on any stage even when the Tropics rule blocks the Summer event.
                    if (!StageCounts()) return;
                    Action<CharacterMaster> h = OnLegendaryOpened;
                    if (master != null && h != null) h(master);
                }
                catch (Exception e) { Plugin.Log.LogError(e); }
            };
        }
    }

    public class SummerServer : BaseServerAchievement
    {
        public override void OnInstall() { base.OnInstall(); Summer.OnLegendaryOpened += Handle; }
        public override void OnUninstall() { Summer.OnLegendaryOpened -= Handle; base.OnUninstall(); }

        private void Handle(CharacterMaster master)
        {
            if (networkUser == null || networkUser.master != master) return;
            // Any id other than EvrotorSummerRailgunner, or a null achievementDef, maps to
            // VoidSurvivorBody.
            string body = achievementDef != null && achievementDef.identifier == "EvrotorSummerRailgunner" ? "RailgunnerBody" : "VoidSurvivorBody";
            if (Players.PlaysAs(networkUser, body)) Grant();
        }
    }

    /// <summary>
    /// Only the Railgunner Summer achievement is registered with SummerServer here.
    /// </summary>
    [RegisterAchievement("EvrotorSummerRailgunner", "Skins.Evrotor.EvrotorSummerRailgunner", null, 5, typeof(SummerServer))]
    public class SummerRailAchievement : ServerTrackedAchievement { }
}
