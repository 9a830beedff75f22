/*
 * Grants when the tracked player, playing SeekerBody, opens a third legendary chest within one run
 * on any stage, counted through Summer's any-stage event.
 */
using ChallengingUnlocks.helper;
using RoR2;
using RoR2.Achievements;
using System;
using Object = UnityEngine.Object;

namespace ChallengingUnlocks {
    public class FreereinServer : BaseServerAchievement {
        /// <summary>
        /// This counts qualifying chests for the run held in the run field and is reset to zero
        /// whenever Run.instance changes.
        /// </summary>
        int count;
        Run run;

        public override void OnInstall() {
            base.OnInstall();
            Summer.OnAnyLegendaryOpened += Handle;
        }

        public override void OnUninstall() {
            Summer.OnAnyLegendaryOpened -= Handle;
            base.OnUninstall();
        }

        void Handle(CharacterMaster master) {
            if (networkUser == null || networkUser.master != master) return;
            if (!Players.PlaysAs(networkUser, "SeekerBody")) return;
            if (run != Run.instance) { run = Run.instance; count = 0; }
            // Because the increment comes first, the third chest makes the count 3; later chests
            // call Grant again.
            if (++count >= 3) Grant();
        }
    }
}
