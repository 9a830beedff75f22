/*
 * Replaces the game's grant for handled achievements with a prefix on BaseServerAchievement.Grant.
 * On the server, that prefix sends a GrantMessage with the player's netId and the achievement
 * identifier to clients, once per pair per run. It returns false so the original Grant never runs
 * for them. The game's client-side completion handlers are blocked for the same set, so only the
 * message path can grant. A postfix on the tracking request marks handled achievements as tracked
 * for each client. Init must bind the config and register the message type before any of this is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Achievements;
using UnityEngine;
using UnityEngine.Networking;

namespace ChallengingUnlocks
{
    // Routes multiplayer unlocks to the player who earned them instead of letting the game grant them.
    internal static class SafeGrant
    {
        /// <summary>
        /// Null until Init binds it; Handled treats null as off.
        /// </summary>
        internal static ConfigEntry<bool> AllAchievements;       // fix the unlocks of other mods as well

        // True for achievements from this mod.
        internal static bool IsOurs(AchievementDef def) =>
            def != null && def.identifier != null && def.identifier.StartsWith("Evrotor", StringComparison.Ordinal);

        /// <summary>
        /// With the option on, every non-null def is handled; with it off, only this mod's. For
        /// example, a vanilla achievement with the option off returns false and the game grants it
        /// as usual.
        /// </summary>
        internal static bool Handled(AchievementDef def)
        {
            if (def == null) return false;
            return (AllAchievements != null && AllAchievements.Value) || IsOurs(def);
        }

        internal static void Init(ConfigFile config)
        {
            // Cleared at every run start, so a player who earns the same achievement in a later
            // run is announced again.
            Run.onRunStartGlobal += _ => Sent.Clear();

            AllAchievements = config.Bind("Multiplayer", "Fix all multiplayer unlocks", true,
                "Send every multiplayer unlock (vanilla and other mods too) to the right player by name, so players with different mod lists never get the wrong achievement or skin. Everyone in the lobby needs this mod.");
            // Registration with R2API networking is required before GrantMessage can be sent.
            NetworkingAPI.RegisterMessageType<GrantMessage>();
        }

        // True when the achievement's check derives from a class in the game's own assembly.
        private static bool UsesVanillaCheck(BaseServerAchievement a)
        {
            // Only the immediate base class is checked. A class deriving directly from
            // BaseServerAchievement gives false, while one that extends a game-assembly subclass
            // gives true.
            Type t = a.GetType().BaseType;
            return t != null && t != typeof(BaseServerAchievement) && t.Assembly == typeof(BaseServerAchievement).Assembly;
        }

        // "netId|identifier" pairs already announced this run.
        private static readonly HashSet<string> Sent = new HashSet<string>();

        // Achievements whose tracking couldn't be set; warned about once, then skipped.
        private static readonly HashSet<string> Broken = new HashSet<string>();

        /// <summary>
        /// networkUser is fetched by reflection to get the player this server achievement belongs
        /// to.
        /// </summary>
        private static readonly PropertyInfo NetworkUserProp =
            AccessTools.Property(typeof(BaseServerAchievement), "networkUser");
        private static readonly MethodInfo SetTracked =
            AccessTools.Method(typeof(ServerAchievementTracker), "SetAchievementTracked");   // (ServerAchievementIndex, bool)

        [HarmonyPatch(typeof(BaseServerAchievement), "Grant")]
        private static class GrantPatch
        {
            /// <summary>
            /// Returns true only for achievements that are not handled, so the original Grant runs
            /// for them. Every other path returns false, including the body-check reject and an
            /// exception. A handled achievement whose send fails is therefore not granted by the
            /// game either.
            /// </summary>
            private static bool Prefix(BaseServerAchievement __instance)
            {
                try
                {
                    if (!Handled(__instance.achievementDef)) return true;   // left to the game
                    var user = NetworkUserProp.GetValue(__instance, null) as NetworkUser;

                    // Our achievements with a game-side check only count for a player on the expected body.
                    if (IsOurs(__instance.achievementDef) && UsesVanillaCheck(__instance) &&
                        ParentOrder.Bodies.TryGetValue(__instance.achievementDef.identifier, out string body) && body != null
                        && !Players.PlaysAs(user, body))
                        return false;

                    // Clients and achievements without a user send nothing, yet Grant is still
                    // skipped for them.
                    if (user != null && NetworkServer.active)
                    {
                        // Sent once per player and achievement.
                        string key = user.netId.Value + "|" + __instance.achievementDef.identifier;
                        // For example, netId 7 and "EvrotorNoirMerc" give "7|EvrotorNoirMerc".
                        // HashSet.Add returns false on a repeat, so a second Grant in the same run
                        // sends nothing.
                        if (Sent.Add(key))
                            new GrantMessage(user.netId, __instance.achievementDef.identifier).Send(NetworkDestination.Clients);
                    }
                }
                catch (Exception e) { Plugin.Log.LogError(e); }
                return false;   // we handle the granting ourselves
            }
        }

        [HarmonyPatch(typeof(ServerAchievementTracker), "CmdSetAchievementTrackerRequests")]
        private static class TrackPatch
        {
            // Marks each handled achievement as tracked for this client.
            private static void Postfix(ServerAchievementTracker __instance)
            {
                // The enumerator is disposed in finally even when Handled or the loop throws;
                // per-item Invoke failures are caught inside.
                var e = AchievementManager.allAchievementDefs.GetEnumerator();
                try
                {
                    while (e.MoveNext())
                    {
                        var def = e.Current;
                        // A negative serverIndex means no server-side index, so SetTracked is
                        // never called for it.
                        if (Handled(def) && def.serverIndex.intValue >= 0 && !Broken.Contains(def.identifier))
                            try { SetTracked.Invoke(__instance, new object[] { def.serverIndex, true }); }
                            catch (Exception ex)
                            {
                                // Broken is never cleared, so each failing achievement is warned
                                // about once and then skipped for the rest of the session.
                                Broken.Add(def.identifier);
                                // Invoke wraps the method's own exception in a
                                // TargetInvocationException, so the inner one names the real
                                // cause.
                                var inner = ex.InnerException ?? ex;
                                Plugin.Log.LogWarning("Skipping multiplayer fix for achievement " + def.identifier +
                                    ": " + inner.GetType().Name + " (" + inner.Message + ")");
                            }
                    }
                }
                finally { e.Dispose(); }
            }
        }

        // The game's own handling of handled achievements is blocked.
        [HarmonyPatch(typeof(UserAchievementManager), "HandleServerAchievementCompleted")] private static class BlockCompletePatch
        {
            /// <summary>
            /// __0 binds the first argument by position; returning false skips the game's handler
            /// for handled achievements only.
            /// </summary>
            private static bool Prefix(ServerAchievementIndex __0)
            {
                return !Handled(AchievementManager.GetAchievementDef(__0));
            }
        }
        [HarmonyPatch(typeof(UserAchievementManager), "HandleServerTryToCompleteActivity")] private static class BlockActivityPatch
        {
            private static bool Prefix(ServerAchievementIndex __0)
            {
                // Same rule as the completion block, applied to activity attempts.
                return !Handled(AchievementManager.GetAchievementDef(__0));
            }
        }
    }
}
