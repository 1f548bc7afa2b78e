/*
 * Filters the commands that CompFireModes generates. For an MPGun_Nova parent it drops any command
 * tagged CE_FireModeToggle; for any other parent, or one with a missing def, all commands pass
 * through unchanged.
 */
using System.Collections.Generic;
using CombatExtended;
using HarmonyLib;
using Verse;

namespace MariponicaCEPatch
{
    // MPGun_Nova 에서는 CE 사격 모드 토글(CE_FireModeToggle) gizmo 를
    // GenerateGizmos 결과에서 걷어낸다.
    [HarmonyPatch(typeof(CompFireModes), "GenerateGizmos")]
    public static class Patch_CompFireModes_HideNovaFireModeToggle
    {
        private static IEnumerable<Command> Postfix(IEnumerable<Command> __result, CompFireModes __instance)
        {
            if (__instance?.parent?.def?.defName != "MPGun_Nova")
            {
                foreach (var g in __result) yield return g;
                yield break;
            }
            foreach (var g in __result)
            {
                // Commands are matched by tutorTag, so any other Nova command is kept.
                if (g.tutorTag == "CE_FireModeToggle") continue;
                yield return g;
            }
        }
    }
}
