/*
 * Stand-in for RimWorld's Assembly-CSharp, namespace RimWorld: the fleck def and the ability types
 * that the mod and the MPHediffConsumer stand-in call. Not the game.
 */
using System.Collections.Generic;
using Verse;

namespace RimWorld
{
    public static class FleckDefOf
    {
        public static FleckDef ExplosionFlash = new FleckDef { defName = "ExplosionFlash" };
    }

    public class Ability
    {
        public Pawn pawn;
        public List<AbilityComp> comps = new List<AbilityComp>();
    }

    public class AbilityCompProperties
    {
    }

    public class AbilityComp
    {
        public Ability parent;
        public AbilityCompProperties props;

        public virtual bool GizmoDisabled(out string reason)
        {
            reason = null;
            return false;
        }
    }
}
