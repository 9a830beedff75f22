/*
 * Summer raises OnAnyLegendaryOpened for every Legendary Chest opened on the host, whatever the
 * stage. While installed, FreereinServer listens to that event and keeps a per-run count for its
 * own player.
 */
using RoR2;
using RoR2.Achievements;

namespace ChallengingUnlocks
{
    // Counts Legendary Chests opened as Seeker during one run; the third grants the achievement.
    public class FreereinServer : BaseServerAchievement
    {
        private int count;
        private Run run;

        public override void OnInstall()
        {
            base.OnInstall();
            Summer.OnAnyLegendaryOpened += Handle;
        }

        public override void OnUninstall()
        {
            Summer.OnAnyLegendaryOpened -= Handle;
            base.OnUninstall();
        }

        private void Handle(CharacterMaster master)
        {
            // Only a chest opened by this tracker's own player counts, so other players' chests
            // never advance the count.
            if (networkUser == null || networkUser.master != master) return;
            if (!Players.PlaysAs(networkUser, "SeekerBody")) return;
            // Run.instance changes when a new run starts, so the stale count resets to 0 before
            // this chest raises it to 1.
            if (run != Run.instance) { run = Run.instance; count = 0; }
            if (++count >= 3) Grant();
        }
    }

    [RegisterAchievement("EvrotorFreereinSeeker", "Skins.Evrotor.EvrotorFreereinSeeker", null, 5, typeof(FreereinServer))]
    public class FreereinAchievement : ServerTrackedAchievement { }
}
