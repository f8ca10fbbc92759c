using System.Threading;
using System.Threading.Tasks;

namespace EVLAREL.ZenneVel.Services.Initializer.Interfaces;

/// <summary>
/// Provides a lightweight lifecycle hook for initialization tasks.
/// Tasks execute concurrently and can be awaited or cancelled via this service.
/// </summary>
public interface IInitializationService : IDisposable
{
    /// <summary>
    /// Registers an initialization task for concurrent execution.
    /// The task factory receives a <see cref="CancellationToken"/> that will be cancelled
    /// when <see cref="CancelPendingTasks"/> is called.
    /// </summary>
    /// <param name="taskFactory">Factory that creates the task given a <see cref="CancellationToken"/>.</param>
    void AddInitTask(Func<CancellationToken, Task> taskFactory);

    /// <summary>
    /// Waits until all registered initialization tasks complete.
    /// </summary>
    Task WaitForInitializationAsync();

    /// <summary>
    /// Cancels all pending initialization tasks.
    /// </summary>
    void CancelPendingTasks();
}
