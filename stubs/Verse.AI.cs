/*
 * Stand-in for the game's job system (Verse.AI): not the game. Toils move the pawn straight to
 * their cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse.AI;

public enum JobCondition { None, Ongoing, Succeeded, Incompletable }

public enum HaulMode { Undefined, ToCellNonStorage }

public enum ToilCompleteMode { Instant, Never }

public class Job
{
    public JobDef def;
    private readonly LocalTargetInfo[] targets = new LocalTargetInfo[4];
    public List<LocalTargetInfo> targetQueueB;
    public List<int> countQueue;
    public HaulMode haulMode;
    public Bill bill;
    public int count;
    public List<Thing> placedThings = new();

    public Job(JobDef def, LocalTargetInfo targetA)
    {
        this.def = def;
        targets[(int)TargetIndex.A] = targetA;
    }

    public LocalTargetInfo targetA => targets[(int)TargetIndex.A];

    public RecipeDef RecipeDef => bill?.recipe;

    public LocalTargetInfo GetTarget(TargetIndex ind) => targets[(int)ind];

    public void SetTarget(TargetIndex ind, LocalTargetInfo target) => targets[(int)ind] = target;

    /// <summary>
    /// Returns queue B whatever the index, where the game returns the queue of the given index.
    /// </summary>
    public List<LocalTargetInfo> GetTargetQueue(TargetIndex ind) => targetQueueB;
}

public class Toil
{
    public Pawn actor;
    public Action initAction;
    public Action tickAction;
    public ToilCompleteMode defaultCompleteMode;
    public List<Func<JobCondition>> endConditions = new();

    internal static Func<JobCondition> Fails(Func<bool> condition) => () => condition() ? JobCondition.Incompletable : JobCondition.Ongoing;

    public Toil FailOn(Func<bool> condition)
    {
        endConditions.Add(Fails(condition));
        return this;
    }

    public Toil FailOnDespawnedNullOrForbiddenPlacedThings(TargetIndex ind) => FailOn(() => actor.CurJob.placedThings.Any(thing => !thing.Spawned || thing.IsForbidden(actor)));

    /// <summary>
    /// These return the toil unchanged; in the game they attach an effecter, a sound and a progress
    /// bar.
    /// </summary>
    public Toil WithEffect(Func<EffecterDef> effecter, TargetIndex ind) => this;

    public Toil PlaySustainerOrSound(Func<SoundDef> sound) => this;

    public Toil WithProgressBar(TargetIndex ind, Func<float> progress) => this;
}

public static class ToilMaker
{
    public static Toil MakeToil(string debugName) => new();

    internal static Toil MakeToil(Action<Pawn, Job> init)
    {
        Toil toil = new();
        toil.initAction = () => init(toil.actor, toil.actor.CurJob);
        return toil;
    }
}

public abstract class JobDriver
{
    public Pawn pawn;
    public Job job;
    private List<Toil> toils;
    private int curToilIndex = -1;
    private readonly List<Func<JobCondition>> endConditions = new();

    protected abstract IEnumerable<Toil> MakeNewToils();

    public Pawn GetActor() => pawn;

    public void AddEndCondition(Func<JobCondition> condition) => endConditions.Add(condition);

    public void FailOn(Func<bool> condition) => AddEndCondition(Toil.Fails(condition));

    /// <summary>
    /// Empty here; in the game it adds a fail condition for a burning target.
    /// </summary>
    public void FailOnBurningImmobile(TargetIndex ind)
    {
    }

    /// <summary>
    /// The game's driver saves more than the toil index, such as the ticks left in the toil.
    /// </summary>
    public virtual void ExposeData() => Scribe_Values.Look(ref curToilIndex, "curToilIndex");

    internal void SetupToils()
    {
        toils = MakeNewToils().ToList();
        toils.ForEach(toil => toil.actor = pawn);
    }

    public void ReadyForNextToil() => StartToil(curToilIndex + 1);

    public void JumpToToil(Toil toil) => StartToil(toils.IndexOf(toil));

    /// <summary>Runs the init action; an instant toil goes on unless it ended or jumped.</summary>
    private void StartToil(int index)
    {
        curToilIndex = index;
        if (index == toils.Count)
        {
            pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
            return;
        }
        toils[index].initAction?.Invoke();
        if (pawn.jobs.curDriver == this && curToilIndex == index && toils[index].defaultCompleteMode == ToilCompleteMode.Instant)
        {
            StartToil(index + 1);
        }
    }

    internal void DriverTick()
    {
        JobCondition end = endConditions.Concat(toils[curToilIndex].endConditions).Select(condition => condition()).FirstOrDefault(result => result != JobCondition.Ongoing);
        if (end != JobCondition.None)
        {
            pawn.jobs.EndCurrentJob(end);
            return;
        }
        toils[curToilIndex].tickAction?.Invoke();
    }
}

public abstract class JobDriver_DoBill : JobDriver
{
    public IBillGiver BillGiver => job.GetTarget(TargetIndex.A).Thing as IBillGiver;

    /// <summary>One toil placing each queued thing by the bill giver.</summary>
    protected IEnumerable<Toil> CollectIngredientsToils(TargetIndex ingredientInd, TargetIndex billGiverInd, TargetIndex ingredientPlaceCellInd, bool subtractNumTakenFromJobCount, bool placeInsteadOfIngredients, bool isAutonomousWorkTable)
    {
        // One instant toil moves each ingredient to the bench, where the game builds separate
        // reserve, goto, carry and place toils; the three bool flags are ignored.
        yield return ToilMaker.MakeToil((actor, curJob) =>
        {
            Thing billGiver = curJob.GetTarget(billGiverInd).Thing;
            List<LocalTargetInfo> queue = curJob.GetTargetQueue(ingredientInd);
            for (int i = 0; i < queue.Count; i++)
            {
                actor.carryTracker.TryStartCarry(queue[i].Thing, curJob.countQueue[i], reserve: false);
                curJob.SetTarget(ingredientInd, actor.carryTracker.CarriedThing);
                curJob.placedThings.Add(actor.carryTracker.CarriedThing);
                curJob.SetTarget(ingredientPlaceCellInd, billGiver.Position);
                actor.carryTracker.TryDropCarriedThing(billGiver.Position, ThingPlaceMode.Near, out _);
            }
            queue.Clear();
        });
    }
}

public static class Toils_Reserve
{
    public static Toil Reserve(TargetIndex ind) => ReserveAll(job => new[] { job.GetTarget(ind) });

    public static Toil ReserveQueue(TargetIndex ind) => ReserveAll(job => job.GetTargetQueue(ind));

    public static Toil Release(TargetIndex ind) => ToilMaker.MakeToil((actor, job) => _ = actor.CanReserve(job.GetTarget(ind)) && actor.Map.reservations.Remove(job.GetTarget(ind)));

    private static Toil ReserveAll(Func<Job, IEnumerable<LocalTargetInfo>> targets)
    {
        return ToilMaker.MakeToil((actor, job) =>
        {
            if (!targets(job).All(actor.Reserve))
            {
                actor.jobs.EndCurrentJob(JobCondition.Incompletable);
            }
        });
    }
}

public static class Toils_Goto
{
    public static Toil GotoThing(TargetIndex ind, PathEndMode peMode) => ToilMaker.MakeToil((actor, job) => actor.Position = peMode == PathEndMode.InteractionCell ? job.GetTarget(ind).Thing.InteractionCell : job.GetTarget(ind).Cell);
}

public static class Toils_Jump
{
    public static Toil JumpIf(Toil jumpTarget, Func<bool> condition)
    {
        return ToilMaker.MakeToil((actor, job) =>
        {
            if (condition())
            {
                actor.jobs.curDriver.JumpToToil(jumpTarget);
            }
        });
    }
}

public static class Toils_Haul
{
    public static Toil CarryHauledThingToCell(TargetIndex squareIndex, PathEndMode peMode) => ToilMaker.MakeToil((actor, job) => actor.Position = job.GetTarget(squareIndex).Cell);

    /// <summary>Puts the carried thing on the cell; when an item lies there, the job ends.</summary>
    public static Toil PlaceHauledThingInCell(TargetIndex cellInd, Toil nextToilOnPlaceFailOrIncomplete, bool storageMode)
    {
        return ToilMaker.MakeToil((actor, job) =>
        {
            // The game jumps to nextToilOnPlaceFailOrIncomplete when placing fails; this stub
            // ignores that argument and storageMode and ends the job instead.
            if (!actor.carryTracker.TryDropCarriedThing(job.GetTarget(cellInd).Cell, ThingPlaceMode.Direct, out _))
            {
                actor.jobs.EndCurrentJob(JobCondition.Incompletable);
            }
        });
    }
}

public static class ToilFailConditions
{
    public static Toil FailOnCannotTouch(this Toil toil, TargetIndex ind, PathEndMode peMode) => toil.FailOn(() => toil.actor.CurJob.GetTarget(ind).Thing.unreachable);
}
