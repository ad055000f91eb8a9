using System.Collections.Concurrent;

namespace SynoTro.Ai.Gt.Studio;

/// <summary>
/// One background MTA thread that runs queued work in order, as UI Automation wants.
/// </summary>
public sealed class StudioMtaWorker
{
    private readonly BlockingCollection<Action> queue = new();

    public StudioMtaWorker(string? name = null)
    {
        var thread = new Thread(() => { foreach (var work in queue.GetConsumingEnumerable()) work(); })
        {
            IsBackground = true,
            Name = name ?? nameof(StudioMtaWorker)
        };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    /// <summary>
    /// The work's result or exception; a cancelled token ends the wait, and work not yet started
    /// then never runs.
    /// </summary>
    public Task<T> RunAsync<T>(Func<CancellationToken, T> work, CancellationToken cancellation)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = cancellation.Register(() => completion.TrySetCanceled(cancellation));
        queue.Add(() =>
        {
            try
            {
                if (!completion.Task.IsCompleted) completion.TrySetResult(work(cancellation));
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { completion.TrySetCanceled(cancellation); }
            catch (Exception error) { completion.TrySetException(error); }
            finally { registration.Dispose(); }
        });
        return completion.Task;
    }
}
