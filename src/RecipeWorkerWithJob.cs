/*
 * Abstract recipe worker that names a job def; WorkGiver_DoBill swaps a vanilla DoBill job for
 * this job whenever the recipe's worker derives from it. The repair subclass looks up PRB_Repair
 * by name each time Job is read.
 */
using RimWorld;
using Verse;

namespace ProportionalRepairBench
{
    /// <summary>
    /// Simple base worker that lets a recipe proxy to an alternative job while still surfacing through the bill UI.
    /// </summary>
    public abstract class RecipeWorkerWithJob : RecipeWorker
    {
        /// <summary>
        /// Job def that should be delivered when this recipe is used.
        /// </summary>
        public abstract JobDef Job { get; }
    }

    /// <summary>
    /// Worker whose recipes are carried out by the PRB_Repair job.
    /// </summary>
    public class RecipeWorkerWithJob_Repair : RecipeWorkerWithJob
    {
        public override JobDef Job => DefDatabase<JobDef>.GetNamed("PRB_Repair");
    }
}
