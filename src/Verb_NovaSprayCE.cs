/*
 * Provides a spray-firing verb on top of Combat Extended's arc-spray verb. ShotsPerBurst drops to
 * one for slug ammo. WarmupComplete takes one round from the magazine, or starts a reload when the
 * magazine is empty, before the base burst runs. HitCell plays the spray effecter and launches one
 * projectile at the given cell, taken from the current ammo or else the verb's default projectile.
 */
using CombatExtended;
using UnityEngine;
using Verse;

namespace MariponicaCEPatch
{
    // 노바 건메이스(MPGun_Nova) 전용 분사식 CE Verb.
    //
    // Verb_ArcSprayProjectile 을 이어받아 sprayEffecterDef 를 재생하고,
    // 대상 셀마다 현재 탄약의 ProjectileCE 를 스폰해 발사합니다.
    public class Verb_NovaSprayCE : Verb_ArcSprayProjectile
    {
        private const string SlugAmmoDefName = "Ammo_MP_Nova_Slug";

        // 슬러그 탄약이면 한 발만 쏜다.
        protected override int ShotsPerBurst
        {
            get
            {
                // Without an ammo comp, or with any other ammo, the burst count comes from the
                // verb properties.
                var comp = EquipmentSource?.TryGetComp<CompAmmoUser>();
                if (comp?.CurrentAmmo?.defName == SlugAmmoDefName)
                    return 1;
                return verbProps.burstShotCount;
            }
        }

        // 탄창을 쓰는 경우 탄창이 비었으면 재장전을 시작하고,
        // 그렇지 않으면 한 발을 소모한 뒤 발사한다.
        public override void WarmupComplete()
        {
            var comp = EquipmentSource?.TryGetComp<CompAmmoUser>();
            // Weapons without a magazine skip ammo handling and fire directly.
            if (comp != null && comp.HasMagazine)
            {
                if (comp.CurMagCount <= 0)
                {
                    comp.TryStartReload();
                    // Returning before the base call means no shots are fired this warmup.
                    return;
                }
                // One round is consumed per warmup, whatever the number of shots in the burst.
                comp.Notify_ShotFired(1);
            }
            base.WarmupComplete();
        }

        protected override void HitCell(IntVec3 cell)
        {
            if (verbProps.sprayEffecterDef != null)
            {
                // The effecter runs from the caster's cell to the target cell at scale 1.
                verbProps.sprayEffecterDef.Spawn(caster.Position, cell, caster.Map, 1f);
            }

            ThingDef projDef = null;
            var comp = EquipmentSource?.TryGetComp<CompAmmoUser>();
            if (comp != null)
            {
                projDef = comp.CurAmmoProjectile;
            }
            if (projDef == null)
            {
                // The verb's default projectile is used when there is no ammo comp or it gives no
                // projectile.
                projDef = verbProps.defaultProjectile;
            }
            if (projDef == null)
            {
                // With no projectile at all, only the effecter plays for this cell.
                return;
            }

            var proj = GenSpawn.Spawn(projDef, caster.Position, caster.Map) as ProjectileCE;
            if (proj == null)
            {
                Log.Error($"[MariponicaCEPatch] Verb_NovaSprayCE: {projDef.defName} is not a ProjectileCE — check defaultProjectile / ammoSet.");
                return;
            }

            Vector3 diff = cell.ToVector3Shifted() - caster.DrawPos;
            // Example: a cell due north (diff.x 0, diff.z > 0) gives atan2 = π/2, which is 90
            // degrees, and -90 + 90 = 0; a cell due east gives -90.
            float angle = (-90f + Mathf.Rad2Deg * Mathf.Atan2(diff.z, diff.x)) % 360f;
            float spreadDegrees = 0f;
            float shootHeight = new CollisionVertical(caster).shotHeight;
            // Zero spread and the caster's collision shot height are passed; -1 is passed as the
            // max range.
            float maxRange = -1f;
            proj.intendedTarget = new LocalTargetInfo(cell);
            proj.canTargetSelf = false;
            proj.AccuracyFactor = 1f;
            Vector3 sourceLoc = caster.DrawPos;

            // The launch origin is the caster's draw position projected onto the x/z plane, and
            // the equipment is passed as the launching weapon.
            proj.Launch(caster, new Vector2(sourceLoc.x, sourceLoc.z), spreadDegrees, angle, shootHeight, maxRange, EquipmentSource, -1f);
        }
    }
}
