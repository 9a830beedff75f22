// Stand-in for the ArtificerExtended mod: the Absolute Zero unlock check that PolarVortexFix patches.
using RoR2;

namespace ArtificerExtended.Unlocks
{
    public class AbsoluteZeroUnlock
    {
        public static bool granted;
        /// <summary>Unlocks when Mithrix dies frozen.</summary>
        public void ExecuteMithrixCheck(DamageReport report, HealthComponent victim, DamageInfo damageInfo)
        {
            granted = victim.isInFrozenState && victim.body.bodyIndex == BodyCatalog.FindBodyIndex("BrotherHurtBody");
        }
    }
}
