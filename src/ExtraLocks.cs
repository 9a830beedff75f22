/*
 * Adds extra unlock challenges and routes multiplayer unlocks to the right player. When the game
 * finishes loading, ParentOrder moves mapped skin achievements under the achievement that unlocks
 * their character, then rebuilds the list order. SafeGrant patches the host so that handled
 * achievements are sent by identifier to the player who earned them, at most once per player per
 * run, and the index-based confirmations are dropped. ExtraLocks counts kills on the host and
 * raises OnGrant, which each installed ExtraServer filters by achievement and player before
 * granting. ExtraLocks also attaches unlocks to Executioner skills and to Rocket, and reapplies
 * Rocket's lock whenever character select opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Achievements;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    // Skin challenges are moved under the unlock of the character they belong to, and the achievement
    // list order is rebuilt afterwards.
    internal static class ParentOrder
    {
        /// <summary>
        /// Maps an achievement identifier to a body prefab name. Init fills it, Apply uses it to
        /// pick the new parent, and SafeGrant.GrantPatch uses it to check which character a player
        /// is playing.
        /// </summary>
        internal static readonly Dictionary<string, string> Bodies = new Dictionary<string, string>();
        /// <summary>
        /// Merged last in Init, so entries only count if they are added before Init runs, and they
        /// override any earlier entry with the same key.
        /// </summary>
        internal static readonly Dictionary<string, string> ExtraBodies = new Dictionary<string, string>();
        internal static void Init()
        {
            // Sources are copied in order and later ones overwrite duplicate keys, so a key in
            // both Dotflare.Bodies and the fixed list keeps Dotflare's value.
            foreach (var pair in Plugin.NoirBodies) Bodies[pair.Key] = pair.Value;
            foreach (var pair in Plugin.JudgementBodies) Bodies[pair.Key] = pair.Value;
            foreach (var pair in Plugin.VoidRunBodies) Bodies[pair.Key] = pair.Value;
            Bodies["EvrotorMechaFiendDecompile"] = "VoidSurvivorBody";
            Bodies["EvrotorBiomassFalseSon"] = "FalseSonBody";
            Bodies["EvrotorFenrisCaptainAtlas"] = "CaptainBody";
            Bodies["EvrotorSteelConvictionCaptain"] = "CaptainBody";
            Bodies["EvrotorFenrisRailPyro"] = "RailgunnerBody";
            Bodies["EvrotorFenrisRailKinetic"] = "RailgunnerBody";
            Bodies["EvrotorSummerRailgunner"] = "RailgunnerBody";
            Bodies["EvrotorSolusRailgunnerPurge"] = "RailgunnerBody";
            Bodies["EvrotorTechAcolytePurge"] = "AcolyteBody";
            Bodies["EvrotorSummerVoidFiend"] = "VoidSurvivorBody";
            Bodies["EvrotorFreereinSeeker"] = "SeekerBody";
            Bodies["EvrotorAdornedFalseSon"] = "FalseSonBody";
            Bodies["EvrotorMimikyuDrifter"] = "DrifterBody";
            Bodies["EvrotorTF2Engineer"] = "EngiBody";
            Bodies["EvrotorTF2EngineerMonsoon"] = "EngiBody";
            Bodies["EvrotorExecutionerTaser"] = "Executioner2Body";
            Bodies["EvrotorExecutionerConsecration"] = "Executioner2Body";
            foreach (var pair in Dotflare.Bodies) Bodies[pair.Key] = pair.Value;
            foreach (var pair in ExtraBodies) Bodies[pair.Key] = pair.Value;
            // Apply waits for the game's load to finish, because it looks up achievements, bodies
            // and survivors in the catalogs.
            RoR2Application.onLoad += Apply;
        }
        private static void Apply()
        {
            try
            {
                var moved = 0;
                // An entry is skipped if its achievement, body, survivor, survivor unlockable or
                // unlocking achievement is missing. It is also skipped if the unlocking
                // achievement is this one or is already its parent.
                foreach (var pair in Bodies)
                {
                    var def = AchievementManager.GetAchievementDef(pair.Key);
                    if (def == null) continue;
                    var body = BodyCatalog.FindBodyPrefab(pair.Value);
                    var survivor = body ? SurvivorCatalog.FindSurvivorDefFromBody(body) : null;
                    if (survivor == null || survivor.unlockableDef == null) continue;
                    // The survivor's unlockable name is resolved to the achievement that grants
                    // it, and that achievement becomes the new parent.
                    var unlock = AchievementManager.GetAchievementDefFromUnlockable(survivor.unlockableDef.cachedName);
                    // Stops an achievement from becoming its own prerequisite, which would happen
                    // if the mapped body is unlocked by this same achievement.
                    if (unlock == null || unlock.identifier == def.identifier) continue;
                    if (def.prerequisiteAchievementIdentifier == unlock.identifier) continue;
                    var oldParent = string.IsNullOrEmpty(def.prerequisiteAchievementIdentifier)
                        ? null : AchievementManager.GetAchievementDef(def.prerequisiteAchievementIdentifier);
                    // Removing it from the old parent's child list first keeps it from being
                    // listed under two parents.
                    if (oldParent != null && oldParent.childAchievementIdentifiers != null)
                        oldParent.childAchievementIdentifiers =
                            oldParent.childAchievementIdentifiers.Where(c => c != def.identifier).ToArray();
                    def.prerequisiteAchievementIdentifier = unlock.identifier;
                    // A null child array is treated as empty, and the identifier is only appended
                    // if it isn't already there.
                    var kids = unlock.childAchievementIdentifiers ?? new string[0];
                    if (!kids.Contains(def.identifier))
                        unlock.childAchievementIdentifiers = kids.Concat(new[] { def.identifier }).ToArray();
                    moved++;
                }
                // The private static list builder is found and called by reflection. If it isn't
                // found, the null-conditional call does nothing and the order is not rebuilt.
                var build = AccessTools.Method(typeof(AchievementListPanelController), "BuildAchievementListOrder");
                build?.Invoke(null, null);
                // Counts only the achievements actually reparented this pass, not every entry in
                // Bodies.
                Plugin.Log.LogInfo($"Placed {moved} skin achievement(s) under their character's unlock.");
            }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }
    }

    // Who a multiplayer unlock is handed to is decided on the host against the host's own achievement
    // list, so a friend with different mods gets somebody else's unlock - or none at all. Each unlock is
    // instead sent by name to the player it belongs to.
    internal static class SafeGrant
    {
        /// <summary>
        /// Bound in Init. Until then it is null, and Handled accepts only achievements whose
        /// identifier starts with Evrotor.
        /// </summary>
        internal static ConfigEntry<bool> AllAchievements;

        /// <summary>
        /// Ordinal prefix test, so culture settings can't change the match.
        /// </summary>
        internal static bool IsOurs(AchievementDef def)
            => def != null && def.identifier != null && def.identifier.StartsWith("Evrotor", StringComparison.Ordinal);

        // Stand in for our own achievements always, everybody else's only when the config option is on.
        internal static bool Handled(AchievementDef def)
        {
            if (def == null) return false;
            return (AllAchievements != null && AllAchievements.Value) || IsOurs(def);
        }

        internal static void Init(ConfigFile config)
        {
            // Sent is cleared when each run starts, so the same player can be sent the same
            // achievement again in a later run.
            Run.onRunStartGlobal += _ => Sent.Clear();

            AllAchievements = config.Bind(
                "Multiplayer", "Fix all multiplayer unlocks", true,
                "Send every multiplayer unlock (vanilla and other mods too) to the right player by name, " +
                "so players with different mod lists never get the wrong achievement or skin. Everyone " +
                "in the lobby needs this mod.");

            // The message type is registered here, before GrantPatch can call Send.
            NetworkingAPI.RegisterMessageType<GrantMessage>();
        }

        /// <summary>
        /// True when the achievement's class derives from a base in the game's assembly other than
        /// BaseServerAchievement itself, meaning it reuses a stock check. ExtraServer's base is
        /// BaseServerAchievement, so it returns false for ExtraServer.
        /// </summary>
        private static bool UsesVanillaCheck(BaseServerAchievement a)
        {
            var t = a.GetType().BaseType;
            return t != null && t != typeof(BaseServerAchievement)
                && t.Assembly == typeof(BaseServerAchievement).Assembly;
        }

        // Achievements whose tracking failed on the host are skipped from then on.
        private static readonly HashSet<string> Broken = new HashSet<string>();
        /// <summary>
        /// Holds keys of the form "netId|identifier", so a player is sent each achievement at most
        /// once per run.
        /// </summary>
        private static readonly HashSet<string> Sent = new HashSet<string>();
        /// <summary>
        /// Read by reflection because the patch class is not a subclass of BaseServerAchievement.
        /// </summary>
        private static readonly PropertyInfo NetworkUserProp = AccessTools.Property(
            typeof(BaseServerAchievement), "networkUser");
        private static readonly MethodInfo SetTracked = AccessTools.Method(
            typeof(ServerAchievementTracker), "SetAchievementTracked");

        [HarmonyPatch(typeof(BaseServerAchievement), "Grant")]
        private static class GrantPatch
        {
            /// <summary>
            /// When an achievement is not handled, this returns true and the original Grant runs.
            /// Every handled achievement returns false, even after an exception, so the host's
            /// index-based grant is always skipped.
            /// </summary>
            private static bool Prefix(BaseServerAchievement __instance)
            {
                try
                {
                    if (!Handled(__instance.achievementDef)) return true;
                    var user = NetworkUserProp.GetValue(__instance, null) as NetworkUser;
                    // Our achievements that reuse a stock check are dropped if the player isn't on
                    // the mapped body. For example, an Executioner-mapped grant is dropped while
                    // the player is on EngiBody.
                    if (IsOurs(__instance.achievementDef) && UsesVanillaCheck(__instance)
                        && ParentOrder.Bodies.TryGetValue(__instance.achievementDef.identifier, out var body)
                        && body != null && !Players.PlaysAs(user, body)) return false;
                    // Only the server sends the message. With no user nothing is sent, yet the
                    // original Grant is still suppressed.
                    if (user != null && NetworkServer.active)
                    {
                        var key = $"{user.netId.Value}|{__instance.achievementDef.identifier}";
                        // HashSet.Add returns false for a key already present, so repeats within a
                        // run send nothing.
                        if (Sent.Add(key))
                            new GrantMessage(user.netId, __instance.achievementDef.identifier).Send(NetworkDestination.Clients);
                    }
                }
                catch (Exception ex) { Plugin.Log.LogError(ex); }
                return false;
            }
        }

        // The host's tracker follows each of our achievements, so their server checks run for every player.
        [HarmonyPatch(typeof(ServerAchievementTracker), "CmdSetAchievementTrackerRequests")]
        private static class TrackPatch
        {
            /// <summary>
            /// Runs after a client's tracking requests are applied and then forces tracking on for
            /// all of our achievements, whatever the client asked for.
            /// </summary>
            private static void Postfix(ServerAchievementTracker __instance)
            {
                foreach (var def in AchievementManager.allAchievementDefs)
                {
                    // A negative server index means the achievement has no server-side part.
                    // Achievements that failed before are skipped too.
                    if (!IsOurs(def) || def.serverIndex.intValue < 0 || Broken.Contains(def.identifier)) continue;
                    try { SetTracked.Invoke(__instance, new object[] { def.serverIndex, true }); }
                    catch (Exception ex)
                    {
                        // Recorded so the failure is not retried on every request. Reflection
                        // wraps the thrown error, so the inner exception is logged.
                        Broken.Add(def.identifier);
                        var inner = ex.InnerException ?? ex;
                        Plugin.Log.LogWarning($"Skipping multiplayer fix for achievement {def.identifier}: {inner.GetType().Name} ({inner.Message})");
                    }
                }
            }
        }

        // The host also confirms unlocks back to everyone by its own list's index. We already told the
        // right player by name, so that turns into nothing.
        [HarmonyPatch(typeof(UserAchievementManager), "HandleServerAchievementCompleted")]
        private static class BlockCompletePatch
        {
            /// <summary>
            /// __0 is the handler's first argument. Returning false skips the original handler for
            /// every achievement that Handled accepts.
            /// </summary>
            private static bool Prefix(ServerAchievementIndex __0) => !Handled(AchievementManager.GetAchievementDef(__0));
        }

        [HarmonyPatch(typeof(UserAchievementManager), "HandleServerTryToCompleteActivity")]
        private static class BlockActivityPatch
        {
            /// <summary>
            /// Same filter for activity completions, so they don't fire by index either.
            /// </summary>
            private static bool Prefix(ServerAchievementIndex __0) => !Handled(AchievementManager.GetAchievementDef(__0));
        }
    }

    // Some locks want more than counting kills. Turret kills come straight off the damage report.
    internal static class ExtraLocks
    {
        internal const int TurretKillGoal = 250;
        /// <summary>
        /// Raised by Grant with an achievement identifier and the master that earned it; each
        /// installed ExtraServer subscribes.
        /// </summary>
        internal static event Action<string, CharacterMaster> OnGrant;

        /// <summary>
        /// The delegate is copied to a local before the null check, and an exception from a handler
        /// is logged instead of reaching OnDeath.
        /// </summary>
        private static void Grant(string id, CharacterMaster m)
        {
            var on = OnGrant;
            if (on != null) { try { on(id, m); } catch (Exception ex) { Plugin.Log.LogError(ex); } }
        }

        internal static void Define()
        {
            // The goal constants are written into the description strings, so the text always
            // matches the thresholds used in OnDeath.
            Plugin.Define("EvrotorTF2Engineer", "Engineer: Silent Pardner",
                $"As Engineer, have your turrets kill {TurretKillGoal} enemies in a single run.",
                "12GAUGEAWAYFROMFACE_SKIN_TF2ENGISKIN_NAME", "12GAUGEAWAYFROMFACE_SKIN_TF2ENGISKINALTTURRETS_NAME");
            Plugin.Define("EvrotorTF2EngineerMonsoon", "Engineer: Revengineering",
                "As Engineer, have your turrets kill Mithrix on Monsoon or harder.",
                "12GAUGEAWAYFROMFACE_SKIN_TF2ENGISKINMONSOON_NAME", "12GAUGEAWAYFROMFACE_SKIN_TF2ENGISKINMONSOONALTTURRETS_NAME");
            Plugin.Define("EvrotorRocketUnlock", "Death From Above",
                $"Kill {RocketMultiKill} enemies at once while airborne.");
            Plugin.Define("EvrotorExecutionerTaser", "Executioner: Lightning Rod",
                $"As Executioner, kill {OverloadingGoal} Overloading elites in a single run.");
            Plugin.Define("EvrotorExecutionerConsecration", "Executioner: Last Rites",
                $"As Executioner, kill {FearGoal} Feared enemies in a single run.");
        }

        /// <summary>
        /// Per-master kill counters for the current run, cleared at run start.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, int> turretKills = new Dictionary<CharacterMaster, int>();
        private static readonly Dictionary<CharacterMaster, int> overloadingKills = new Dictionary<CharacterMaster, int>();
        private static readonly Dictionary<CharacterMaster, int> fearKills = new Dictionary<CharacterMaster, int>();

        internal static void Init()
        {
            Run.onRunStartGlobal += _ =>
            {
                turretKills.Clear(); overloadingKills.Clear(); fearKills.Clear();
                burstStart.Clear(); burstCount.Clear();
            };
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }

        /// <summary>
        /// A missing key starts at zero, and the new count is returned: the first call for a master
        /// gives 1, the next gives 2.
        /// </summary>
        private static int Bump(Dictionary<CharacterMaster, int> d, CharacterMaster m)
        {
            d.TryGetValue(m, out var n);
            d[m] = ++n;
            return n;
        }

        /// <summary>
        /// Prefix match, so instantiated turrets with a "(Clone)" suffix on the name still count.
        /// </summary>
        private static bool IsTurret(CharacterBody b)
            => b != null && (b.name.StartsWith("EngiTurretBody") || b.name.StartsWith("EngiWalkerTurretBody"));

        internal const int RocketMultiKill = 6;
        /// <summary>
        /// Seconds, measured on Time.fixedTime from the first kill of a burst.
        /// </summary>
        internal const float RocketWindow = 0.1f;
        internal const int OverloadingGoal = 10;
        internal const int FearGoal = 30;
        private static readonly Dictionary<CharacterMaster, float> burstStart = new Dictionary<CharacterMaster, float>();
        private static readonly Dictionary<CharacterMaster, int> burstCount = new Dictionary<CharacterMaster, int>();
        /// <summary>
        /// Filled by Attach with the Fear buffs it finds. While empty, no kill is counted as
        /// Feared.
        /// </summary>
        private static readonly List<BuffIndex> fearBuffs = new List<BuffIndex>();

        private static void OnDeath(DamageReport report)
        {
            try
            {
                // Counting happens only on the server, so clients never build their own counts.
                if (!NetworkServer.active || report == null) return;
                var attacker = report.attackerMaster;
                var aBody = report.attackerBody;
                var vBody = report.victimBody;
                if (attacker == null || vBody == null) return;
                // Kills of the attacker's own team don't count toward any challenge.
                if (report.victimTeamIndex == report.attackerTeamIndex) return;

                // Turret kills are credited to the turret's owner master, not to the turret.
                if (IsTurret(aBody) && attacker.minionOwnership != null && attacker.minionOwnership.ownerMaster != null)
                {
                    var owner = attacker.minionOwnership.ownerMaster;
                    // The grant is raised on the 250th kill and again on every kill after it; the
                    // later grants are left to the subscribers.
                    if (Bump(turretKills, owner) >= TurretKillGoal)
                        Grant("EvrotorTF2Engineer", owner);
                    if (vBody.name.StartsWith("BrotherHurtBody") && Run.instance != null)
                    {
                        var diff = DifficultyCatalog.GetDifficultyDef(Run.instance.selectedDifficulty);
                        // Vanilla Monsoon has a scaling value of 3, so any difficulty at that
                        // scaling or higher counts.
                        if (diff != null && diff.scalingValue >= 3f) Grant("EvrotorTF2EngineerMonsoon", owner);
                    }
                }

                // Only kills made while the attacker's motor is not grounded can build an airborne
                // burst.
                if (aBody != null && aBody.characterMotor != null && !aBody.characterMotor.isGrounded)
                {
                    var now = Time.fixedTime;
                    // A new burst starts if there was no burst yet or more than 0.1 s has passed
                    // since its first kill. Kills at 0, 0.02, 0.05, 0.07, 0.08 and 0.09 s give
                    // counts 1 to 6 and grant on the sixth.
                    if (!burstStart.TryGetValue(attacker, out var start) || now - start > RocketWindow)
                    {
                        burstStart[attacker] = now; burstCount[attacker] = 1;
                    }
                    else if (Bump(burstCount, attacker) >= RocketMultiKill)
                        Grant("EvrotorRocketUnlock", attacker);
                }

                // Thanks to &&, the Overloading count only rises when the victim has the AffixBlue
                // buff.
                if (vBody.HasBuff(RoR2Content.Buffs.AffixBlue) && Bump(overloadingKills, attacker) >= OverloadingGoal)
                    Grant("EvrotorExecutionerTaser", attacker);
                foreach (var buff in fearBuffs)
                {
                    if (!vBody.HasBuff(buff)) continue;
                    if (Bump(fearKills, attacker) >= FearGoal)
                        Grant("EvrotorExecutionerConsecration", attacker);
                    // Stops after the first Fear buff found, so a victim carrying several Fear
                    // buffs is counted once.
                    break;
                }
            }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }

        private static void SetIcon(string id, Sprite icon)
        {
            if (icon == null) return;
            // The indexer throws if the id has no unlockable, and OnDeath's try never covers this
            // call.
            var und = Plugin.Unlockables[id];
            // Keep any icon the unlock already has.
            if (und.achievementIcon != null) return;
            und.achievementIcon = icon;
            var def = AchievementManager.GetAchievementDef(id);
            // The achievement's achieved icon is updated too, when the achievement exists.
            if (def != null) def.SetAchievedIcon(icon);
        }

        // Puts our unlock on the skill with the given name token on the given body.
        private static void LockSkill(string bodyName, string skillToken, string id)
        {
            var body = BodyCatalog.FindBodyPrefab(bodyName);
            if (body == null) return;
            var found = false;
            foreach (var gs in body.GetComponents<GenericSkill>())
            {
                var fam = gs.skillFamily;
                if (fam == null || fam.variants == null) continue;
                // Every matching variant in every skill slot of the body gets the lock, not just
                // the first one found.
                for (int i = 0; i < fam.variants.Length; i++)
                {
                    var sd = fam.variants[i].skillDef;
                    if (sd == null || sd.skillNameToken != skillToken) continue;
                    var u = Plugin.Unlockables[id];
                    // The unlockable takes the skill's name token, so it displays under the
                    // skill's name.
                    u.nameToken = sd.skillNameToken;
                    fam.variants[i].unlockableDef = u;
                    SetIcon(id, sd.icon);
                    found = true;
                    Plugin.Log.LogInfo($"Locked skill {sd.skillName} on {bodyName}.");
                }
            }
            if (!found) Plugin.Log.LogWarning($"Couldn't find skill {skillToken} on {bodyName}.");
        }

        /// <summary>
        /// Cached after the first successful lookup, so setup and icon creation happen only once.
        /// </summary>
        private static SurvivorDef rocketDef;

        // Rocket's survivor can get another unlock put back on it, so ours is put there again whenever
        // the character select screen opens.
        internal static void LockRocket()
        {
            try
            {
                if (rocketDef == null)
                {
                    var body = BodyCatalog.FindBodyPrefab("RocketSurvivorBody");
                    if (body == null) return;
                    rocketDef = SurvivorCatalog.FindSurvivorDefFromBody(body);
                    if (rocketDef == null) return;
                    var und = Plugin.Unlockables["EvrotorRocketUnlock"];
                    und.nameToken = rocketDef.displayNameToken;
                    // The portrait is a texture, so a sprite is made from it for the icon.
                    var b = body.GetComponent<CharacterBody>();
                    // The cast gives null when the portrait isn't a Texture2D, and then no icon is
                    // set.
                    var tex = b != null ? b.portraitIcon as Texture2D : null;
                    // The sprite covers the whole texture, with its pivot at the center.
                    if (tex != null) SetIcon("EvrotorRocketUnlock", Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)));
                }

                var mine = Plugin.Unlockables["EvrotorRocketUnlock"];
                // Reassigned only when something else has replaced our unlock, so repeated calls
                // do nothing once it is in place.
                if (rocketDef.unlockableDef != mine)
                {
                    if (rocketDef.unlockableDef != null)
                        Plugin.Log.LogInfo($"Replacing Rocket's unlock {rocketDef.unlockableDef.cachedName} with ours.");
                    rocketDef.unlockableDef = mine;
                }
            }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }

        internal static void Attach()
        {
            try
            {
                // Collect the Fear buffs Last Rites counts, then lock the Executioner skills and Rocket.
                fearBuffs.Clear();
                // Each of the three names is looked up, and each buff found is added once.
                foreach (var n in new[] { "BuffFear", "bdFear", "BuffFearRed" })
                {
                    var b = BuffCatalog.FindBuffIndex(n);
                    if (b != BuffIndex.None && !fearBuffs.Contains(b)) fearBuffs.Add(b);
                }
                // Warns only when the Executioner body exists, since Last Rites can't matter
                // without it.
                if (BodyCatalog.FindBodyPrefab("Executioner2Body") != null && fearBuffs.Count == 0)
                    Plugin.Log.LogWarning("Couldn't find Starstorm 2's Fear buff; Last Rites can't be earned.");
                LockSkill("Executioner2Body", "SS2_EXECUTIONER2_TASER_NAME", "EvrotorExecutionerTaser");
                LockSkill("Executioner2Body", "SS2_EXECUTIONER2_CONSECRATION_NAME", "EvrotorExecutionerConsecration");
                LockRocket();
            }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }
    }

    [HarmonyPatch(typeof(CharacterSelectController), "Awake")]
    internal static class RocketLockPatch
    {
        /// <summary>
        /// Runs every time the character select screen wakes, to put Rocket's unlock back in place.
        /// </summary>
        private static void Postfix() => ExtraLocks.LockRocket();
    }

    /// <summary>
    /// One instance runs per tracked player and achievement. It listens to ExtraLocks.OnGrant only
    /// while installed.
    /// </summary>
    public class ExtraServer : BaseServerAchievement
    {
        /// <summary>
        /// A null body means the achievement has no character requirement. An identifier missing
        /// from this map is never granted by Handle.
        /// </summary>
        private static readonly Dictionary<string, string> bodies = new Dictionary<string, string>
        {
            { "EvrotorTF2Engineer", "EngiBody" },
            { "EvrotorTF2EngineerMonsoon", "EngiBody" },
            { "EvrotorExecutionerTaser", "Executioner2Body" },
            { "EvrotorExecutionerConsecration", "Executioner2Body" },
            { "EvrotorRocketUnlock", null },
        };

        public override void OnInstall()
        {
            base.OnInstall();
            ExtraLocks.OnGrant += Handle;
        }

        public override void OnUninstall()
        {
            // Unsubscribes before the base teardown, so no grant arrives for an uninstalled
            // instance.
            ExtraLocks.OnGrant -= Handle;
            base.OnUninstall();
        }

        private void Handle(string id, CharacterMaster master)
        {
            // Every instance receives every event, so each one keeps only events for its own
            // achievement and its own player's master.
            if (achievementDef == null || id != achievementDef.identifier) return;
            if (networkUser == null || networkUser.master != master) return;
            if (!bodies.TryGetValue(id, out var body)) return;
            // Grants when there is no body requirement, or when the player plays as the mapped
            // body.
            if (body == null || Players.PlaysAs(networkUser, body)) Grant();
        }
    }

    /// <summary>
    /// All three registrations use ExtraServer as their server-side type, so these unlocks are
    /// driven by the counters in ExtraLocks.
    /// </summary>
    [RegisterAchievement("EvrotorTF2Engineer",
        "Skins.Evrotor.EvrotorTF2Engineer", null, 5, typeof(ExtraServer))]
    public class TF2EngiAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorTF2EngineerMonsoon",
        "Skins.Evrotor.EvrotorTF2EngineerMonsoon", null, 5, typeof(ExtraServer))]
    public class TF2EngiMonsoonAchievement : ServerTrackedAchievement { }

    [RegisterAchievement("EvrotorRocketUnlock",
        "Skins.Evrotor.EvrotorRocketUnlock", null, 5, typeof(ExtraServer))]
    public class RocketAchievement : ServerTrackedAchievement { }

}
