/*
 * Five string constants sharing one prefix; being const, their values are compiled into any code
 * that references them.
 */
using HarmonyLib;
using RoR2;

namespace ChallengingUnlocks
{
    internal static class ExtraIds
    {
        public const string TF2Engi = "EvrotorTF2Engineer";
        public const string TF2EngiMonsoon = "EvrotorTF2EngineerMonsoon";
        public const string Rocket = "EvrotorRocketUnlock";
        public const string ExeTaser = "EvrotorExecutionerTaser";
        public const string ExeConsecration = "EvrotorExecutionerConsecration";
    }
}
