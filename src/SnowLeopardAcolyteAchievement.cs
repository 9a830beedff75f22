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
				// SafeGrant keeps every player's tracker on, so the body is checked here too.
				if (Players.PlaysAs(base.networkUser, "AcolyteBody")) base.Grant();
			}
		}

		protected override BodyIndex LookUpRequiredBodyIndex()
		{
			return BodyCatalog.FindBodyIndex("AcolyteBody");
		}

		protected override void OnBodyRequirementMet()
		{
			base.OnBodyRequirementMet();
			// Server tracking is asked for only while the player uses AcolyteBody; the server
			// side checks the body as well.
			base.SetServerTracked(true);
		}

		protected override void OnBodyRequirementBroken()
		{
			base.SetServerTracked(false);
			base.OnBodyRequirementBroken();
		}
	}
}
