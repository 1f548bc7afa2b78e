/*
 * Gates the MPGun_Sedna weapon on the wielder's MP_Sedna_Amount hediff in two places. The
 * Verb.Available postfix marks the verb unavailable, and the equipment gizmo postfix disables the
 * verb-targeting commands with a translated reason. Both block when the hediff is missing or its
 * severity is below 0.025. If the hediff def is not loaded, neither patch blocks anything.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace MariponicaCEPatch
{
    // Verb.Available postfix 게이트.
    // MPGun_Sedna 는 MP_Sedna_Amount 가 없거나 부족하면 사용할 수 없습니다.
    [HarmonyPatch(typeof(Verb), "Available")]
    public static class Patch_Verb_Available_SednaGate
    {
        private static HediffDef _sednaAmount;
        /// <summary>
        /// Caches the def after the first successful lookup; while the def is missing the cache
        /// stays null and is looked up again on each call.
        /// </summary>
        private static HediffDef SednaAmount
        {
            get
            {
                if (_sednaAmount == null)
                    _sednaAmount = DefDatabase<HediffDef>.GetNamedSilentFail("MP_Sedna_Amount");
                return _sednaAmount;
            }
        }

        private static void Postfix(Verb __instance, ref bool __result)
        {
            // The postfix only narrows availability: a verb that is already unavailable is left as
            // it is.
            if (!__result) return;
            var source = __instance?.EquipmentSource;
            if (source == null) return;
            if (source.def?.defName != "MPGun_Sedna") return;
            var pawn = __instance.CasterPawn;
            if (pawn == null) return;
            var hediff = SednaAmount;
            if (hediff == null) return;
            var amount = pawn.health?.hediffSet?.GetFirstHediffOfDef(hediff);
            // Example: severity 0.02 makes the verb unavailable; 0.025 or more keeps it available.
            if (amount == null || amount.Severity < 0.025f)
                __result = false;
        }
    }

    // 장비 트래커 기즈모 게이트(라이브 반영).
    [HarmonyPatch(typeof(Pawn_EquipmentTracker), "GetGizmos")]
    public static class Patch_PawnEquipment_GetGizmos_SednaGate
    {
        /// <summary>
        /// Returning a new sequence replaces the gizmo list; the block state is computed before the
        /// first gizmo is yielded.
        /// </summary>
        private static IEnumerable<Gizmo> Postfix(IEnumerable<Gizmo> __result,
                                                  Pawn_EquipmentTracker __instance)
        {
            var pawn = __instance?.pawn;
            var primary = __instance?.Primary;
            bool blocked = false;
            string reason = null;

            if (primary?.def?.defName == "MPGun_Sedna")
            {
                // This lookup is repeated on every call instead of using the cached def above.
                var hediff = DefDatabase<HediffDef>.GetNamedSilentFail("MP_Sedna_Amount");
                if (hediff != null)
                {
                    var amount = pawn?.health?.hediffSet?.GetFirstHediffOfDef(hediff);
                    if (amount == null)
                    {
                        blocked = true;
                        reason = "MP_RequiresSednaPack".Translate();
                    }
                    else if (amount.Severity < 0.025f)
                    {
                        blocked = true;
                        reason = "MP_NotEnoughHediff".Translate("compressed air");
                    }
                }
            }

            foreach (var gizmo in __result)
            {
                // Only Command_VerbTarget gizmos are disabled; all other gizmos pass through
                // untouched.
                if (blocked && gizmo is Command_VerbTarget vt)
                    vt.Disable(reason);
                yield return gizmo;
            }
        }
    }
}
