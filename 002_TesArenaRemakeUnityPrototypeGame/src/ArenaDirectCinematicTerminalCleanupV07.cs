using System;
using System.Threading;
using System.Threading.Tasks;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Cleans up after a replaced cinematic decode once its task has ended, on whatever thread the
/// task ends on: the task's result and exception are observed, a finished product is taken from
/// the lease and disposed, then the lease and the cancellation source are disposed. onTerminal is
/// called once at the end with the steps that were carried out.
/// </summary>
internal sealed class ArenaDirectCinematicTerminalCleanupV07
{
    private Task? task;
    private IArenaDirectCinematicProviderLeaseRuntimeV07? lease;
    private CancellationTokenSource? cancellation;
    private Exception? exception;
    private readonly Action<ArenaDirectCinematicCleanupStepV07> onTerminal;
    private int armed;
    private int completedSteps;

    public ArenaDirectCinematicTerminalCleanupV07(
        long generation,
        string familyId,
        Task task,
        IArenaDirectCinematicProviderLeaseRuntimeV07? lease,
        CancellationTokenSource? cancellation,
        Action<ArenaDirectCinematicCleanupStepV07> onTerminal)
    {
        Generation = generation;
        FamilyId = familyId ?? "";
        this.task = task ?? throw new ArgumentNullException(nameof(task));
        this.lease = lease;
        this.cancellation = cancellation;
        this.onTerminal = onTerminal ?? throw new ArgumentNullException(nameof(onTerminal));
    }

    public long Generation { get; }
    public string FamilyId { get; }
    public ArenaDirectCinematicCleanupStepV07 CompletedSteps => (ArenaDirectCinematicCleanupStepV07)Volatile.Read(ref completedSteps);

    /// <summary>Starts waiting for the task; a second call does nothing.</summary>
    public void Arm()
    {
        if (Interlocked.Exchange(ref armed, 1) != 0) return;
        task!.ContinueWith(Finish, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void Finish(Task ended)
    {
        var steps = (ArenaDirectCinematicCleanupStepV07)0;
        exception = ended.Exception;
        steps |= ArenaDirectCinematicCleanupStepV07.ObserveTask;
        if (ended.Status == TaskStatus.RanToCompletion && lease != null)
        {
            try
            {
                IArenaDirectCinematicFamilyProductRuntimeV07 product = lease.TakeCompletedProduct();
                steps |= ArenaDirectCinematicCleanupStepV07.TransferWorkerResult;
                product?.Dispose();
                steps |= ArenaDirectCinematicCleanupStepV07.DisposeResultFamily;
            }
            catch (Exception) { }
        }
        try { lease?.Dispose(); } catch (Exception) { }
        lease = null;
        steps |= ArenaDirectCinematicCleanupStepV07.DisposeProviderLease;
        try { cancellation?.Dispose(); } catch (Exception) { }
        cancellation = null;
        steps |= ArenaDirectCinematicCleanupStepV07.DisposeCancellation;
        task = null;
        steps |= ArenaDirectCinematicCleanupStepV07.ReleaseTaskReference;
        exception = null;
        steps |= ArenaDirectCinematicCleanupStepV07.ReleaseExceptionReference;
        Volatile.Write(ref completedSteps, (int)steps);
        onTerminal(steps);
    }
}
