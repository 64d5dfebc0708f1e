/*
 * Uses vanilla bill work-finding and, when the result is a DoBill job whose recipe worker is a
 * RecipeWorkerWithJob, returns a job of that worker's def carrying over the bench, ingredient
 * queue, counts, haul mode and bill.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace ProportionalRepairBench
{
    /// <summary>
    /// Rewrites vanilla DoBill jobs for recipes with a job-bearing worker into that job.
    /// </summary>
    public class WorkGiver_DoBill : RimWorld.WorkGiver_DoBill
    {
        public override Job JobOnThing(Pawn pawn, Thing thing, bool forced = false)
        {
            Job job = base.JobOnThing(pawn, thing, forced);
            if (job != null && job.def == JobDefOf.DoBill && job.RecipeDef.Worker is RecipeWorkerWithJob recipeWorker)
            {
                // Only these fields carry over; anything else the base job set, such as target C
                // or count, is not kept.
                return new Job(recipeWorker.Job, job.targetA)
                {
                    targetQueueB = job.targetQueueB,
                    countQueue = job.countQueue,
                    haulMode = job.haulMode,
                    bill = job.bill
                };
            }
            return job;
        }
    }
}
