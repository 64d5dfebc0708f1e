/*
 * Abstract job driver that runs a bill as a fixed toil sequence: reserve the bench (A) and the
 * queued items (B), notify the bill, gather the items to the bench unless the queue is empty, then
 * run the subclass's DoBill toil at the interaction cell. Afterwards Store either picks a storage
 * cell into target C for the haul toils, or drops the item beside the pawn and ends the job early.
 * Reservations on B, C and A are released last. The job stops if the bench burns, if a building
 * bench despawns, or if its bill is deleted or the bench becomes unusable.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;
using RimWorld;

namespace ProportionalRepairBench
{
    /// <summary>
    /// Copy of vanilla DoBill job driver so repair jobs can reuse bill semantics without touching RimWorld binaries.
    /// </summary>
    public abstract class JobDriver_DoBill : Verse.AI.JobDriver_DoBill
    {
        /// <summary>
        /// Working toil run at the bench between ingredient collection and Store; Store reads the
        /// finished item from target B, so this toil must leave that target in place.
        /// </summary>
        protected abstract Toil DoBill();

        private Toil Store()
        {
            Toil toil = new Toil();
            // With DropOnFloor, or when no stockpile cell is found, the pawn drops B near itself
            // and the job ends as Succeeded here, so the haul toils after Store never run.
            toil.initAction = delegate
            {
                Thing thing = job.GetTarget(TargetIndex.B).Thing;
                if (job.bill.GetStoreMode() != BillStoreModeDefOf.DropOnFloor)
                {
                    IntVec3 dropCell = IntVec3.Invalid;
                    if (job.bill.GetStoreMode() == BillStoreModeDefOf.BestStockpile)
                    {
                        StoreUtility.TryFindBestBetterStoreCellFor(thing, pawn, pawn.Map, StoragePriority.Unstored, pawn.Faction, out dropCell);
                    }
                    else if (job.bill.GetStoreMode() == BillStoreModeDefOf.SpecificStockpile)
                    {
                        StoreUtility.TryFindBestBetterStoreCellForIn(thing, pawn, pawn.Map, StoragePriority.Unstored, pawn.Faction, job.bill.GetSlotGroup(), out dropCell);
                    }
                    // dropCell stays Invalid for any store mode other than the two stockpile
                    // modes, which falls through to the drop path.
                    if (dropCell.IsValid)
                    {
                        pawn.carryTracker.TryStartCarry(thing, thing.stackCount, reserve: true);
                        job.SetTarget(TargetIndex.C, dropCell);
                        job.count = 99999;
                        return;
                    }
                }
                pawn.carryTracker.TryStartCarry(thing, thing.stackCount, reserve: true);
                pawn.carryTracker.TryDropCarriedThing(pawn.Position, ThingPlaceMode.Near, out _);
                pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
            };
            return toil;
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // Only buildings are checked for being spawned, so a bill giver that is not a Building
            // never ends the job through this condition.
            AddEndCondition(delegate
            {
                Thing thing = GetActor().jobs.curJob.GetTarget(TargetIndex.A).Thing;
                if (thing is Building && !thing.Spawned)
                {
                    return JobCondition.Incompletable;
                }
                return JobCondition.Ongoing;
            });
            this.FailOnBurningImmobile(TargetIndex.A);
            this.FailOn(() => job.GetTarget(TargetIndex.A).Thing is IBillGiver billGiver && (job.bill.DeletedOrDereferenced || !billGiver.CurrentlyUsableForBills()));
            yield return Toils_Reserve.Reserve(TargetIndex.A);
            yield return Toils_Reserve.ReserveQueue(TargetIndex.B);
            Toil gotoBillGiver = Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell);
            Toil notifyStarted = ToilMaker.MakeToil("NotifyBillStarted");
            notifyStarted.initAction = delegate
            {
                job.bill.Notify_DoBillStarted(pawn);
            };
            yield return notifyStarted;
            // When queue B is empty nothing needs fetching, so control jumps past the collection
            // toils straight to the bench.
            yield return Toils_Jump.JumpIf(gotoBillGiver, () => job.GetTargetQueue(TargetIndex.B).NullOrEmpty());
            // Collected items are placed at the bench rather than used as ingredients, and the job
            // count is left unchanged; the last flag is true only when the bench is a
            // Building_WorkTableAutonomous.
            foreach (Toil toil in CollectIngredientsToils(TargetIndex.B, TargetIndex.A, TargetIndex.C, subtractNumTakenFromJobCount: false, placeInsteadOfIngredients: true, BillGiver is Building_WorkTableAutonomous))
            {
                yield return toil;
            }
            yield return gotoBillGiver;
            // The work toil fails if the pawn cannot touch the bench from its interaction cell, or
            // if items placed at A despawn or become forbidden.
            yield return DoBill().FailOnDespawnedNullOrForbiddenPlacedThings(TargetIndex.A).FailOnCannotTouch(TargetIndex.A, PathEndMode.InteractionCell);
            yield return Store();
            // Reached only when Store set a valid cell in C, because every other path already
            // ended the job.
            yield return Toils_Reserve.Reserve(TargetIndex.C);
            yield return Toils_Haul.CarryHauledThingToCell(TargetIndex.C, PathEndMode.ClosestTouch);
            yield return Toils_Haul.PlaceHauledThingInCell(TargetIndex.C, null, storageMode: false);
            yield return Toils_Reserve.Release(TargetIndex.B);
            yield return Toils_Reserve.Release(TargetIndex.C);
            yield return Toils_Reserve.Release(TargetIndex.A);
        }
    }
}
