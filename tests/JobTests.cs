/*
 * Tests of the mod's jobs, started as the game starts it: the mod folder is loaded and the host's
 * static-constructor step lets HarmonyInit apply the real patches. Each test reads what the game
 * stand-in logs.
 */
using System;
using System.IO;
using System.Linq;
using CombatExtended;
using HarmonyLib;
using MPHediffConsumer;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MariponicaCEPatch.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so log and map start fresh every time.
    /// DefDatabase, Log's once-keys, the loaded assemblies and the keyed strings are static and
    /// last for the whole run. Parallel runs are turned off because Console.SetOut affects the
    /// whole process.
    /// </summary>
    public class JobTests
    {
        private static readonly ThingDef Pellet = new ThingDef { defName = "Pellet", thingClass = typeof(ProjectileCE) };
        private static readonly EffecterDef Trail = new EffecterDef { defName = "Trail" };
        private static readonly EffecterDef Glow = new EffecterDef { defName = "Glow" };
        private static readonly HediffDef Fuel = new HediffDef { defName = "MP_Fuel", label = "fuel" };
        private static readonly AbilityCompProperties FuelCost = new CompProperties_HediffConsumer { hediffDef = Fuel, hediffCost = 0.5f };
        private readonly StringWriter log = new StringWriter();
        private readonly Map map = new Map { Size = new IntVec3(10, 0, 10) };

        /// <summary>
        /// A static constructor runs once per run, so the mod is loaded and patched only once,
        /// before the first test.
        /// </summary>
        static JobTests()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "About", "About.xml")))
                root = Path.GetDirectoryName(root);
            LoadedModManager.LoadMod(root);
            StaticConstructorOnStartupUtility.CallAll();
        }

        public JobTests()
        {
            Console.SetOut(log);
        }

        /// <summary>
        /// Matches by substring. For example, "Glow ticked" also counts each "Glow ticked at (0, 0,
        /// 2)" line.
        /// </summary>
        private int Count(string text) => log.ToString().Split('\n').Count(line => line.Contains(text));

        /// <summary>
        /// Position is the truncated cell, while ExactPosition keeps the fraction. Spawning on the
        /// 10 by 10 test map is what sets the bounds that the impact and trail checks use.
        /// </summary>
        private ProjectileCE Projectile(CompProperties props, float x, float z, Vector3 velocity)
        {
            var def = new ThingDef { defName = "Bullet", thingClass = typeof(ProjectileCE) };
            def.comps.Add(props);
            var projectile = (ProjectileCE)GenSpawn.Spawn(def, new IntVec3((int)x, 0, (int)z), map);
            projectile.ExactPosition = new Vector3(x, 0f, z);
            projectile.velocity = velocity;
            return projectile;
        }

        /// <summary>
        /// A fuel of 0 adds no hediff at all. That lets the consumer tests tell a missing hediff
        /// apart from one that is too weak.
        /// </summary>
        private Pawn NewPawn(float fuel = 0f)
        {
            var pawn = (Pawn)GenSpawn.Spawn(new ThingDef { defName = "Human", thingClass = typeof(Pawn) }, new IntVec3(2, 0, 2), map);
            if (fuel > 0f)
                pawn.health.AddHediff(new Hediff { def = Fuel, Severity = fuel }, null);
            return pawn;
        }

        /// <summary>
        /// With ammo null the weapon has no CompAmmoUser, and the test expects defaultProjectile to
        /// be fired. The target is four cells north of the pawn.
        /// </summary>
        private Verb Nova(CompProperties ammo, ThingDef defaultProjectile = null)
        {
            var def = new ThingDef { defName = "MPGun_Nova" };
            if (ammo != null)
                def.comps.Add(ammo);
            def.verbs.Add(new VerbProperties { verbClass = typeof(Verb_NovaSprayCE), burstShotCount = 2, defaultProjectile = defaultProjectile, sprayEffecterDef = Trail });
            var pawn = NewPawn();
            pawn.equipment.Primary = (ThingWithComps)ThingMaker.MakeThing(def);
            var verb = pawn.equipment.Primary.verbs[0];
            verb.currentTarget = new LocalTargetInfo(new IntVec3(2, 0, 6));
            return verb;
        }

        /// <summary>
        /// Returns the disabled reason, or "enabled" when the check passes. Props falls back to the
        /// 0.5 fuel cost.
        /// </summary>
        private static string Reason(Pawn pawn, AbilityCompProperties props = null) =>
            new MPComp_HediffConsumer { parent = new Ability { pawn = pawn }, props = props ?? FuelCost }.GizmoDisabled(out var reason) ? reason : "enabled";

        [Fact]
        public void Load_AppliesAllFivePatches()
        {
            // The names are sorted ordinally, so the check does not depend on the order
            // GetPatchedMethods yields them.
            var patched = new Harmony("valvazo.MariponicaCEPatch").GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name);
            Assert.Equal(new[] { "CompFireModes.GenerateGizmos", "Hediff_Implant.PostAdd", "MPComp_HediffConsumer.GizmoDisabled",
                "Pawn_EquipmentTracker.GetGizmos", "Verb.Available" }, patched.OrderBy(name => name, StringComparer.Ordinal));
        }

        [Fact]
        public void Trail_TriggersEachIntervalTowardTheForwardCell_AndFlashesOnDestroy()
        {
            var projectile = Projectile(new CompProperties_BulletSprayTrail { effecterDef = Trail }, 0f, 0f, default);
            projectile.intendedTarget = new LocalTargetInfo(new IntVec3(9, 0, 2));
            // Rotation -90 gives the heading (1, 0) at 0.5 cells a tick, and Launch replaces the
            // default velocity. After three ticks x is 2.5 + 1.5 = 4.0, which is cell (4, 0, 2).
            // The forward cell is one ahead at (5, 0, 2), and the target at x 9 is not reached
            // yet.
            projectile.Launch(null, new Vector2(2.5f, 2.5f), 0f, -90f, 0f, -1f, null, -1f);
            projectile.Tick();
            projectile.Tick();
            Assert.Equal(0, Count("Trail triggered"));
            projectile.Tick();
            Assert.Equal(1, Count("Trail triggered (4, 0, 2) -> (5, 0, 2)"));
            projectile.Destroy();
            // The smoke sits at the centre of the exact position's cell (4, 0, 2). Position is
            // still (0, 0, 0), because Tick never updates it.
            Assert.Equal(1, Count("Smoke at (4.50, 0.00, 2.50)"));
            Assert.Equal(1, Count("ExplosionFlash at (4, 0, 2)"));
        }

        [Fact]
        public void Trail_FallsBackToShotRotationAtNoSpeed_AndToItsOwnCellOffTheMap()
        {
            // An interval of 1 lets the trail trigger on the first tick.
            var props = new CompProperties_BulletSprayTrail { effecterDef = Trail, trailIntervalTicks = 1 };
            var rising = Projectile(props, 2.5f, 2.5f, new Vector3(0f, 1f, 0f));
            rising.shotRotation = 90f;
            // The velocity has no horizontal part. The expected line shows the forward cell taken
            // from shotRotation 90, two cells east of (2, 0, 2).
            rising.Tick();
            // Moving from 9.5 to 9.7 keeps it in cell (9, 0, 9), and its forward cell would lie
            // off the 10-wide map. The test expects the trail to use its own cell instead.
            Projectile(props, 9.5f, 9.5f, new Vector3(0.2f, 0f, 0f)).Tick();
            Assert.Equal(1, Count("Trail triggered (2, 0, 2) -> (4, 0, 2)"));
            Assert.Equal(1, Count("Trail triggered (9, 0, 9) -> (9, 0, 9)"));
        }

        [Fact]
        public void Effecter_TicksAtTheProjectileCell_SkipsOutOfBounds_AndCleansUpOnDestroy()
        {
            // Trace of x: 1.2 becomes 0.7, then 0.2, then -0.3. Floor maps -0.3 to -1, which is
            // out of bounds. So two ticks log at (0, 0, 2), the third is skipped, and the
            // projectile destroys itself, which cleans up once.
            var projectile = Projectile(new CompProperties_ProjectileEffecterCE { effecterDef = Glow }, 1.2f, 2.5f, new Vector3(-0.5f, 0f, 0f));
            for (int tick = 0; tick < 3; tick++)
                projectile.Tick();
            Assert.Equal(2, Count("Glow ticked"));
            Assert.Equal(2, Count("Glow ticked at (0, 0, 2)"));
            Assert.Equal(1, Count("Glow cleaned up"));
        }

        [Fact]
        public void Nova_SpraysABurstPerCell_AndOneShotWithSlugAmmo()
        {
            var shell = new ThingDef { defName = "Ammo_MP_Nova_Shell" };
            var slug = new ThingDef { defName = "Ammo_MP_Nova_Slug" };
            var slugBullet = new ThingDef { defName = "Slug", thingClass = typeof(ProjectileCE) };
            var verb = Nova(new CompProperties_AmmoUser { magazineSize = 5, ammoToProjectile = { [shell] = Pellet, [slug] = slugBullet } });
            var ammo = verb.EquipmentSource.TryGetComp<CompAmmoUser>();
            // With shells, a 2-shot burst over 3 cells gives 6 pellets. The slug burst that
            // follows gives one slug per cell, 3 in all. Nine triggers from the shooter's cell
            // match the 9 launches. Two bursts take the magazine from 5 to 3.
            verb.WarmupComplete();
            ammo.CurrentAmmo = slug;
            verb.WarmupComplete();
            var launched = map.things.OfType<ProjectileCE>().ToList();
            Assert.Equal(6, launched.Count(p => p.def == Pellet));
            Assert.Equal(3, launched.Count(p => p.def == slugBullet));
            Assert.Equal(9, Count("Trail triggered (2, 0, 2)"));
            Assert.Equal(3, ammo.CurMagCount);
            for (int tick = 0; tick < 20; tick++)
            {
                // The Where is evaluated again on every outer pass over an unchanged list, so
                // destroyed projectiles drop out without altering what is being enumerated.
                foreach (var projectile in launched.Where(p => p.Map != null))
                    projectile.Tick();
            }
            // Each of the three cells takes two pellets and one slug, which makes three impacts
            // per cell.
            for (int x = 1; x <= 3; x++)
                Assert.Equal(3, Count($"impacted at ({x}, 0, 6)"));
        }

        [Fact]
        public void Nova_EmptyMagazine_ReloadsAndFiresNothing()
        {
            var verb = Nova(new CompProperties_AmmoUser { magazineSize = 5, ammoToProjectile = { [new ThingDef { defName = "Shell" }] = Pellet } });
            var ammo = verb.EquipmentSource.TryGetComp<CompAmmoUser>();
            // Initialize has already filled the magazine to 5, so the test empties it by hand.
            ammo.CurMagCount = 0;
            verb.WarmupComplete();
            Assert.Empty(map.things.OfType<ProjectileCE>());
            Assert.Equal(5, ammo.CurMagCount);
        }

        [Fact]
        public void Nova_WithoutAmmoComp_FiresTheDefaultProjectile_AndRejectsANonProjectileDef()
        {
            Nova(null, Pellet).WarmupComplete();
            Assert.Equal(6, map.things.Count(t => t.def == Pellet));
            // Chunk keeps the default thingClass, so it is not a ProjectileCE. Six shots give six
            // errors, and the map still holds only the first gun's 6 pellets.
            Nova(null, new ThingDef { defName = "Chunk" }).WarmupComplete();
            Assert.Equal(6, Count("Error: [MariponicaCEPatch] Verb_NovaSprayCE: Chunk is not a ProjectileCE"));
            Assert.Equal(6, map.things.OfType<ProjectileCE>().Count());
        }

        [Fact]
        public void FireModes_NovaLosesOnlyTheToggle_OtherWeaponsKeepAll()
        {
            foreach (var (name, expected) in new[] { ("MPGun_Nova", "CE_AimModeToggle"), ("Gun_Rifle", "CE_FireModeToggle,CE_AimModeToggle") })
            {
                var def = new ThingDef { defName = name };
                def.comps.Add(new CompProperties { compClass = typeof(CompFireModes) });
                var weapon = (ThingWithComps)ThingMaker.MakeThing(def);
                Assert.Equal(expected, string.Join(",", weapon.TryGetComp<CompFireModes>().GenerateGizmos().Select(c => c.tutorTag)));
            }
        }

        [Fact]
        public void Implant_MPWithoutPart_WarnsAndSkipsTheOriginal()
        {
            // The stub's PostAdd would throw on the null Part, so the test expects a warning and
            // the skip instead.
            NewPawn().health.AddHediff(new Hediff_Implant { def = new HediffDef { defName = "MP_Implant" } }, null);
            Assert.Equal(1, Count("Warning: [MariponicaCEPatch] Skipped MP_Implant.PostAdd"));
        }

        [Fact]
        public void Implant_WithAPartOrNotMP_RunsTheOriginal()
        {
            var pawn = NewPawn();
            pawn.health.AddHediff(new Hediff_Implant { def = new HediffDef { defName = "MP_Implant" } }, new BodyPartRecord { label = "torso" });
            Assert.Equal(1, Count("MP_Implant implanted in Human's torso"));
            // A def without the MP_ prefix still reaches the stub's PostAdd and throws.
            Assert.Throws<NullReferenceException>(() => pawn.health.AddHediff(new Hediff_Implant { def = new HediffDef { defName = "Bionic" } }, null));
        }

        [Fact]
        public void Consumer_DisablesWithoutOrShortOfTheHediff()
        {
            // The stub alone builds one message for both cases. The test expects different texts
            // for a missing hediff and for one below the 0.5 cost.
            Assert.Equal("Requires fuel.", Reason(NewPawn()));
            Assert.Equal("Not enough fuel.", Reason(NewPawn(0.3f)));
            Assert.Equal("enabled", Reason(NewPawn(0.6f)));
        }

        [Fact]
        public void Consumer_StaysEnabledAtTheCost_WithNoPawn_AndOnAnExceptionLoggedOnce()
        {
            // The check is Severity < cost, so a severity exactly at the cost stays enabled.
            Assert.Equal("enabled", Reason(NewPawn(0.5f)));
            // These inputs would make the stub throw: a null pawn fails on parent.pawn, and plain
            // props fail the cast to CompProperties_HediffConsumer. Each is still expected to come
            // back enabled, and two failing calls log the method's name only once.
            Assert.Equal("enabled", Reason(null));
            Assert.Equal("enabled", Reason(NewPawn(), new AbilityCompProperties()));
            Assert.Equal("enabled", Reason(NewPawn(), new AbilityCompProperties()));
            Assert.Equal(1, Count("MPComp_HediffConsumer.GizmoDisabled"));
        }

        [Fact]
        public void Sedna_BlocksWithoutEnoughAir_OnlyOnceItsHediffDefIsLoaded()
        {
            var sedna = new ThingDef { defName = "MPGun_Sedna" };
            sedna.verbs.Add(new VerbProperties());
            // Each call builds a fresh pawn, and a null air def adds no hediff. When
            // disabledReason is null it formats as empty, which is why the enabled result reads
            // "True ".
            string Gate(HediffDef air, float severity)
            {
                var pawn = NewPawn();
                if (air != null)
                    pawn.health.AddHediff(new Hediff { def = air, Severity = severity }, null);
                pawn.equipment.Primary = (ThingWithComps)ThingMaker.MakeThing(sedna);
                var command = (Command_VerbTarget)pawn.equipment.GetGizmos().Single();
                return $"{command.verb.Available()} {command.disabledReason}";
            }
            // MP_Sedna_Amount is not registered yet, so the gun is not gated. DefDatabase is
            // static, so the registration below lasts for the rest of the run.
            Assert.Equal("True ", Gate(null, 0f));
            var amount = new HediffDef { defName = "MP_Sedna_Amount" };
            DefDatabase<HediffDef>.Add(amount);
            Assert.Equal("False Requires a Sedna pack.", Gate(null, 0f));
            // Together with the next line, this pins the air threshold above 0.02 and at or below
            // 0.025.
            Assert.Equal("False Not enough compressed air.", Gate(amount, 0.02f));
            Assert.Equal("True ", Gate(amount, 0.025f));
        }
    }
}
