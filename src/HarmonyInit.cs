/*
 * Applies all Harmony patch classes in this assembly once, when the game runs static constructors
 * at startup.
 */
using System.Reflection;
using HarmonyLib;
using Verse;

namespace MariponicaCEPatch
{
    [StaticConstructorOnStartup]
    public static class HarmonyInit
    {
        static HarmonyInit()
        {
            var harmony = new Harmony("valvazo.MariponicaCEPatch");
            harmony.PatchAll(Assembly.GetExecutingAssembly());
        }
    }
}
