/*
 * Small working replacement for the Combat Extended mod (namespace CombatExtended): only the members
 * that the mod calls, written from those callers. Projectiles fly, ammo users load and reload, fire
 * modes yield their commands and the arc-spray verb fires its burst across the line of fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace CombatExtended
{
    public class ProjectileCE : ThingWithComps
    {
        // Cells flown per tick.
        private const float Speed = 0.5f;

        public Vector3 ExactPosition;
        public Vector3 velocity;
        public float shotRotation;
        public LocalTargetInfo intendedTarget;
        public bool canTargetSelf;
        public float AccuracyFactor;

        // The rotation is north 0 and east -90, so the heading is (-sin, cos) of it; the shot flies
        // until the target cell or the map's edge.
        public void Launch(Thing launcher, Vector2 origin, float shotAngle, float shotRotation, float shotHeight,
            float maxRange, Thing equipment, float distance)
        {
            this.shotRotation = shotRotation;
            ExactPosition = new Vector3(origin.x, shotHeight, origin.y);
            float rad = shotRotation * Mathf.Deg2Rad;
            velocity = new Vector3(-Mathf.Sin(rad), Mathf.Sin(shotAngle * Mathf.Deg2Rad), Mathf.Cos(rad)) * Speed;
            Log.Message($"{def} launched from {ExactPosition} toward {intendedTarget.Cell}");
        }

        public override void Tick()
        {
            ExactPosition += velocity;
            base.Tick();
            var cell = ExactPosition.ToIntVec3();
            if (!cell.InBounds(Map) || cell.Equals(intendedTarget.Cell))
            {
                Log.Message($"{def} impacted at {cell}");
                Destroy(DestroyMode.KillFinalize);
            }
        }
    }

    public class CompProperties_AmmoUser : CompProperties
    {
        public int magazineSize;
        // Each ammo with the projectile that it fires; the first is loaded at the start.
        public Dictionary<ThingDef, ThingDef> ammoToProjectile = new Dictionary<ThingDef, ThingDef>();

        public CompProperties_AmmoUser()
        {
            compClass = typeof(CompAmmoUser);
        }
    }

    public class CompAmmoUser : ThingComp
    {
        public int CurMagCount;
        public ThingDef CurrentAmmo;

        public CompProperties_AmmoUser Props => (CompProperties_AmmoUser)props;
        public bool HasMagazine => Props.magazineSize > 0;
        public ThingDef CurAmmoProjectile =>
            CurrentAmmo != null && Props.ammoToProjectile.TryGetValue(CurrentAmmo, out var projectile) ? projectile : null;

        public override void Initialize(CompProperties props)
        {
            base.Initialize(props);
            CurMagCount = Props.magazineSize;
            CurrentAmmo = Props.ammoToProjectile.Keys.FirstOrDefault();
        }

        public void Notify_ShotFired(int ammoConsumed) => CurMagCount -= ammoConsumed;

        public void TryStartReload()
        {
            CurMagCount = Props.magazineSize;
            Log.Message($"{parent} reloaded {CurMagCount} of {CurrentAmmo}");
        }
    }

    public class CompFireModes : ThingComp
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<Command> GenerateGizmos()
        {
            yield return new Command { tutorTag = "CE_FireModeToggle" };
            yield return new Command { tutorTag = "CE_AimModeToggle" };
        }
    }

    public class Verb_ArcSprayProjectile : Verb
    {
        // Each shot of the burst hits the target cell and one cell to each side across the line of fire.
        public override void WarmupComplete()
        {
            var target = currentTarget.Cell;
            var dir = (target.ToVector3Shifted() - caster.DrawPos).normalized;
            for (int shot = 0; shot < ShotsPerBurst; shot++)
            {
                for (int side = -1; side <= 1; side++)
                    HitCell(new IntVec3(target.x - (int)Math.Round(dir.z * side), 0, target.z + (int)Math.Round(dir.x * side)));
            }
        }

        protected virtual void HitCell(IntVec3 cell)
        {
        }
    }

    public class CollisionVertical
    {
        public float shotHeight;

        // Shots leave at three quarters of the thing's height: 1.75 for a pawn, 1 for anything else.
        public CollisionVertical(Thing thing)
        {
            shotHeight = (thing is Pawn ? 1.75f : 1f) * 0.75f;
        }
    }
}
