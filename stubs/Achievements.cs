// Stand-in for the game's achievement system (RoR2.AchievementManager, UserAchievementManager,
// ServerAchievementTracker, RoR2.Achievements.*): achievements are collected from RegisterAchievement
// attributes, installed per local user, tracked on the "server" per network user, and a grant is
// written into the user's profile (UserProfile.achievementsList) and into AchievementManager.grants.
// The per-survivor bases stand in for the game's own checks: their server side grants on a matching
// Run.onServerGameOver ending. Host and client are the same process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2.Achievements;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier, unlockableRewardIdentifier, prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;
        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier; this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier; this.lunarCoinReward = lunarCoinReward;
            this.serverTrackerType = serverTrackerType;
        }
    }

    public struct ServerAchievementIndex { public int intValue; }

    public static class AchievementManager
    {
        private static AchievementDef[] achievementDefs = new AchievementDef[0];
        private static Dictionary<string, AchievementDef> achievementNamesToDefs = new Dictionary<string, AchievementDef>();
        private static List<string> achievementIdentifiers = new List<string>();
        public static AchievementDef[] allAchievementDefs = achievementDefs;
        public static AchievementDef[] serverAchievementDefs = new AchievementDef[0];
        private static readonly Dictionary<LocalUser, UserAchievementManager> userManagers = new Dictionary<LocalUser, UserAchievementManager>();
        /// <summary>Every grant, as "profile name|achievement id", in order.</summary>
        public static readonly List<string> grants = new List<string>();

        /// <summary>Builds the defs from every RegisterAchievement attribute in the given assemblies.</summary>
        public static void CollectAchievementDefs(params Assembly[] assemblies)
        {
            var list = new List<AchievementDef>();
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            {
                var attr = type.GetCustomAttribute<RegisterAchievementAttribute>(false);
                if (attr == null || type.IsAbstract) continue;
                string root = attr.identifier.ToUpperInvariant();
                list.Add(new AchievementDef
                {
                    identifier = attr.identifier, unlockableRewardIdentifier = attr.unlockableRewardIdentifier,
                    prerequisiteAchievementIdentifier = attr.prerequisiteAchievementIdentifier, lunarCoinReward = attr.lunarCoinReward,
                    type = type, serverTrackerType = attr.serverTrackerType,
                    nameToken = "ACHIEVEMENT_" + root + "_NAME", descriptionToken = "ACHIEVEMENT_" + root + "_DESCRIPTION",
                });
            }
            achievementDefs = list.ToArray();
            allAchievementDefs = achievementDefs;
            achievementNamesToDefs = list.ToDictionary(d => d.identifier);
            achievementIdentifiers = list.Select(d => d.identifier).ToList();
            var server = list.Where(d => d.serverTrackerType != null).ToArray();
            for (int i = 0; i < server.Length; i++) server[i].serverIndex = new ServerAchievementIndex { intValue = i };
            serverAchievementDefs = server;
            foreach (var d in list)
                d.childAchievementIdentifiers = list.Where(c => c.prerequisiteAchievementIdentifier == d.identifier).Select(c => c.identifier).ToArray();
            SortAchievements();
        }

        /// <summary>Puts each achievement after its prerequisite; the plug-in post-processes the lists here.</summary>
        private static void SortAchievements()
        {
            // Only two tiers are made. Defs with no prerequisite, or with one not among the
            // collected defs, come first in collection order, followed by every def whose
            // prerequisite is known. Collected as C, B, A with A←B←C, the result is A, C, B, so C
            // still precedes its prerequisite B. The game instead orders each def after its own
            // prerequisite at any depth.
            var sorted = achievementDefs.OrderBy(d => d.prerequisiteAchievementIdentifier != null && achievementNamesToDefs.ContainsKey(d.prerequisiteAchievementIdentifier) ? 1 : 0).ToArray();
            for (int i = 0; i < sorted.Length; i++) sorted[i].index = new AchievementIndex { intValue = i };
            if (allAchievementDefs == achievementDefs) allAchievementDefs = sorted;
            achievementDefs = sorted;
        }

        public static AchievementDef GetAchievementDef(string id) => id != null && achievementNamesToDefs.TryGetValue(id, out var d) ? d : null;
        public static AchievementDef GetAchievementDef(ServerAchievementIndex i) => i.intValue >= 0 && i.intValue < serverAchievementDefs.Length ? serverAchievementDefs[i.intValue] : null;
        public static AchievementDef GetAchievementDefFromUnlockable(string unlockableName) => achievementDefs.FirstOrDefault(d => d.unlockableRewardIdentifier == unlockableName);
        public static UserAchievementManager GetUserAchievementManager(LocalUser user) => user != null && userManagers.TryGetValue(user, out var m) ? m : null;

        /// <summary>Host helper: signs a local user in, installing every achievement its profile lacks.</summary>
        public static UserAchievementManager AddLocalUser(LocalUser user)
        {
            if (!LocalUserManager.localUsersList.Contains(user)) LocalUserManager.localUsersList.Add(user);
            var m = new UserAchievementManager(user);
            userManagers[user] = m;
            m.InstallAll();
            return m;
        }

        /// <summary>Host helper: forgets every user and def (a fresh game session).</summary>
        public static void Reset()
        {
            foreach (var m in userManagers.Values) m.UninstallAll();
            foreach (var t in ServerAchievementTracker.instances.ToList()) t.OnDestroy();
            userManagers.Clear();
            LocalUserManager.localUsersList.Clear();
            grants.Clear();
        }
    }

    public class UserAchievementManager
    {
        public readonly LocalUser localUser;
        public UserProfile userProfile => localUser.userProfile;
        internal readonly Dictionary<AchievementDef, BaseAchievement> installed = new Dictionary<AchievementDef, BaseAchievement>();
        public UserAchievementManager(LocalUser localUser) { this.localUser = localUser; CharacterBody.onBodyStartGlobal += OnBodyStart; }

        internal void InstallAll()
        {
            foreach (var def in AchievementManager.allAchievementDefs)
            {
                if (def == null || userProfile.HasAchievement(def.identifier) || installed.ContainsKey(def)) continue;
                var a = (BaseAchievement)Activator.CreateInstance(def.type, true);
                a.owner = this; a.achievementDef = def;
                installed[def] = a;
                a.OnInstall();
            }
        }

        internal void UninstallAll()
        {
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            foreach (var a in installed.Values.ToList()) a.OnUninstall();
            installed.Clear();
        }

        private void OnBodyStart(CharacterBody body) { foreach (var a in installed.Values.ToList()) a.UpdateBodyRequirement(); }

        /// <summary>
        /// This records the grant and drops the installed instance, but it pays out no
        /// lunarCoinReward and tells the network user nothing. In the game, a grant also awards the
        /// def's lunar coins.
        /// </summary>
        public void GrantAchievement(AchievementDef achievementDef)
        {
            if (userProfile.HasAchievement(achievementDef.identifier)) return;
            userProfile.AddAchievement(achievementDef.identifier, true);
            AchievementManager.grants.Add(userProfile.name + "|" + achievementDef.identifier);
            if (installed.TryGetValue(achievementDef, out var a)) { installed.Remove(achievementDef); a.OnUninstall(); }
        }

        /// <summary>The host says a server achievement was completed (by its index).</summary>
        public void HandleServerAchievementCompleted(ServerAchievementIndex serverAchievementIndex)
        {
            var def = AchievementManager.GetAchievementDef(serverAchievementIndex);
            if (def != null && installed.TryGetValue(def, out var a)) a.Grant();
        }

        public void HandleServerTryToCompleteActivity(ServerAchievementIndex serverAchievementIndex)
        {
            var def = AchievementManager.GetAchievementDef(serverAchievementIndex);
            if (def != null && installed.TryGetValue(def, out var a)) a.TryToCompleteActivity();
        }

        internal void SetServerTracked(AchievementDef def, bool tracked)
        {
            var user = localUser.currentNetworkUser;
            var tracker = user ? user.GetComponent<ServerAchievementTracker>() ?? user.gameObject.AddComponent<ServerAchievementTracker>() : null;
            if (tracker == null || def.serverIndex.intValue < 0) return;
            tracker.requests[def.serverIndex.intValue] = tracked;
            // The whole request table is handed straight to the tracker in the same process, where
            // the game sends it from client to server as a network command.
            tracker.CmdSetAchievementTrackerRequests(tracker.requests.ToArray());
        }
    }

    public class ServerAchievementTracker : NetworkBehaviour
    {
        public NetworkUser networkUser => GetComponent<NetworkUser>();
        internal static readonly List<ServerAchievementTracker> instances = new List<ServerAchievementTracker>();
        public void Awake() { instances.Add(this); }
        /// <summary>The player left: every server achievement it tracked is uninstalled.</summary>
        public void OnDestroy() { foreach (var s in tracked.Values.ToList()) s.OnUninstall(); tracked.Clear(); instances.Remove(this); }
        internal readonly Dictionary<int, bool> requests = new Dictionary<int, bool>();
        internal readonly Dictionary<int, BaseServerAchievement> tracked = new Dictionary<int, BaseServerAchievement>();

        /// <summary>Server side of a client's tracking requests (index → wanted).</summary>
        public void CmdSetAchievementTrackerRequests(KeyValuePair<int, bool>[] packedRequests)
        {
            foreach (var r in packedRequests) SetAchievementTracked(new ServerAchievementIndex { intValue = r.Key }, r.Value);
        }

        private void SetAchievementTracked(ServerAchievementIndex serverAchievementIndex, bool shouldTrack)
        {
            int i = serverAchievementIndex.intValue;
            if (shouldTrack == tracked.ContainsKey(i)) return;
            if (shouldTrack)
            {
                var def = AchievementManager.GetAchievementDef(serverAchievementIndex);
                var s = (BaseServerAchievement)Activator.CreateInstance(def.serverTrackerType, true);
                s.serverAchievementTracker = this; s.achievementDef = def;
                tracked[i] = s;
                s.OnInstall();
            }
            else { var s = tracked[i]; tracked.Remove(i); s.OnUninstall(); }
        }

        public bool IsTracked(string id) => tracked.Values.Any(s => s.achievementDef.identifier == id);

        internal void RpcGrantAchievement(ServerAchievementIndex index)
        {
            foreach (var local in LocalUserManager.readOnlyLocalUsersList)
                if (local.currentNetworkUser == networkUser) AchievementManager.GetUserAchievementManager(local)?.HandleServerAchievementCompleted(index);
        }

        internal void RpcTryToCompleteActivity(ServerAchievementIndex index)
        {
            foreach (var local in LocalUserManager.readOnlyLocalUsersList)
                if (local.currentNetworkUser == networkUser) AchievementManager.GetUserAchievementManager(local)?.HandleServerTryToCompleteActivity(index);
        }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        public UserAchievementManager owner;
        public AchievementDef achievementDef;
        public UserProfile userProfile => owner.userProfile;
        public LocalUser localUser => owner.localUser;
        public BodyIndex requiredBodyIndex { get; private set; } = BodyIndex.None;
        public bool meetsBodyRequirement { get; private set; }
        private bool installed;

        public virtual void OnInstall()
        {
            installed = true;
            requiredBodyIndex = LookUpRequiredBodyIndex();
            UpdateBodyRequirement();
        }

        public virtual void OnUninstall()
        {
            if (meetsBodyRequirement) { meetsBodyRequirement = false; OnBodyRequirementBroken(); }
            installed = false;
        }

        internal void UpdateBodyRequirement()
        {
            if (!installed || requiredBodyIndex == BodyIndex.None) return;
            var body = localUser.cachedBody;
            bool meets = body && body.bodyIndex == requiredBodyIndex;
            if (meets == meetsBodyRequirement) return;
            meetsBodyRequirement = meets;
            if (meets) OnBodyRequirementMet(); else OnBodyRequirementBroken();
        }

        protected virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;
        protected virtual void OnBodyRequirementMet() { }
        protected virtual void OnBodyRequirementBroken() { }
        public virtual void TryToCompleteActivity() { }
        protected void SetServerTracked(bool shouldTrack) => owner.SetServerTracked(achievementDef, shouldTrack);
        public void Grant() => owner.GrantAchievement(achievementDef);
    }

    public abstract class BaseServerAchievement
    {
        public ServerAchievementTracker serverAchievementTracker;
        public AchievementDef achievementDef;
        public NetworkUser networkUser => serverAchievementTracker ? serverAchievementTracker.networkUser : null;
        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }
        protected CharacterBody GetCurrentBody() => networkUser ? networkUser.GetCurrentBody() : null;
        protected void Grant() { serverAchievementTracker.RpcGrantAchievement(achievementDef.serverIndex); }
        protected void ServerTryToCompleteActivity() { serverAchievementTracker.RpcTryToCompleteActivity(achievementDef.serverIndex); }
    }

    /// <summary>A per-survivor check: tracked on the server while its body is played; the server
    /// part grants when a run ends with the given ending.</summary>
    public abstract class BasePerSurvivorEndingAchievement : BaseAchievement
    {
        protected override void OnBodyRequirementMet() { base.OnBodyRequirementMet(); SetServerTracked(true); }
        protected override void OnBodyRequirementBroken() { SetServerTracked(false); base.OnBodyRequirementBroken(); }

        public abstract class EndingServerAchievement : BaseServerAchievement
        {
            protected abstract string endingName { get; }
            public override void OnInstall() { base.OnInstall(); Run.onServerGameOver += OnGameOver; }
            public override void OnUninstall() { Run.onServerGameOver -= OnGameOver; base.OnUninstall(); }
            protected virtual bool Accept(Run run) => true;
            private void OnGameOver(Run run, GameEndingDef ending)
            {
                if (ending && ending.cachedName == endingName && Accept(run)) Grant();
            }
        }
    }

    /// <summary>Client-side: granted when a run ends with "DecompileEnding" while its body is played.</summary>
    public abstract class BasePerSurvivorDecompileAchievement : BaseAchievement
    {
        protected override void OnBodyRequirementMet() { base.OnBodyRequirementMet(); Run.onClientGameOver += OnGameOver; }
        protected override void OnBodyRequirementBroken() { Run.onClientGameOver -= OnGameOver; base.OnBodyRequirementBroken(); }
        private void OnGameOver(Run run, GameEndingDef ending) { if (ending && ending.cachedName == "DecompileEnding") Grant(); }
    }

    public abstract class BasePerSurvivorPurgeAchievement : BasePerSurvivorEndingAchievement
    {
        public class BasePerSurvivorKillSolusHeartServerAchievement : EndingServerAchievement { protected override string endingName => "PurgeEnding"; }
    }

    public abstract class BasePerSurvivorClearUltimaAchievement : BasePerSurvivorEndingAchievement
    {
        public class BasePerSurvivorClearUltimaServerAchievement : EndingServerAchievement { protected override string endingName => "UltimaEnding"; }
    }

    public abstract class BasePerSurvivorBeatBrotherMaxKarmaAchievement : BasePerSurvivorEndingAchievement
    {
        public class BasePerSurvivorBeatBrotherMaxKarmaServerAchievement : EndingServerAchievement
        {
            public const int maxKarma = 8;
            protected override string endingName => "MainEnding";
            protected override bool Accept(Run run) => run && run.karma >= maxKarma;
        }
    }
}

namespace RoR2.Achievements
{
    /// <summary>One of the game's own achievements: beating the main ending unlocks Captain.</summary>
    [RegisterAchievement("CompleteMainEnding", "Characters.Captain", null, 10u)]
    public class CompleteMainEndingAchievement : BaseAchievement { }
}
