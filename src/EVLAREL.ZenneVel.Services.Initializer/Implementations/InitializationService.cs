using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVLAREL.ZenneVel.Services.Initializer.Interfaces;

namespace EVLAREL.ZenneVel.Services.Initializer.Implementations;

/// <summary>
/// Default implementation of <see cref="IInitializationService"/>.
/// Manages concurrent initialization tasks with cancellation support.
/// </summary>
public class InitializationService : IInitializationService
{
    private readonly List<Func<CancellationToken, Task>> _taskFactories = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <inheritdoc />
    public void AddInitTask(Func<CancellationToken, Task> taskFactory)
    {
        lock (_taskFactories) _taskFactories.Add(taskFactory);
    }

    /// <inheritdoc />
    public async Task WaitForInitializationAsync()
    {
        // Serializes waits so two concurrent callers never start the same factories twice.
        await _lock.WaitAsync();

        try
        {
            Func<CancellationToken, Task>[] factories;
            lock (_taskFactories) factories = _taskFactories.ToArray();
            if (factories.Length > 0)
            {
                // WhenAll enumerates the lazy Select once, so every factory is invoked once and
                // all start before any is awaited, sharing one token.
                await Task.WhenAll(factories.Select(t => t(_cts.Token)));
                // Reached only after every task completes; only the factories run here are removed,
                // so the next wait runs just the factories added since, even during this wait.
                lock (_taskFactories) _taskFactories.RemoveRange(0, factories.Length);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public void CancelPendingTasks()
    {
        // The source is never reset, so factories started later receive an already-cancelled
        // token.
        _cts.Cancel();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _cts.Dispose();
        _lock.Dispose();
    }
}
