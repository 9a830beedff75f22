using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Achievements;
using EntityStates.FalseSonBoss;

namespace ChallengingUnlocks
{
	[RegisterAchievement("EvrotorSnowLeopardAcolyte", "Skins.Evrotor.EvrotorSnowLeopardAcolyte", null, 5u, typeof(SnowLeopardAcolyteAchievement.MeridianServer))]
	public class SnowLeopardAcolyteAchievement : BaseAchievement
	{
		public class MeridianServer : BaseServerAchievement
		{
			public override void OnInstall()
			{
				base.OnInstall();
				SkyJumpDeathState.falseSonDeathEvent += this.OnFalseSonDefeated;
			}

			public override void OnUninstall()
			{
				// The event is static, so unsubscribing stops a removed listener from granting
				// later.
				SkyJumpDeathState.falseSonDeathEvent -= this.OnFalseSonDefeated;
				base.OnUninstall();
			}

			private void OnFalseSonDefeated()
			{
				base.Grant();
			}
		}

		protected override BodyIndex LookUpRequiredBodyIndex()
		{
			return BodyCatalog.FindBodyIndex("AcolyteBody");
		}

		protected override void OnBodyRequirementMet()
		{
			base.OnBodyRequirementMet();
			// Server tracking is on only while the player uses AcolyteBody, so the boss-death
			// grant applies to that character alone.
			base.SetServerTracked(true);
		}

		protected override void OnBodyRequirementBroken()
		{
			base.SetServerTracked(false);
			base.OnBodyRequirementBroken();
		}
	}
}
