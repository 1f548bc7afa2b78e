/*
 * Small working replacement for the patched mod's MPHediffConsumer assembly: the ability comp that
 * spends a hediff's severity. Its own check reads the ability's pawn without a null check, as the
 * patch in src/ expects.
 */
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

namespace MPHediffConsumer
{
    public class CompProperties_HediffConsumer : AbilityCompProperties
    {
        public HediffDef hediffDef;
        public float hediffCost;
    }

    public class MPComp_HediffConsumer : AbilityComp
    {
        public CompProperties_HediffConsumer Props => (CompProperties_HediffConsumer)props;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GizmoDisabled(out string reason)
        {
            var hediff = parent.pawn.health.hediffSet.GetFirstHediffOfDef(Props.hediffDef);
            reason = hediff == null || hediff.Severity < Props.hediffCost ? "MP_NotEnoughHediff".Translate(Props.hediffDef.label) : null;
            return reason != null;
        }
    }
}
