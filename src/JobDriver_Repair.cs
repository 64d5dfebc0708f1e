/*
 * Repairs the item in target B at a workbench. On start it fixes the work amount, material type
 * and material cost from the item's current damage, and ends the job when the map lacks enough
 * reachable material. Each tick it subtracts the pawn's work speed; when work reaches zero
 * it takes the material, sets B to full hit points, reports the iteration to the bill and moves on
 * to Store. The three fields are saved with the job.
 */
using System;
using System.Collections.Generic;
using Verse;
using Verse.AI;
using RimWorld;
using UnityEngine;

namespace ProportionalRepairBench
{
    /// <summary>
    /// DoBill-derived toil that repairs HP instead of completing a new product.
    /// </summary>
    public class JobDriver_Repair : JobDriver_DoBill
    {
        private float repairWorkLeft;
        private ThingDef materialDef;
        private int materialCost;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref repairWorkLeft, "repairWorkLeft");
            Scribe_Defs.Look(ref materialDef, "materialDef");
            Scribe_Values.Look(ref materialCost, "materialCost");
        }

        protected override Toil DoBill()
        {
            Toil toil = ToilMaker.MakeToil("RepairEquipment");
            toil.initAction = delegate
            {
                Thing target = job.GetTarget(TargetIndex.B).Thing;
                // Work is the recipe's workAmount but never below 10; a recipe with 0 work still
                // needs 10, and the progress bar uses the same formula.
                repairWorkLeft = Math.Max(job.bill.recipe.workAmount, RepairUtility.MinimumWorkAmount);
                materialDef = RepairUtility.GetMaterialDef(target);
                materialCost = RepairUtility.GetMaterialCost(target);
                // Material is only counted here; it is taken when the work finishes, where
                // TryConsumeMaterial checks availability again.
                if (!RepairUtility.HasEnoughMaterial(pawn, materialDef, materialCost))
                {
                    Messages.Message("PRB_MissingMaterials".Translate(materialCost, materialDef.LabelCap), MessageTypeDefOf.RejectInput, historical: false);
                    pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
                }
            };
            toil.tickAction = delegate
            {
                Thing target = job.GetTarget(TargetIndex.B).Thing;
                if (target == null || target.Destroyed)
                {
                    pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
                    return;
                }
                if (!(job.GetTarget(TargetIndex.A).Thing is Building_WorkTable table) || !table.CurrentlyUsableForBills())
                {
                    pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
                    return;
                }
                table.UsedThisTick();
                // With a work speed of 1 and 10 work, the repair finishes on the tenth tick.
                repairWorkLeft -= pawn.GetStatValue(StatDefOf.WorkSpeedGlobal);
                pawn.GainComfortFromCellIfPossible();
                if (repairWorkLeft > 0f)
                {
                    return;
                }
                // Material is consumed only once the work is done; if too little can be reached,
                // the item keeps its damage and the job ends.
                if (!RepairUtility.TryConsumeMaterial(pawn, materialDef, materialCost))
                {
                    Messages.Message("PRB_MissingMaterials".Translate(materialCost, materialDef.LabelCap), MessageTypeDefOf.RejectInput, historical: false);
                    pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
                    return;
                }
                target.HitPoints = target.MaxHitPoints;
                job.bill.Notify_IterationCompleted(pawn, new List<Thing> { target });
                ReadyForNextToil();
            };
            // The toil never finishes by itself; only ReadyForNextToil or EndCurrentJob move past
            // it.
            toil.defaultCompleteMode = ToilCompleteMode.Never;
            toil.WithEffect(() => job.bill.recipe.effectWorking, TargetIndex.A);
            toil.PlaySustainerOrSound(() => toil.actor.CurJob.bill.recipe.soundWorking);
            toil.WithProgressBar(TargetIndex.A, delegate
            {
                float effectiveWork = Math.Max(job.bill.recipe.workAmount, RepairUtility.MinimumWorkAmount);
                // 25 work left out of 100 gives 1 - 0.25 = 0.75 progress; the clamp keeps the bar
                // between 0 and 1.
                return 1f - Mathf.Clamp01(repairWorkLeft / effectiveWork);
            });
            toil.FailOn(() => job.bill.suspended || job.bill.DeletedOrDereferenced);
            return toil;
        }
    }
}
