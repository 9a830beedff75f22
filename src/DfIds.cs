/*
 * Holds one compile-time string constant per entry, each value being the same prefix followed by
 * the constant's name. Because they are const, the values are compiled into any code that
 * references them, so changing one means rebuilding that code.
 */
namespace ChallengingUnlocks
{
    internal static class DfIds
    {
        public const string DressedToKill = "EvrotorDfDressedToKill";
        public const string Noble = "EvrotorDfNoble";
        public const string Shaitan = "EvrotorDfShaitan";
        public const string Shugoki = "EvrotorDfShugoki";
        public const string Sherwood = "EvrotorDfSherwood";
        public const string Lovestruck = "EvrotorDfLovestruck";
        public const string Shikari = "EvrotorDfShikari";
        public const string DeepDemon = "EvrotorDfDeepDemon";
        public const string Grad = "EvrotorDfGrad";
        public const string Cryopath = "EvrotorDfCryopath";
        public const string Snowmando = "EvrotorDfSnowmando";
        public const string Jollymancer = "EvrotorDfJollymancer";
        public const string LunarDevotee = "EvrotorDfLunarDevotee";
    }
}
