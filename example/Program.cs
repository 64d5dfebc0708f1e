/*
 * Does the game's part on the stand-in: loads the mod, sets up a bench, stockpile, pawn, damaged
 * item, material and repair bill, runs the job the mod's work giver finds and prints the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace ProportionalRepairBench;

/// <summary>A map set up for one repair bill, and the run of its job.</summary>
public class RepairScene
{
    public static readonly string ModName;
    public Map map = new();
    public Pawn pawn = new();
    public Building_WorkTable bench;
    public Thing item;
    public ThingDef material;
    public Bill bill;
    public Dictionary<string, object> saved, loaded;

    static RepairScene() => ModName = PlayDataLoader.LoadMod(AppContext.BaseDirectory + "../../../..", typeof(RepairBootstrap).Assembly);

    public RepairScene(string kind, int hitPoints, int materialCount, string storeMode = "BestStockpile")
    {
        bool apparel = kind == "apparel";
        material = apparel ? ThingDefOf.Cloth : ThingDefOf.Steel;
        map.slotGroups.Add(new SlotGroup { cells = { new IntVec3(12, 0) } });
        pawn.SpawnSetup(map, new IntVec3(0, 0));
        bench = (Building_WorkTable)Spawn(DefDatabase<ThingDef>.GetNamed("PRB_RepairBench"), 1);
        item = Spawn(DefDatabase<ThingDef>.GetNamed(apparel ? "Shirt" : "Rifle"), 1, apparel ? material : null);
        item.HitPoints = hitPoints;
        Spawn(material, materialCount - materialCount / 2);
        Spawn(material, materialCount / 2);
        bill = new Bill { recipe = DefDatabase<RecipeDef>.GetNamed(apparel ? "PRB_RepairApparel" : "PRB_RepairWeapon"), storeMode = DefDatabase<BillStoreModeDef>.GetNamed(storeMode), storeGroup = map.slotGroups[0] };
        bench.bills.Add(bill);
    }

    /// <summary>Spawns a stack of the def in row 5, east of the things already there.</summary>
    private Thing Spawn(ThingDef def, int count, ThingDef stuff = null)
    {
        Thing thing = ThingMaker.MakeThing(def, stuff);
        thing.stackCount = count;
        thing.SpawnSetup(map, new IntVec3(map.listerThings.AllThings.Count * 3, 5));
        return thing;
    }

    public List<Thing> Stacks => map.listerThings.ThingsOfDef(material);

    public int MaterialLeft => Stacks.Sum(stack => stack.stackCount);

    public Job FindJob() => DefDatabase<WorkGiverDef>.AllDefs.First(def => def.fixedBillGiverDefs.Contains(bench.def)).Worker.JobOnThing(pawn, bench);

    /// <summary>Ticks the pawn's job to its end; at saveAtTick a driver loaded from what the running one saves takes its place.</summary>
    public JobCondition TickToEnd(int saveAtTick = -1)
    {
        for (int tick = 0; pawn.curJob != null && tick < 1000; tick++)
        {
            if (tick == saveAtTick)
            {
                saved = Scribe_Values.Expose(pawn.curDriver);
                pawn.StartJob(pawn.curJob, saved);
                loaded = Scribe_Values.Expose(pawn.curDriver);
            }
            pawn.JobTrackerTick();
        }
        return pawn.lastJobEndCondition;
    }

    public static void Main(string[] args)
    {
        RepairScene scene = new(args[0], int.Parse(args[1]), int.Parse(args[2]), args.Length > 3 && args[3] != "save" ? args[3] : "BestStockpile");
        Job job = scene.FindJob();
        Console.WriteLine($"Loaded {ModName}; job found: {job?.def.defName ?? "none"}\nHit points before: {scene.item.HitPoints}");
        if (job != null)
        {
            scene.pawn.StartJob(job);
            JobCondition end = scene.TickToEnd(args.Last() == "save" ? (int)scene.bill.recipe.workAmount / 2 : -1);
            IntVec3 cell = scene.item.Position;
            string where = scene.bill.storeGroup.cells.Contains(cell) ? "in the stockpile" : cell == scene.bench.Position ? "at the bench" : cell == scene.pawn.Position ? "beside the pawn" : "where it lay";
            Console.WriteLine($"Saved: {string.Join(" ", scene.saved ?? new())}\nLoaded: {string.Join(" ", scene.loaded ?? new())}\nHit points after: {scene.item.HitPoints}\n{scene.material.LabelCap} left: {scene.MaterialLeft}\nItem at {cell}, {where}\nJob ended: {end}");
        }
        Messages.sent.ForEach(message => Console.WriteLine($"Message: {message}"));
    }
}
