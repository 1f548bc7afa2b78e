/*
 * Replaces the hediff consumer's gizmo-disabled check with a prefix that always skips the
 * original. It finds the owning ability's pawn and disables the gizmo only when that pawn lacks
 * the configured hediff or its severity is below the cost. Missing data or any exception leaves
 * the gizmo enabled.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using MPHediffConsumer;

namespace MariponicaCEPatch
{
    [HarmonyPatch(typeof(MPComp_HediffConsumer), "GizmoDisabled")]
    public static class Patch_MPComp_HediffConsumer_GizmoDisabled
    {
        // 원본 GizmoDisabled 대신 caster 보유 hediff 검사만 수행해 NRE를 회피한다.
        private static bool Prefix(
            MPComp_HediffConsumer __instance,
            ref string reason,
            ref bool __result)
        {
            // Any exception in this lookup falls through to the catch, which leaves the gizmo
            // enabled.
            try
            {
                // parent를 reflection으로 읽어 pawn/Props를 조회
                var ability = AccessTools.Field(typeof(AbilityComp), "parent").GetValue(__instance) as Ability;
                // No pawn or health data means there is nothing to check, so the gizmo stays
                // enabled.
                if (ability?.pawn?.health?.hediffSet == null)
                {
                    reason = null;
                    __result = false;
                    return false;
                }
                var props = __instance.Props;
                if (props == null || props.hediffDef == null)
                {
                    reason = null;
                    __result = false;
                    return false;
                }
                // Only the first hediff of the def is checked, so its severity alone decides.
                var hediff = ability.pawn.health.hediffSet.GetFirstHediffOfDef(props.hediffDef);
                if (hediff == null)
                {
                    // The label falls back to the defName when the def has no label.
                    reason = "MP_NoHediffForAbility".Translate(props.hediffDef.label ?? props.hediffDef.defName);
                    __result = true;
                    return false;
                }
                // Example: severity 0.3 with hediffCost 0.5 disables the gizmo; severity 0.5
                // passes, because the comparison is strict.
                if (hediff.Severity < props.hediffCost)
                {
                    reason = "MP_NotEnoughHediff".Translate(props.hediffDef.label ?? props.hediffDef.defName);
                    __result = true;
                    return false;
                }
                reason = null;
                __result = false;
                return false;
            }
            catch (System.Exception e)
            {
                // WarningOnce with a fixed key logs this only the first time for that key, however
                // often the exception repeats.
                Log.WarningOnce("[MariponicaCEPatch] MPComp_HediffConsumer.GizmoDisabled NRE 회피: " + e.Message, 1551187702);
                reason = null;
                __result = false;
                return false;
            }
        }
    }
}
