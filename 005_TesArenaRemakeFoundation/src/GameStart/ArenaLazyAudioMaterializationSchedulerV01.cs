using System;
using System.Threading;
using System.Threading.Tasks;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Runs lazy audio loads off the caller's thread, one at a time, so a frame never waits on a
/// clip being materialized. A load cancelled before it starts never runs.
/// </summary>
public static class ArenaLazyAudioMaterializationSchedulerV01
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static Task<T> Schedule<T>(Func<CancellationToken, T> load, CancellationToken cancellationToken)
    {
        if (load == null) throw new ArgumentNullException(nameof(load));
        return Task.Run(async () =>
        {
            await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                return load(cancellationToken);
            }
            finally
            {
                Gate.Release();
            }
        }, cancellationToken);
    }
}
