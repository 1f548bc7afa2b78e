/*
 * Prevents Hediff_Implant.PostAdd from running for hediffs whose def name starts with MP_ while
 * they have no body part. Every other hediff runs the original method.
 */
using HarmonyLib;
using Verse;

namespace MariponicaCEPatch
{
    // Hediff_Implant.PostAdd가 Part==null에서 NRE.
    // MP_ 접두사 hediff만 Part==null일 때 스킵(로그).
    [HarmonyPatch(typeof(Hediff_Implant), "PostAdd")]
    public static class Patch_HediffImplant_PostAdd_NullPart
    {
        private static bool Prefix(Hediff_Implant __instance)
        {
            if (__instance == null) return true;
            // Non-MP hediffs and hediffs with a null def go to the original unchanged.
            if (__instance.def == null || !__instance.def.defName.StartsWith("MP_")) return true;
            if (__instance.Part == null)
            {
                Log.Warning("[MariponicaCEPatch] Skipped " + __instance.def.defName
                    + ".PostAdd: Part was null (likely debug add).");
                // Returning false skips the original PostAdd.
                return false;
            }
            return true;
        }
    }
}
