/*
 * Adds a periodic trail effect to Combat Extended projectiles, set by an EffecterDef, a tick
 * interval and a forward distance. The comp counts ticks in its own field. On each interval it
 * spawns a fresh effecter, triggers it from the projectile's cell toward a cell ahead along the
 * flight direction, and cleans it up at once. Destruction adds smoke and a flash at the last
 * position.
 */
using CombatExtended;
using RimWorld;
using UnityEngine;
using Verse;

namespace MariponicaCEPatch
{
    // CE 발사체 궤적 이펙터 프로퍼티.
    public class CompProperties_BulletSprayTrail : CompProperties
    {
        public EffecterDef effecterDef;
        /// <summary>
        /// With the default 3, ticks 1 and 2 return early and tick 3 fires; a value of 1 or less
        /// fires on every tick.
        /// </summary>
        public int trailIntervalTicks = 3;
        public float forwardDistance = 1.5f;

        public CompProperties_BulletSprayTrail()
        {
            compClass = typeof(Comp_BulletSprayTrail);
        }
    }

    // 일정 틱마다 발사체 위치에서 진행 방향 앞쪽으로 이펙터를 한 번 트리거하고,
    // 파괴 시 연기와 섬광을 남깁니다.
    public class Comp_BulletSprayTrail : ThingComp
    {
        private int _tickCounter;

        public CompProperties_BulletSprayTrail Props => (CompProperties_BulletSprayTrail)props;

        public override void CompTick()
        {
            base.CompTick();

            if (!(parent is ProjectileCE projectile))
                return;

            var map = projectile.Map;
            if (map == null)
                return;

            if (Props.effecterDef == null)
                return;

            // The counter only advances while the parent is a projectile on a map with a def set.
            _tickCounter++;
            if (_tickCounter < Props.trailIntervalTicks)
                return;
            _tickCounter = 0;

            var exact = projectile.ExactPosition;
            var pos = exact.ToIntVec3();
            if (!GenGrid.InBounds(pos, map))
                return;

            Vector3 direction;
            var velocity = projectile.velocity;
            // Dropping the vertical component keeps the heading flat on the map.
            velocity.y = 0f;
            // A horizontal speed below 0.1 is too small to give a reliable heading, so the shot
            // rotation is used instead.
            if (velocity.sqrMagnitude > 0.01f)
            {
                direction = velocity.normalized;
            }
            else
            {
                // Example: shotRotation 90 gives (sin 90°, 0, cos 90°) = (1, 0, 0), pointing along
                // +x.
                float rad = projectile.shotRotation * Mathf.Deg2Rad;
                direction = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
            }

            // Example: exact (10.5, 0, 10.5), direction (1, 0, 0) and distance 1.5 give (12, 0,
            // 10.5), cell (12, 10).
            var forwardPos = (exact + direction * Props.forwardDistance).ToIntVec3();
            // A forward cell off the map falls back to the projectile's own cell.
            if (!GenGrid.InBounds(forwardPos, map))
                forwardPos = pos;

            // Each trigger uses its own effecter, cleaned up right away, so no effecter state is
            // kept between intervals.
            var effecter = Props.effecterDef.Spawn();
            var from = new TargetInfo(pos, map, false);
            var to = new TargetInfo(forwardPos, map, false);
            effecter.Trigger(from, to);
            effecter.Cleanup();
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            // previousMap is used because the projectile is no longer attached to a map at this
            // point.
            if (previousMap != null && parent is ProjectileCE projectile)
            {
                var pos = projectile.ExactPosition.ToIntVec3();
                if (GenGrid.InBounds(pos, previousMap))
                {
                    // Smoke is thrown at the cell centre at size 1.3.
                    FleckMaker.ThrowSmoke(pos.ToVector3Shifted(), previousMap, 1.3f);
                    FleckMaker.ThrowExplosionCell(pos, previousMap, FleckDefOf.ExplosionFlash, Color.white);
                }
            }
            base.PostDestroy(mode, previousMap);
        }
    }
}
