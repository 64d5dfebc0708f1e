/*
 * Works out which material a repair uses and how much, scaled by the share of missing hit points,
 * and counts or destroys matching stacks on the pawn's map. A stack counts only when it is not
 * forbidden to the pawn and the pawn can reserve and reach it; the availability check and the
 * consumption use the same filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;
using RimWorld;

namespace ProportionalRepairBench
{
    /// <summary>
    /// Shared math + inventory logic for proportional repair jobs.
    /// </summary>
    public static class RepairUtility
    {
        /// <summary>
        /// Lower bound for the work amount of a repair.
        /// </summary>
        public const float MinimumWorkAmount = 10f;

        /// <summary>
        /// Determines which stuff/material should fuel the repair.
        /// </summary>
        public static ThingDef GetMaterialDef(Thing target)
        {
            // Apparel uses its own stuff, or Cloth when it has none; every other item uses Steel.
            if (target.def.IsApparel)
            {
                return target.Stuff ?? ThingDefOf.Cloth;
            }
            return ThingDefOf.Steel;
        }

        /// <summary>
        /// Amount of material required to restore the remaining HP percentage.
        /// </summary>
        public static int GetMaterialCost(Thing target)
        {
            // At 40 of 100 hit points with a base of 50, missing is 0.6 and the cost is ceil(30) =
            // 30; at 99 of 100 with base 20, 0.2 rounds up to 1, and the floor of 1 also applies
            // to an undamaged item.
            int missingHitPoints = target.MaxHitPoints - target.HitPoints;
            int baseCount = GetBaseMaterialCount(target);
            return Math.Max(1, (baseCount * missingHitPoints + target.MaxHitPoints - 1) / target.MaxHitPoints);
        }

        private static int GetBaseMaterialCount(Thing target)
        {
            // The base count comes from the def's stuff cost, else from the costList entry for the
            // repair material, else 30 for apparel and 20 for anything else.
            if (target.def.MadeFromStuff && target.def.costStuffCount > 0)
            {
                return target.def.costStuffCount;
            }

            if (target.def.costList != null)
            {
                // Picks the same material GetMaterialDef returns, so the cost is counted in the
                // units that will be consumed.
                ThingDef preferredDef = GetMaterialDef(target);
                ThingDefCountClass entry = target.def.costList.FirstOrDefault(c => c.thingDef == preferredDef);
                if (entry != null)
                {
                    return entry.count;
                }
            }

            return target.def.IsApparel ? 30 : 20;
        }

        /// <summary>
        /// Checks if the pawn can access enough material on the map.
        /// </summary>
        public static bool HasEnoughMaterial(Pawn pawn, ThingDef materialDef, int count)
        {
            return CountAvailableMaterial(pawn, materialDef) >= count;
        }

        /// <summary>
        /// Consumes material (destroying the stack portion) if pawn can reach it.
        /// </summary>
        public static bool TryConsumeMaterial(Pawn pawn, ThingDef materialDef, int count)
        {
            int remaining = count;
            // Nothing is taken when the total falls short; the stacks are copied to a list before
            // splitting and destroying them.
            if (!HasEnoughMaterial(pawn, materialDef, count))
            {
                return false;
            }
            foreach (Thing thing in AvailableMaterialStacks(pawn, materialDef).ToList())
            {
                int take = Math.Min(remaining, thing.stackCount);
                thing.SplitOff(take).Destroy(DestroyMode.Vanish);
                remaining -= take;
                if (remaining <= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static int CountAvailableMaterial(Pawn pawn, ThingDef materialDef)
        {
            return AvailableMaterialStacks(pawn, materialDef).Sum(t => t.stackCount);
        }

        private static IEnumerable<Thing> AvailableMaterialStacks(Pawn pawn, ThingDef materialDef)
        {
            return pawn.Map.listerThings.ThingsOfDef(materialDef)
                .Where(t => !t.IsForbidden(pawn) && pawn.CanReserveAndReach(t, PathEndMode.ClosestTouch, Danger.Some));
        }
    }
}
