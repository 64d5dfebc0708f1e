/*
 * Rebuilds the two repair recipes at startup so each has a single ingredient slot accepting every
 * apparel or weapon def that uses hit points, which also becomes the recipe's fixed filter.
 */
using System;
using System.Linq;
using RimWorld;
using Verse;

namespace ProportionalRepairBench
{
    /// <summary>
    /// Ensures the repair recipes' ingredient filters are populated on load.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class RepairBootstrap
    {
        static RepairBootstrap()
        {
            ConfigureFilter("PRB_RepairApparel", def => def.useHitPoints && def.IsApparel);
            ConfigureFilter("PRB_RepairWeapon", def => def.useHitPoints && def.IsWeapon);
        }

        private static void ConfigureFilter(string recipeDefName, Func<ThingDef, bool> predicate)
        {
            RecipeDef recipeDef = DefDatabase<RecipeDef>.GetNamed(recipeDefName);
            // Clearing first means any ingredients the recipe def declares are replaced, not added
            // to.
            recipeDef.ingredients.Clear();
            IngredientCount count = new IngredientCount();
            recipeDef.ingredients.Add(count);
            ThingFilter filter = count.filter;
            filter.SetDisallowAll(null, null);
            // Only items between 0% and 99% hit points are accepted, so undamaged items are never
            // offered for repair.
            filter.AllowedHitPointsPercents = new FloatRange(0f, 0.99f);
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefs.Where(predicate))
            {
                filter.SetAllow(def, allow: true);
            }
            // The recipe's fixed filter and the ingredient filter are the same object, so they
            // always allow the same defs.
            recipeDef.fixedIngredientFilter = filter;
        }
    }
}
