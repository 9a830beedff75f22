/*
 * Declares shared constants for the ChallengingUnlocks namespace: string identifiers, a bit-flag
 * set of kill conditions, a list of challenge kinds and the three TP values.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using R2API;
using RoR2;
using UnityEngine;

namespace ChallengingUnlocks
{
    /// <summary>
    /// All values are distinct. Because they are const, each value is compiled as a literal into
    /// any code that reads it, so changing one means rebuilding that code.
    /// </summary>
    internal static class Ids
    {
        public const string MechaFiend = "EvrotorMechaFiendDecompile";
        public const string Zenith = "EvrotorZenithFalseSon";
        public const string Biomass = "EvrotorBiomassFalseSon";
        public const string Shackled = "EvrotorShackledAcrid";
        public const string LunarVoidRex = "EvrotorLunarVoidRex";
        public const string Bondrewd = "EvrotorBondrewdCaptain";
        public const string CaptainAtlas = "EvrotorFenrisCaptainAtlas";
        public const string RailPyro = "EvrotorFenrisRailPyro";
        public const string RailKinetic = "EvrotorFenrisRailKinetic";
        public const string SummerRail = "EvrotorSummerRailgunner";
        public const string SummerVoid = "EvrotorSummerVoidFiend";
        public const string SolusRail = "EvrotorSolusRailgunnerPurge";
        public const string SteelCaptain = "EvrotorSteelConvictionCaptain";
        public const string FreereinSeeker = "EvrotorFreereinSeeker";
        public const string AdornedFalseSon = "EvrotorAdornedFalseSon";
        public const string MimikyuDrifter = "EvrotorMimikyuDrifter";
        public const string JCommando  = "EvrotorJudgementCommando";
        public const string JHuntress  = "EvrotorJudgementHuntress";
        public const string JAcrid     = "EvrotorJudgementAcrid";
        public const string JLoader    = "EvrotorJudgementLoader";
        public const string JEngi      = "EvrotorJudgementEngi";
        public const string JMerc      = "EvrotorJudgementMerc";
        public const string JBandit    = "EvrotorJudgementBandit";
        public const string JArtificer = "EvrotorJudgementArtificer";
        public const string JDrifter   = "EvrotorJudgementDrifter";
    }

    /// <summary>
    /// Each member is its own power of two, so conditions combine with | and are tested with &amp;;
    /// for example, Close|Boss is 1+4=5. None is 0, so HasFlag(None) is always true.
    /// </summary>
    [Flags] internal enum KillFilter {
        None=0, Close=1, Far=2, Boss=4, Cloaked=8, LightsOut=16, Hemorrhage=32,
        Stunned=64, Frozen=128, Burning=256, Poisoned=512, Overloading=1024, Elite=2048,
        Above=4096, FinalBoss=8192, Caffeinator=16384
    }
    /// <summary>
    /// With no explicit values, these are numbered 0 to 15 in order, so reordering them changes the
    /// stored numbers.
    /// </summary>
    internal enum Kind {
        HitWindow, SingleHit, MultiVictim, Airborne, KillRun,
        KillWindow, MultiKill, Teleporter, BarrierFrac,
        HealRun, BarrierHold, StageClear, Client, Parry, Drones, Beacons
    }
    /// <summary>
    /// NoDamage is 0, so it is the default value of this enum.
    /// </summary>
    internal enum TP { NoDamage, Above50, FullHealth }
}
