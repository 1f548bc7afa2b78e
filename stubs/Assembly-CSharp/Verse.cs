/*
 * Stand-in for RimWorld's Assembly-CSharp, namespace Verse: a plain host with just the members that
 * the mod and the other stand-ins call. Not the game: effects and flecks write a log line of what
 * they would show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class LoadedModManager
    {
        public static readonly List<Assembly> modAssemblies = new List<Assembly>();

        // Loads a mod folder as the game does: its Assemblies/*.dll and its English keyed strings.
        public static void LoadMod(string root)
        {
            foreach (var dll in Directory.GetFiles(Path.Combine(root, "Assemblies"), "*.dll"))
                modAssemblies.Add(Assembly.Load(AssemblyName.GetAssemblyName(dll)));
            foreach (var file in Directory.GetFiles(Path.Combine(root, "Languages", "English", "Keyed"), "*.xml"))
                foreach (var entry in XElement.Load(file).Elements())
                    Translator.keyed[entry.Name.LocalName] = entry.Value;
        }
    }

    public static class StaticConstructorOnStartupUtility
    {
        // The game's start-up step: runs the static constructor of each mod type with the attribute.
        public static void CallAll()
        {
            foreach (var type in LoadedModManager.modAssemblies.SelectMany(a => a.GetTypes()))
                if (type.IsDefined(typeof(StaticConstructorOnStartup), false))
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }
    }

    public static class Translator
    {
        public static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static string Translate(this string key, params object[] args) =>
            keyed.TryGetValue(key, out var text) ? string.Format(text, args) : key;
    }

    public static class Log
    {
        private static readonly HashSet<int> usedKeys = new HashSet<int>();

        /// <summary>
        /// Writes straight to the console. The game's Log.Message adds to the in-game debug log and
        /// Unity's log instead.
        /// </summary>
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
        public static void Error(string text) => Console.WriteLine("Error: " + text);

        public static void WarningOnce(string text, int key)
        {
            if (usedKeys.Add(key))
                Warning(text);
        }
    }

    public class Def
    {
        public string defName;
        public string label;

        public override string ToString() => defName;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public List<CompProperties> comps = new List<CompProperties>();
        public List<VerbProperties> verbs = new List<VerbProperties>();
    }

    public class HediffDef : Def
    {
    }

    public class FleckDef : Def
    {
    }

    public class EffecterDef : Def
    {
        public Effecter Spawn() => new Effecter(this);

        public Effecter Spawn(IntVec3 target, IntVec3 target2, Map map, float scale)
        {
            var effecter = Spawn();
            effecter.Trigger(new TargetInfo(target, map, false), new TargetInfo(target2, map, false));
            return effecter;
        }
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static void Add(T def) => defs[def.defName] = def;
        public static T GetNamedSilentFail(string defName) => defs.TryGetValue(defName, out var def) ? def : null;
    }

    public class Effecter
    {
        public EffecterDef def;

        public Effecter(EffecterDef def)
        {
            this.def = def;
        }

        public void Trigger(TargetInfo A, TargetInfo B) => Log.Message($"{def} triggered {A} -> {B}");
        public void EffectTick(TargetInfo A, TargetInfo B) => Log.Message($"{def} ticked at {A}");
        public void Cleanup() => Log.Message($"{def} cleaned up");
    }

    public static class FleckMaker
    {
        public static void ThrowSmoke(Vector3 loc, Map map, float size) => Log.Message($"Smoke at {loc}, size {size}");

        public static void ThrowExplosionCell(IntVec3 cell, Map map, FleckDef def, Color color) =>
            Log.Message($"{def} at {cell}, {color}");
    }

    public struct IntVec3
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class IntVec3Utility
    {
        public static IntVec3 ToIntVec3(this Vector3 v) => new IntVec3((int)Math.Floor(v.x), 0, (int)Math.Floor(v.z));
    }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map) =>
            c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
    }

    public struct TargetInfo
    {
        public IntVec3 Cell;

        /// <summary>
        /// The map and allowNullMap arguments are ignored here, so a TargetInfo holds only its
        /// cell. The game's TargetInfo also keeps the map.
        /// </summary>
        public TargetInfo(IntVec3 cell, Map map, bool allowNullMap)
        {
            Cell = cell;
        }

        public override string ToString() => Cell.ToString();
    }

    public struct LocalTargetInfo
    {
        public IntVec3 Cell;

        public LocalTargetInfo(IntVec3 cell)
        {
            Cell = cell;
        }
    }

    public class Map
    {
        public IntVec3 Size;
        public List<Thing> things = new List<Thing>();
    }

    public enum DestroyMode
    {
        Vanish,
        KillFinalize
    }

    public class CompProperties
    {
        public Type compClass;
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void Initialize(CompProperties props) => this.props = props;
        public virtual void CompTick()
        {
        }
        public virtual void PostDestroy(DestroyMode mode, Map previousMap)
        {
        }
    }

    public class Thing
    {
        public ThingDef def;
        public IntVec3 Position;
        public Map Map;

        public virtual Vector3 DrawPos => Position.ToVector3Shifted();

        public virtual void Tick()
        {
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            Map?.things.Remove(this);
            Map = null;
        }

        public override string ToString() => def?.defName;
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();
        /// <summary>
        /// Verbs sit on the thing itself in this stub. In the game, a weapon's verbs belong to the
        /// verb tracker of its CompEquippable.
        /// </summary>
        public List<Verb> verbs = new List<Verb>();

        public T TryGetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void Tick()
        {
            foreach (var comp in comps)
                comp.CompTick();
        }

        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            var previousMap = Map;
            base.Destroy(mode);
            foreach (var comp in comps)
                comp.PostDestroy(mode, previousMap);
        }
    }

    public static class ThingMaker
    {
        // Makes the def's thingClass with a comp for each of def.comps and a verb for each of def.verbs.
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            if (thing is ThingWithComps withComps)
            {
                foreach (var props in def.comps)
                {
                    var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                    comp.parent = withComps;
                    comp.Initialize(props);
                    withComps.comps.Add(comp);
                }
                foreach (var verbProps in def.verbs)
                {
                    var verb = (Verb)Activator.CreateInstance(verbProps.verbClass);
                    verb.verbProps = verbProps;
                    verb.EquipmentSource = withComps;
                    withComps.verbs.Add(verb);
                }
            }
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map)
        {
            var thing = ThingMaker.MakeThing(def);
            thing.Position = loc;
            thing.Map = map;
            map.things.Add(thing);
            return thing;
        }
    }

    public class VerbProperties
    {
        public Type verbClass = typeof(Verb);
        public int burstShotCount = 1;
        public ThingDef defaultProjectile;
        public EffecterDef sprayEffecterDef;
    }

    public class Verb
    {
        public VerbProperties verbProps;
        public Thing caster;
        public ThingWithComps EquipmentSource;
        public LocalTargetInfo currentTarget;

        public Pawn CasterPawn => caster as Pawn;
        protected virtual int ShotsPerBurst => verbProps.burstShotCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool Available() => true;

        /// <summary>
        /// Empty here, so a plain Verb fires nothing. The game's WarmupComplete starts the burst by
        /// casting its first shot.
        /// </summary>
        public virtual void WarmupComplete()
        {
        }
    }

    public class Gizmo
    {
        public bool disabled;
        public string disabledReason;

        public void Disable(string reason)
        {
            disabled = true;
            disabledReason = reason;
        }
    }

    public class Command : Gizmo
    {
        public string tutorTag;
    }

    public class Command_VerbTarget : Command
    {
        public Verb verb;
    }

    public class BodyPartRecord
    {
        public string label;
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        public BodyPartRecord Part;
        public float Severity;

        public virtual void PostAdd()
        {
        }
    }

    public class Hediff_Implant : Hediff
    {
        // As in the game, the implant's own PostAdd reads its part, so a null Part throws.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PostAdd() => Log.Message($"{def} implanted in {pawn}'s {Part.label}");
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.Find(h => h.def == def);
    }

    public class Pawn_HealthTracker
    {
        public Pawn pawn;
        public HediffSet hediffSet = new HediffSet();

        /// <summary>
        /// Here this only sets the pawn and part, appends the hediff and calls PostAdd. The game
        /// can instead merge a new hediff into an existing one of the same def, which never happens
        /// in this stub.
        /// </summary>
        public void AddHediff(Hediff hediff, BodyPartRecord part)
        {
            hediff.pawn = pawn;
            hediff.Part = part;
            hediffSet.hediffs.Add(hediff);
            hediff.PostAdd();
        }
    }

    public class Pawn_EquipmentTracker
    {
        public Pawn pawn;
        private ThingWithComps primary;

        // Equipping makes the wielder the caster of the weapon's verbs.
        public ThingWithComps Primary
        {
            get => primary;
            set
            {
                primary = value;
                foreach (var verb in value.verbs)
                    verb.caster = pawn;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<Gizmo> GetGizmos()
        {
            foreach (var verb in primary?.verbs ?? new List<Verb>())
                yield return new Command_VerbTarget { verb = verb };
        }
    }

    public class Pawn : ThingWithComps
    {
        public Pawn_HealthTracker health;
        public Pawn_EquipmentTracker equipment;

        public Pawn()
        {
            health = new Pawn_HealthTracker { pawn = this };
            equipment = new Pawn_EquipmentTracker { pawn = this };
        }
    }
}
