/*
 * Changes another mod's final-boss freeze check so that an ice hit on any final boss passes.
 * Install adds a prefix, which stores the call's victim and damage info in thread-static fields.
 * It also adds a transpiler, which swaps the frozen-state test for IceHit and the body lookup for
 * MatchBoss, and both of these read those fields. Once the patch is applied, the achievement's
 * description text and token are replaced as well. If the target type or method is absent, nothing
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;

namespace ChallengingUnlocks;

internal static class PolarVortexFix
{
    internal const string OldDesc = "As Artificer, freeze and execute the King of Nothing.";
    internal const string NewDesc = "As Artificer, kill the final boss with an ice ability.";
    internal const string DescToken = "EVROTOR_POLARVORTEX_ACHIEVEMENT_DESCRIPTION";

    /// <summary>
    /// Set by Prefix just before the patched method runs and read by IceHit and MatchBoss inside
    /// it; thread-static, so each thread sees only the values stored on that thread.
    /// </summary>
    [ThreadStatic] private static DamageInfo current;
    [ThreadStatic] private static HealthComponent victim;

    internal static void Install(Harmony harmony)
    {
        try
        {
            // Looked up by name so this mod loads without the other one; a missing type or method
            // returns before any patch or text change.
            var type = AccessTools.TypeByName("ArtificerExtended.Unlocks.AbsoluteZeroUnlock");
            var method = type == null
                ? null
                : AccessTools.Method(type, "ExecuteMithrixCheck");
            if (method == null)
                return;

            harmony.Patch(
                original: method,
                prefix: new HarmonyMethod(typeof(PolarVortexFix), nameof(Prefix)),
                transpiler: new HarmonyMethod(typeof(PolarVortexFix), nameof(Transpiler)));

            // The old-to-new text pair and the new token text are registered only after the patch
            // succeeds.
            LanguagePatch.ValueRenames[OldDesc] = NewDesc;

            Plugin.Tokens[DescToken] = NewDesc;
            // Every achievement whose identifier contains AbsoluteZero, in any letter case, is
            // pointed at the new description token.
            foreach (var def in AchievementManager.allAchievementDefs)
                if (def != null && def.identifier != null &&
                    def.identifier.IndexOf("AbsoluteZero", StringComparison.OrdinalIgnoreCase) >= 0)
                    def.descriptionToken = DescToken;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Polar Vortex unlock change skipped: " + e.Message);
        }
    }

    /// <summary>
    /// Reads arguments by position: index 1 must be a HealthComponent and index 2 a DamageInfo,
    /// otherwise the field is null, and a null DamageInfo makes IceHit return false.
    /// </summary>
    private static void Prefix(object[] __args)
    {
        victim = __args.Length > 1 ? __args[1] as HealthComponent : null;
        current = __args.Length > 2 ? __args[2] as DamageInfo : null;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        var frozen = AccessTools.PropertyGetter(typeof(HealthComponent), nameof(HealthComponent.isInFrozenState));
        var ice = AccessTools.Method(typeof(PolarVortexFix), nameof(IceHit));
        var find = AccessTools.Method(typeof(BodyCatalog), nameof(BodyCatalog.FindBodyIndex), new[] { typeof(string) });
        var boss = AccessTools.Method(typeof(PolarVortexFix), nameof(MatchBoss));

        foreach (var ins in code)
        {
            // The getter and IceHit both take a HealthComponent and return bool, so the call swaps
            // in place with the stack unchanged; FindBodyIndex and MatchBoss likewise both take a
            // string and return BodyIndex.
            if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                && Equals(ins.operand, frozen))
            {
                yield return new CodeInstruction(OpCodes.Call, ice);
                continue;
            }
            if (ins.opcode == OpCodes.Call && Equals(ins.operand, find))
            {
                yield return new CodeInstruction(OpCodes.Call, boss);
                continue;
            }
            yield return ins;
        }
    }

    /// <summary>
    /// When the victim is a final boss, returning its own index makes the patched comparison match
    /// for that boss, not just the named body; otherwise it falls back to the plain lookup.
    /// </summary>
    public static BodyIndex MatchBoss(string name)
    {
        var hc = victim;
        if (hc && hc.body && SkillLocks.IsFinalBoss(hc.body))
            return hc.body.bodyIndex;
        return BodyCatalog.FindBodyIndex(name);
    }

    private static readonly string[] IceWords =
    {
        "ice", "frost", "freez", "cryo", "snow",
        "icicle", "vortex", "glacial", "blizzard", "cold", "chill"
    };

    /// <summary>
    /// The hc argument only fills the slot that the getter's instance used; the result depends on
    /// the captured damage alone.
    /// </summary>
    public static bool IceHit(HealthComponent hc)
    {
        var info = current;
        if (info == null)
            return false;
        if ((info.damageType.damageType & DamageType.Freeze2s) != 0)
            return true;

        // An inflictor that differs from the attacker is matched by lowercase substring: a name
        // like IcicleProjectile contains icicle and counts, while an inflictor equal to the
        // attacker is never checked by name.
        var inflictor = info.inflictor;
        if (inflictor && info.attacker && inflictor != info.attacker)
        {
            var n = inflictor.name.ToLowerInvariant();
            foreach (var w in IceWords)
                if (n.Contains(w))
                    return true;
        }
        return false;
    }
}
