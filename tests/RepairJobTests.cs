/*
 * One test per job, joined as the example joins them, then the rules the jobs rest on.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace ProportionalRepairBench;

/// <summary>Tests of the repair jobs on a RepairScene.</summary>
public class RepairJobTests
{
    /// <summary>
    /// xUnit builds a fresh instance per test, so this runs before each; reading ModName first runs
    /// RepairScene's static constructor, which loads the mod once for the process.
    /// </summary>
    public RepairJobTests() => Assert.Equal("Proportional Repair Bench", RepairScene.ModName);

    private static Thing Make(string defName, int hitPoints, ThingDef stuff = null)
    {
        // A null defName makes a bare def outside the database, with 100 maximum hit points,
        // marked apparel only when a stuff is given.
        Thing thing = ThingMaker.MakeThing(defName == null ? new ThingDef { apparel = stuff != null } : DefDatabase<ThingDef>.GetNamed(defName), stuff);
        thing.HitPoints = hitPoints;
        return thing;
    }

    private static RepairScene Run(int materialCount, int saveAtTick = -1, JobCondition end = JobCondition.Succeeded)
    {
        RepairScene scene = new("weapon", 40, materialCount);
        scene.pawn.StartJob(scene.FindJob());
        Assert.Equal(end, scene.TickToEnd(saveAtTick));
        return scene;
    }

    [Fact]
    public void LoadingBuildsTheRepairFilters()
    {
        ThingFilter weapon = DefDatabase<RecipeDef>.GetNamed("PRB_RepairWeapon").ingredients.Single().filter;
        ThingFilter apparel = DefDatabase<RecipeDef>.GetNamed("PRB_RepairApparel").fixedIngredientFilter;
        Assert.Same(weapon, DefDatabase<RecipeDef>.GetNamed("PRB_RepairWeapon").fixedIngredientFilter);
        // A damaged rifle passes the weapon filter, a whole one or a shirt does not; the apparel
        // filter takes the damaged shirt only.
        Assert.Equal(new[] { true, false, false, true, false }, new[] { weapon.Allows(Make("Rifle", 40)), weapon.Allows(Make("Rifle", 100)), weapon.Allows(Make("Shirt", 40)), apparel.Allows(Make("Shirt", 40)), apparel.Allows(Make("Rifle", 40)) });
    }

    [Fact]
    public void GiverGivesRepairJobsAndPassesOtherBills()
    {
        RepairScene scene = new("weapon", 40, 100);
        Job job = scene.FindJob();
        // The count is 1 because the rifle is a single-item stack.
        Assert.Equal(("PRB_Repair", scene.bench, scene.item, 1, HaulMode.ToCellNonStorage, scene.bill), (job.def.defName, job.targetA.Thing, job.targetQueueB.Single().Thing, job.countQueue.Single(), job.haulMode, job.bill));
        // The new bill shares the repair filter, so the base giver finds the rifle for it first; a
        // recipe that is not a repair then gets the plain DoBill job.
        scene.bench.bills.Insert(0, new Bill { recipe = new() { fixedIngredientFilter = scene.bill.recipe.fixedIngredientFilter } });
        Assert.Same(JobDefOf.DoBill, scene.FindJob().def);
    }

    [Fact]
    public void RepairTakesMaterialInProportion()
    {
        RepairScene scene = Run(100);
        // The rifle at 40 of 100 hit points is made whole for 30 of the 100 steel, in one
        // iteration.
        Assert.Equal((100, 70, 1), (scene.item.HitPoints, scene.MaterialLeft, scene.bill.iterationsCompleted));
    }

    [Fact]
    public void TooLittleMaterialRefusesTheRepair()
    {
        // 29 steel is one short of the 30 the same rifle needs, so the job ends with nothing used.
        RepairScene scene = Run(29, end: JobCondition.Incompletable);
        Assert.Equal("Not enough material to repair: needs 30 Steel.", Messages.sent.Last());
        Assert.Equal((40, 29), (scene.item.HitPoints, scene.MaterialLeft));
    }

    [Theory]
    [InlineData("DropOnFloor", 3, 4)]
    [InlineData("BestStockpile", 12, 0)]
    [InlineData("SpecificStockpile", 20, 20)]
    public void RepairedItemIsStoredPerTheBill(string storeMode, int x, int z)
    {
        RepairScene scene = new("apparel", 30, 50, storeMode);
        scene.bill.storeGroup = new SlotGroup { cells = { new IntVec3(20, 20) } };
        scene.pawn.StartJob(scene.FindJob());
        Assert.Equal(JobCondition.Succeeded, scene.TickToEnd());
        // (3, 4) is the bench's interaction cell: the pawn spawns first, so the bench lands at x
        // 1×3 in row 5; (12, 0) is the map's stockpile and (20, 20) the bill's own group.
        Assert.Equal((new IntVec3(x, z), true), (scene.item.Position, scene.item.Spawned));
    }

    [Fact]
    public void MaterialAndCostFollowTheItem()
    {
        Assert.Equal(new[] { ThingDefOf.Steel, ThingDefOf.Cloth, ThingDefOf.Steel }, new[] { Make("Shirt", 30, ThingDefOf.Steel), Make("Shirt", 30), Make("Rifle", 30) }.Select(RepairUtility.GetMaterialDef));
        // Rifles at 99 and 100 hit points both cost 1, so even a whole item is charged one unit.
        Assert.Equal(new[] { 28, 35, 1, 1, 15, 10 }, new[] { Make("Shirt", 30, ThingDefOf.Cloth), Make("Rifle", 30), Make("Rifle", 99), Make("Rifle", 100), Make(null, 50, ThingDefOf.Cloth), Make(null, 50) }.Select(RepairUtility.GetMaterialCost));
    }

    [Fact]
    public void OnlyFreeReachableStacksCount()
    {
        RepairScene scene = new("weapon", 40, 40);
        // The 40 steel lies in two stacks of 20: one held by another pawn, the other forbidden,
        // then unreachable, so not even one unit is usable.
        scene.map.reservations[scene.Stacks[1]] = new Pawn();
        scene.Stacks[0].forbidden = true;
        Assert.False(RepairUtility.HasEnoughMaterial(scene.pawn, ThingDefOf.Steel, 1));
        scene.Stacks[0].forbidden = false;
        scene.Stacks[0].unreachable = true;
        Assert.False(RepairUtility.HasEnoughMaterial(scene.pawn, ThingDefOf.Steel, 1));
    }

    [Theory, InlineData(0), InlineData(1), InlineData(2), InlineData(3), InlineData(4)]
    public void RepairEndsWhenItCannotGoOn(int change)
    {
        RepairScene scene = new("weapon", 40, 40);
        scene.pawn.StartJob(scene.FindJob());
        // Each change breaks one thing the job needs: a forbidden stack, a destroyed rifle or
        // bench, a suspended or deleted bill; the job must end with nothing spent.
        new System.Action[] { () => scene.Stacks[0].forbidden = true, () => scene.item.Destroy(DestroyMode.Vanish), () => scene.bench.Destroy(DestroyMode.Vanish), () => scene.bill.suspended = true, () => scene.bill.DeletedOrDereferenced = true }[change]();
        Assert.Equal(JobCondition.Incompletable, scene.TickToEnd());
        Assert.Equal((40, 40), (scene.item.HitPoints, scene.MaterialLeft));
    }

    [Fact]
    public void SavedRepairGoesOnInALoadedDriver()
    {
        // Work speed is a shared static default, so it is set back to 1 before the asserts; at
        // double speed the work left saved at tick 25 is 50.
        StatDefOf.WorkSpeedGlobal.defaultBaseValue = 2f;
        RepairScene scene = Run(100, 25);
        StatDefOf.WorkSpeedGlobal.defaultBaseValue = 1f;
        Assert.Equal(new object[] { 50f, "Steel", 30 }, new[] { "repairWorkLeft", "materialDef", "materialCost" }.Select(key => scene.saved[key]));
        // Equal dictionaries show the loaded driver writes back what it was given, the material as
        // a def name.
        Assert.Equal(scene.saved, scene.loaded);
        Assert.Equal((100, 70), (scene.item.HitPoints, scene.MaterialLeft));
    }
}
