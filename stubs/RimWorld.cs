/*
 * Stand-in for the game's RimWorld assembly: not the game, only what the mod uses. PlayDataLoader
 * fills each DefOf field with the def of its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;

namespace RimWorld;

public static class JobDefOf
{
    public static JobDef DoBill;
}

public static class ThingDefOf
{
    public static ThingDef Steel;
    public static ThingDef Cloth;
}

public static class BillStoreModeDefOf
{
    public static BillStoreModeDef DropOnFloor;
    public static BillStoreModeDef BestStockpile;
    public static BillStoreModeDef SpecificStockpile;
}

public static class StatDefOf
{
    public static StatDef WorkSpeedGlobal;
}

public static class MessageTypeDefOf
{
    public static MessageTypeDef RejectInput;
}

public class StatDef : Def
{
    public float defaultBaseValue = 1f;
}

public class BillStoreModeDef : Def
{
}

public enum StoragePriority { Unstored }

public class WorkGiverDef : Def
{
    public Type giverClass;
    public List<ThingDef> fixedBillGiverDefs;
    private WorkGiver_DoBill worker;

    public WorkGiver_DoBill Worker => worker ??= (WorkGiver_DoBill)Activator.CreateInstance(giverClass);
}

public class WorkGiver_DoBill
{
    /// <summary>A DoBill job for the first bill allowing a thing the pawn may take.</summary>
    public virtual Job JobOnThing(Pawn pawn, Thing thing, bool forced = false)
    {
        // Unlike the game's giver, this stub ignores forced, skips bill checks such as
        // ShouldDoNow, and takes the first allowed thing on the map, not the nearest.
        if (!(thing is Building_WorkTable bench) || !bench.CurrentlyUsableForBills() || !pawn.CanReserve(bench))
        {
            return null;
        }
        foreach (Bill bill in bench.bills.Where(bill => !bill.suspended))
        {
            Thing ingredient = pawn.Map.listerThings.AllThings.FirstOrDefault(item => bill.recipe.fixedIngredientFilter.Allows(item) && !item.IsForbidden(pawn) && pawn.CanReserveAndReach(item, PathEndMode.ClosestTouch, Danger.Some));
            if (ingredient != null)
            {
                return new Job(JobDefOf.DoBill, bench)
                {
                    targetQueueB = new() { ingredient },
                    countQueue = new() { ingredient.stackCount },
                    haulMode = HaulMode.ToCellNonStorage,
                    bill = bill
                };
            }
        }
        return null;
    }
}

public class Bill
{
    public RecipeDef recipe;
    public BillStoreModeDef storeMode;
    public SlotGroup storeGroup;
    public bool suspended;
    public bool DeletedOrDereferenced;
    public int iterationsCompleted;

    public BillStoreModeDef GetStoreMode() => storeMode;

    public SlotGroup GetSlotGroup() => storeGroup;

    public void Notify_DoBillStarted(Pawn billDoer)
    {
    }

    public void Notify_IterationCompleted(Pawn billDoer, List<Thing> ingredients) => iterationsCompleted++;
}

public interface IBillGiver
{
    bool CurrentlyUsableForBills();
}

public class Building_WorkTable : Building, IBillGiver
{
    public List<Bill> bills = new();

    /// <summary>
    /// The game also checks power, fuel and breakdown comps; this stub only asks that the bench be
    /// spawned.
    /// </summary>
    public bool CurrentlyUsableForBills() => Spawned;

    public void UsedThisTick()
    {
    }
}

public class Building_WorkTableAutonomous : Building_WorkTable
{
}

/// <summary>Finds a free cell the carrier can reserve in the stockpiles.</summary>
public static class StoreUtility
{
    public static bool TryFindBestBetterStoreCellFor(Thing t, Pawn carrier, Map map, StoragePriority currentPriority, object faction, out IntVec3 foundCell) => TryFindCellIn(map.slotGroups, carrier, out foundCell);

    public static bool TryFindBestBetterStoreCellForIn(Thing t, Pawn carrier, Map map, StoragePriority currentPriority, object faction, SlotGroup slotGroup, out IntVec3 foundCell) => TryFindCellIn(new[] { slotGroup }, carrier, out foundCell);

    private static bool TryFindCellIn(IEnumerable<SlotGroup> slotGroups, Pawn carrier, out IntVec3 foundCell)
    {
        // The game ranks cells by priority and distance; this takes the first free one in list
        // order.
        foundCell = slotGroups.SelectMany(group => group?.cells ?? new()).Where(cell => carrier.Map.IsCellFreeForItem(cell) && carrier.CanReserve(cell)).DefaultIfEmpty(IntVec3.Invalid).First();
        return foundCell.IsValid;
    }
}
