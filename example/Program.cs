/*
 * The host's part, as the game would play it: loads the mod folder, runs the static constructors,
 * makes the defs, map, pawns and weapons that the patched mods' XML would, and drives every job of
 * the mod, printing each step beside what the game stand-in logs.
 */
using System;
using System.IO;
using System.Linq;
using CombatExtended;
using HarmonyLib;
using MariponicaCEPatch;
using MPHediffConsumer;
using RimWorld;
using Verse;

var root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml")))
    root = Path.GetDirectoryName(root);
// LoadMod has to run before CallAll, because CallAll only scans the assemblies that LoadMod put in
// modAssemblies. LoadMod also fills the keyed strings that later give the G and H lines their
// disabled reasons.
LoadedModManager.LoadMod(root);
StaticConstructorOnStartupUtility.CallAll();
// The instance form of GetPatchedMethods lists only the methods whose patches belong to this
// Harmony id. The Select is lazy and is only enumerated by string.Join on the next line.
var patched = new Harmony("valvazo.MariponicaCEPatch").GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name);
Console.WriteLine("A. Patched: " + string.Join(", ", patched));

// The map is 12 by 12, so InBounds accepts x and z from 0 to 11.
var map = new Map { Size = new IntVec3(12, 0, 12) };
var human = new ThingDef { defName = "Human", thingClass = typeof(Pawn) };
// GenSpawn also adds the pawn to map.things, so the tick loop below ticks the shooter along with
// the projectiles.
var shooter = (Pawn)GenSpawn.Spawn(human, new IntVec3(2, 0, 2), map);
var pellet = new ThingDef { defName = "Bullet_MP_Nova_Pellet", thingClass = typeof(ProjectileCE) };
var slugBullet = new ThingDef { defName = "Bullet_MP_Nova_Slug", thingClass = typeof(ProjectileCE) };
slugBullet.comps.Add(new CompProperties_BulletSprayTrail { effecterDef = new EffecterDef { defName = "MP_SlugTrail" } });
slugBullet.comps.Add(new CompProperties_ProjectileEffecterCE { effecterDef = new EffecterDef { defName = "MP_SlugGlow" } });
var shell = new ThingDef { defName = "Ammo_MP_Nova_Shell" };
var slug = new ThingDef { defName = "Ammo_MP_Nova_Slug" };
var nova = new ThingDef { defName = "MPGun_Nova" };
// CompAmmoUser.Initialize fills the magazine to 2 and loads the first key, shell.
nova.comps.Add(new CompProperties_AmmoUser { magazineSize = 2, ammoToProjectile = { [shell] = pellet, [slug] = slugBullet } });
nova.comps.Add(new CompProperties { compClass = typeof(CompFireModes) });
var spray = new EffecterDef { defName = "MP_NovaSpray" };
nova.verbs.Add(new VerbProperties { verbClass = typeof(Verb_NovaSprayCE), burstShotCount = 2, sprayEffecterDef = spray });
var gun = (ThingWithComps)ThingMaker.MakeThing(nova);
// The Primary setter makes the shooter the caster of each of the gun's verbs. Firing needs this,
// because it reads the caster's position.
shooter.equipment.Primary = gun;
var verb = gun.verbs[0];
// The target is three cells straight north of the shooter at (2, 0, 2).
verb.currentTarget = new LocalTargetInfo(new IntVec3(2, 0, 5));
var ammo = gun.TryGetComp<CompAmmoUser>();
// JobTests expects one round to be spent per burst, and an empty magazine to reload and fire
// nothing. Under those expectations the 2-round magazine reads 2, then 1, then 0, so the third
// pass, a second slug, shows the reload.
foreach (var loaded in new[] { shell, slug, slug })
{
    ammo.CurrentAmmo = loaded;
    Console.WriteLine($"D. Fire {loaded} with {ammo.CurMagCount} in the magazine");
    verb.WarmupComplete();
    Console.WriteLine($"B/C. {map.things.OfType<ProjectileCE>().Count()} projectiles in flight");
    // ProjectileCE.Tick moves each projectile half a cell and destroys it at its target cell or
    // past the map edge. So this loop ends once every projectile has landed.
    while (map.things.OfType<ProjectileCE>().Any())
    {
        // ToList takes a copy because Destroy removes things from map.things during the pass.
        // Enumerating the live list while it changes would throw.
        foreach (var thing in map.things.ToList())
            thing.Tick();
    }
}
var rifle = new ThingDef { defName = "Gun_Rifle" };
rifle.comps.Add(new CompProperties { compClass = typeof(CompFireModes) });
// ChunkSlag keeps the default thingClass, ThingWithComps, so it is not a ProjectileCE. JobTests
// expects an error for each attempted shot and nothing spawned.
rifle.verbs.Add(new VerbProperties { verbClass = typeof(Verb_NovaSprayCE), defaultProjectile = new ThingDef { defName = "ChunkSlag" } });
var rifleGun = (ThingWithComps)ThingMaker.MakeThing(rifle);
Console.WriteLine($"D. Fire {rifle} whose default projectile is not a ProjectileCE");
// Equipping the rifle makes the shooter its verb's caster. The Nova verb keeps its own caster.
shooter.equipment.Primary = rifleGun;
rifleGun.verbs[0].currentTarget = verb.currentTarget;
rifleGun.verbs[0].WarmupComplete();
foreach (var weapon in new[] { gun, rifleGun })
{
    // JobTests expects the Nova to list only CE_AimModeToggle, while the rifle keeps both toggles.
    var tags = weapon.TryGetComp<CompFireModes>().GenerateGizmos().Select(c => c.tutorTag);
    Console.WriteLine($"E. {weapon} commands: {string.Join(", ", tags)}");
}

