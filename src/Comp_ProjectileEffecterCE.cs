/*
 * Gives a Combat Extended projectile a continuous effect. The properties name an EffecterDef. On
 * the first tick where the projectile is on a map and a def is set, the comp spawns one effecter
 * and keeps ticking it at the projectile's cell. It cleans the effecter up when the projectile is
 * destroyed.
 */
using CombatExtended;
using UnityEngine;
using Verse;

namespace MariponicaCEPatch
{
    // CE 발사체 전용 이펙터 프로퍼티.
    public class CompProperties_ProjectileEffecterCE : CompProperties
    {
        public EffecterDef effecterDef;

        public CompProperties_ProjectileEffecterCE()
        {
            compClass = typeof(Comp_ProjectileEffecterCE);
        }
    }

    // CE 발사체 전용 이펙터 컴프.
    // Effecter를 한 번 인스턴스화한 뒤 발사체 위치에서 매 틱 EffectTick합니다.
    public class Comp_ProjectileEffecterCE : ThingComp
    {
        /// <summary>
        /// The effecter is created lazily and is owned by this comp until PostDestroy.
        /// </summary>
        private Effecter _effecter;

        public CompProperties_ProjectileEffecterCE Props => (CompProperties_ProjectileEffecterCE)props;

        public override void CompTick()
        {
            base.CompTick();

            // On a parent that is not a ProjectileCE the comp does nothing.
            if (!(parent is ProjectileCE projectile))
                return;

            var map = projectile.Map;
            if (map == null)
                return;

            if (_effecter == null)
            {
                // With no def configured the comp never spawns anything and returns on every tick.
                if (Props.effecterDef == null)
                    return;
                _effecter = Props.effecterDef.Spawn();
            }

            var pos = projectile.ExactPosition.ToIntVec3();
            // An out-of-bounds position skips only this tick; the effecter is kept.
            if (!GenGrid.InBounds(pos, map))
                return;

            var target = new TargetInfo(pos, map, false);
            _effecter.EffectTick(target, target);
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            // Cleanup runs before the reference is dropped so the effecter's effects are released.
            _effecter?.Cleanup();
            _effecter = null;
            base.PostDestroy(mode, previousMap);
        }
    }
}
