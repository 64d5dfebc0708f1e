/*
 * Stand-in for the game's Verse assembly: not the game, only what the mod, the example and the
 * tests use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using Verse.AI;

namespace Verse;

public class Def
{
    public string defName;
    public string label;

    public string LabelCap => char.ToUpper(label[0]) + label.Substring(1);
}

public class ThingDef : Def
{
    public Type thingClass = typeof(Thing);
    public bool useHitPoints;
    public bool apparel;
    public bool weapon;
    public int maxHitPoints = 100;
    public int costStuffCount;
    public List<string> stuffCategories;
    public List<ThingDefCountClass> costList;

    public bool IsApparel => apparel;

    public bool IsWeapon => weapon;

    public bool MadeFromStuff => stuffCategories != null;
}

public class ThingDefCountClass
{
    public ThingDef thingDef;
    public int count;
}

public class JobDef : Def
{
    public Type driverClass;
}

public class RecipeDef : Def
{
    public Type workerClass = typeof(RecipeWorker);
    public float workAmount;
    public List<IngredientCount> ingredients = new();
    public ThingFilter fixedIngredientFilter = new();
    public EffecterDef effectWorking;
    public SoundDef soundWorking;
    private RecipeWorker worker;

    public RecipeWorker Worker => worker ??= (RecipeWorker)Activator.CreateInstance(workerClass);
}

public class RecipeWorker
{
}

public class EffecterDef : Def
{
}

public class SoundDef : Def
{
}

public class MessageTypeDef : Def
{
}

public static class DefDatabase<T> where T : Def
{
    public static IEnumerable<T> AllDefs => PlayDataLoader.defs.OfType<T>();

    /// <summary>
    /// A missing name gives null here without the error the game logs.
    /// </summary>
    public static T GetNamed(string defName) => AllDefs.FirstOrDefault(def => def.defName == defName);
}

public class StaticConstructorOnStartupAttribute : Attribute
{
}

public enum TargetIndex { None, A, B, C }

public enum DestroyMode { Vanish }

public enum ThingPlaceMode { Direct, Near }

public enum PathEndMode { ClosestTouch, InteractionCell }

public enum Danger { Some }

public record struct IntVec3(int x, int z)
{
    public static IntVec3 Invalid => new(-1, -1);

    public bool IsValid => x >= 0;
}

public struct LocalTargetInfo
{
    public Thing Thing;
    private IntVec3 cell;

    public IntVec3 Cell => Thing?.Position ?? cell;

    public static implicit operator LocalTargetInfo(Thing thing) => new() { Thing = thing };

    public static implicit operator LocalTargetInfo(IntVec3 cell) => new() { cell = cell };
}

public record struct FloatRange(float min, float max);

public class ThingFilter
{
    private readonly HashSet<ThingDef> allowed = new();
    public FloatRange AllowedHitPointsPercents = new(0f, 1f);

    public void SetDisallowAll(IEnumerable<ThingDef> exceptedDefs, IEnumerable<Def> exceptedFilters) => allowed.RemoveWhere(def => exceptedDefs?.Contains(def) != true);

    public void SetAllow(ThingDef thingDef, bool allow) => _ = allow ? allowed.Add(thingDef) : allowed.Remove(thingDef);

    public bool Allows(Thing thing) => allowed.Contains(thing.def) && (!thing.def.useHitPoints || (thing.HitPoints >= AllowedHitPointsPercents.min * thing.MaxHitPoints && thing.HitPoints <= AllowedHitPointsPercents.max * thing.MaxHitPoints));
}

public class IngredientCount
{
    public ThingFilter filter = new();
}

public class Thing
{
    public ThingDef def;
    public ThingDef Stuff;
    public int HitPoints;
    public int stackCount = 1;
    public IntVec3 Position;
    public Map Map;
    public bool forbidden;
    public bool unreachable;
    public bool Destroyed;

    public bool Spawned => Map != null;

    public int MaxHitPoints => def.maxHitPoints;

    /// <summary>
    /// Always null here, unlike the game's owning faction.
    /// </summary>
    public object Faction => null;

    public IntVec3 InteractionCell => new(Position.x, Position.z - 1);

    /// <summary>
    /// Ignores the pawn, where the game weighs the pawn's faction; here only the flag counts.
    /// </summary>
    public bool IsForbidden(Pawn pawn) => forbidden;

    /// <summary>
    /// Returns the stat's default for every thing, where the game computes the value from the
    /// thing's stat parts and modifiers.
    /// </summary>
    public float GetStatValue(StatDef stat) => stat.defaultBaseValue;

    public void SpawnSetup(Map map, IntVec3 cell)
    {
        Map = map;
        Position = cell;
        map.listerThings.AllThings.Add(this);
    }

    public Thing SplitOff(int count)
    {
        if (count >= stackCount)
        {
            Map?.listerThings.AllThings.Remove(this);
            Map = null;
            return this;
        }
        stackCount -= count;
        Thing piece = ThingMaker.MakeThing(def, Stuff);
        piece.stackCount = count;
        return piece;
    }

    public void Destroy(DestroyMode mode)
    {
        SplitOff(stackCount);
        Destroyed = true;
    }
}

public class Building : Thing
{
}

/// <summary>A colonist, which is its own job and carry tracker, holding reservations on its map.</summary>
public class Pawn : Thing
{
    public Job curJob;
    public JobDriver curDriver;
    public JobCondition lastJobEndCondition;
    public Thing CarriedThing;

    public Pawn jobs => this;

    public Pawn carryTracker => this;

    public Job CurJob => curJob;

    /// <summary>
    /// The game's reservations also count max pawns, stack counts and layers; here a target is held
    /// by at most one pawn.
    /// </summary>
    public bool CanReserve(LocalTargetInfo target) => !Map.reservations.TryGetValue(target, out Pawn holder) || holder == this;

    public bool Reserve(LocalTargetInfo target) => CanReserve(target) && (Map.reservations[target] = this) == this;

    public bool CanReserveAndReach(Thing thing, PathEndMode peMode, Danger maxDanger) => !thing.unreachable && CanReserve(thing);

    public void GainComfortFromCellIfPossible()
    {
    }

    /// <summary>Starts the job with a new driver, or one loaded from saved data on its saved toil.</summary>
    public void StartJob(Job job, Dictionary<string, object> saved = null)
    {
        curJob = job;
        curDriver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
        curDriver.pawn = this;
        curDriver.job = job;
        curDriver.SetupToils();
        if (saved == null)
        {
            curDriver.ReadyForNextToil();
        }
        else
        {
            Scribe_Values.Expose(curDriver, saved);
        }
    }

    public void JobTrackerTick() => curDriver?.DriverTick();

    /// <summary>
    /// Unlike the game's tracker, no next job is sought: the pawn is left idle.
    /// </summary>
    public void EndCurrentJob(JobCondition condition)
    {
        lastJobEndCondition = condition;
        curJob = null;
        curDriver = null;
        foreach (LocalTargetInfo target in Map.reservations.Keys.Where(target => Map.reservations[target] == this).ToList())
        {
            Map.reservations.Remove(target);
        }
    }

    public int TryStartCarry(Thing thing, int count, bool reserve = true)
    {
        if (reserve && !Reserve(thing))
        {
            return 0;
        }
        CarriedThing = thing.SplitOff(count);
        return count;
    }

    /// <summary>Direct puts it on the cell if no item lies there; Near on the first such cell eastwards.</summary>
    public bool TryDropCarriedThing(IntVec3 cell, ThingPlaceMode mode, out Thing resultingThing)
    {
        resultingThing = CarriedThing;
        // Near scans only 20 cells east on the same row, where the game searches cells around the
        // target.
        IntVec3 place = Enumerable.Range(cell.x, mode == ThingPlaceMode.Near ? 20 : 1).Select(x => new IntVec3(x, cell.z)).Where(Map.IsCellFreeForItem).DefaultIfEmpty(IntVec3.Invalid).First();
        if (CarriedThing == null || !place.IsValid)
        {
            return false;
        }
        CarriedThing.SpawnSetup(Map, place);
        CarriedThing = null;
        return true;
    }
}

public class Map
{
    public ListerThings listerThings = new();
    public Dictionary<LocalTargetInfo, Pawn> reservations = new();
    public List<SlotGroup> slotGroups = new();

    public bool IsCellFreeForItem(IntVec3 cell) => !listerThings.AllThings.Any(thing => thing.Position == cell && !(thing is Building || thing is Pawn));
}

public class ListerThings
{
    public List<Thing> AllThings = new();

    public List<Thing> ThingsOfDef(ThingDef def) => AllThings.FindAll(thing => thing.def == def);
}

public class SlotGroup
{
    public List<IntVec3> cells = new();
}

public static class ThingMaker
{
    public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
    {
        Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
        thing.def = def;
        thing.Stuff = stuff;
        thing.HitPoints = def.maxHitPoints;
        return thing;
    }
}

public static class GenCollection
{
    public static bool NullOrEmpty<T>(this ICollection<T> list) => list == null || list.Count == 0;
}

public static class Messages
{
    public static readonly List<string> sent = new();

    /// <summary>
    /// Records the text instead of showing it; the message type and history flag are ignored.
    /// </summary>
    public static void Message(string text, MessageTypeDef def, bool historical = true) => sent.Add(text);
}

public static class Translator
{
    internal static readonly Dictionary<string, string> keyed = new();

    public static string Translate(this string key, params object[] args) => string.Format(keyed[key], args);
}

/// <summary>Loads the game's defs and a mod's, fills the DefOf classes, runs the startup classes.</summary>
public static class PlayDataLoader
{
    internal static readonly List<Def> defs = new();
    private static Assembly[] assemblies;

    public static string LoadMod(string modFolder, Assembly modAssembly)
    {
        assemblies = new[] { typeof(Def).Assembly, modAssembly };
        List<XElement> elements = Xml(modFolder, "Defs").Prepend(XDocument.Load(assemblies[0].GetManifestResourceStream("GameDefs.xml")).Root).SelectMany(root => root.Elements()).ToList();
        defs.AddRange(elements.Select(element => (Def)Activator.CreateInstance(FindType(element.Name.LocalName))));
        for (int i = 0; i < elements.Count; i++)
        {
            Fill(defs[i], elements[i]);
        }
        foreach (XElement entry in Xml(modFolder, "Languages/English/Keyed").SelectMany(root => root.Elements()))
        {
            Translator.keyed[entry.Name.LocalName] = entry.Value;
        }
        foreach (FieldInfo field in assemblies[0].GetTypes().Where(type => type.Name.EndsWith("DefOf")).SelectMany(type => type.GetFields()))
        {
            field.SetValue(null, Parse(field.FieldType, new XElement("li", field.Name)));
        }
        foreach (Type type in modAssembly.GetTypes().Where(type => type.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
        {
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }
        return Xml(modFolder, "About").First().Element("name").Value;
    }

    private static IEnumerable<XElement> Xml(string modFolder, string folder) => Directory.GetFiles(Path.Combine(modFolder, folder), "*.xml").Select(file => XDocument.Load(file).Root);

    private static Type FindType(string name) => assemblies.SelectMany(assembly => assembly.GetTypes()).First(type => type.FullName == name || type.Name == name);

    private static void Fill(object target, XElement element)
    {
        foreach (XElement child in element.Elements())
        {
            FieldInfo field = target.GetType().GetField(child.Name.LocalName);
            field?.SetValue(target, Parse(field.FieldType, child));
        }
    }

    private static object Parse(Type type, XElement element)
    {
        if (typeof(Def).IsAssignableFrom(type))
        {
            return defs.First(def => type.IsInstanceOfType(def) && def.defName == element.Value);
        }
        if (type == typeof(Type))
        {
            return FindType(element.Value);
        }
        if (type.IsPrimitive || type == typeof(string))
        {
            return Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture);
        }
        object value = Activator.CreateInstance(type);
        Fill(value, element);
        foreach (XElement item in element.Elements("li"))
        {
            ((IList)value).Add(Parse(type.GetGenericArguments()[0], item));
        }
        return value;
    }
}

/// <summary>Exposes a job driver to a dictionary: a label already in it is loaded, any other saved.</summary>
public static class Scribe_Values
{
    private static Dictionary<string, object> data;

    public static Dictionary<string, object> Expose(JobDriver driver, Dictionary<string, object> saved = null)
    {
        data = saved ?? new();
        driver.ExposeData();
        return data;
    }

    public static void Look<T>(ref T value, string label)
    {
        // The game picks saving or loading from the scribe's mode, not from whether the label is
        // already present.
        if (data.ContainsKey(label))
        {
            value = (T)data[label];
        }
        else
        {
            data[label] = value;
        }
    }
}

public static class Scribe_Defs
{
    public static void Look<T>(ref T value, string label) where T : Def
    {
        string defName = value?.defName;
        Scribe_Values.Look(ref defName, label);
        value = DefDatabase<T>.GetNamed(defName);
    }
}