var implant = new HediffDef { defName = "MP_Implant" };
// The null part comes first. Per JobTests, an MP_ implant with no part is skipped with a warning,
// where the stub's PostAdd would throw on Part.label. The torso pass then runs that PostAdd
// normally.
foreach (var part in new[] { null, new BodyPartRecord { label = "torso" } })
{
    Console.WriteLine($"F. Add {implant} on {part?.label ?? "no part"}");
    shooter.health.AddHediff(new Hediff_Implant { def = implant }, part);
}

var fuel = new HediffDef { defName = "MP_Fuel", label = "fuel" };
var air = new HediffDef { defName = "MP_Sedna_Amount", label = "compressed air" };
// Registering MP_Sedna_Amount makes GetNamedSilentFail find it. JobTests shows the Sedna is only
// gated once this def exists.
DefDatabase<HediffDef>.Add(air);
var sedna = new ThingDef { defName = "MPGun_Sedna" };
sedna.verbs.Add(new VerbProperties());
// The comp's check reads parent.pawn, so the ability must name the shooter.
var ability = new Ability { pawn = shooter };
ability.comps.Add(new MPComp_HediffConsumer { parent = ability, props = new CompProperties_HediffConsumer { hediffDef = fuel, hediffCost = 0.5f } });
shooter.equipment.Primary = (ThingWithComps)ThingMaker.MakeThing(sedna);
var fuelHediff = new Hediff { def = fuel };
var airHediff = new Hediff { def = air };
// The passes trace each case. At 0 neither hediff is on the pawn yet, giving the "Requires"
// reasons. At 0.02 the fuel is under its 0.5 cost and the air is under the Sedna's threshold. At
// 0.6 both checks pass.
foreach (var severity in new[] { 0f, 0.02f, 0.6f })
{
    // AddHediff sets hediff.pawn, so the hediffs are added only once, on the first pass with a
    // severity above zero.
    if (severity > 0f && fuelHediff.pawn == null)
    {
        shooter.health.AddHediff(fuelHediff, null);
        shooter.health.AddHediff(airHediff, null);
    }
    // Both hediffs are the same objects stored in the hediff set, so later passes change their
    // severity in place.
    fuelHediff.Severity = airHediff.Severity = severity;
    // comps[0] is typed AbilityComp, and the virtual call reaches the MPComp_HediffConsumer
    // override.
    bool disabled = ability.comps[0].GizmoDisabled(out var reason);
    // GetGizmos yields a new Command_VerbTarget for each verb, and the Sedna has exactly one verb.
    var command = (Command_VerbTarget)shooter.equipment.GetGizmos().First();
    Console.WriteLine($"G. Fuel {severity}: disabled {disabled} {reason}");
    Console.WriteLine($"H. Air {severity}: available {command.verb.Available()}, disabled {command.disabled} {command.disabledReason}");
}
