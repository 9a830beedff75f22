/*
 * Registers an achievement whose purge and Solus-heart kill tracking come from inherited base
 * classes; this class only names AcolyteBody as the survivor required.
 */
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Achievements;

namespace ChallengingUnlocks
{
	[RegisterAchievement("EvrotorTechAcolytePurge", "Skins.Evrotor.EvrotorTechAcolytePurge", null, 5u, typeof(TechAcolyteAchievement.KillSolusHeartServer))]
	public class TechAcolyteAchievement : BasePerSurvivorPurgeAchievement
	{
		/// <summary>
		/// Adds nothing; its server behavior is all inherited.
		/// </summary>
		protected class KillSolusHeartServer : BasePerSurvivorPurgeAchievement.BasePerSurvivorKillSolusHeartServerAchievement
		{
		}

		protected override BodyIndex LookUpRequiredBodyIndex()
		{
			return BodyCatalog.FindBodyIndex("AcolyteBody");
		}
	}
}
