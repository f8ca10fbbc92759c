using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces.Factory;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

/// <summary>
/// Движок прогона сценария:
///  - следит за актуальностью запуската через <see cref="_semaphore"/>;
///  - позволяет отменить текущее состояния;
///  - по завершению состояния просит <see cref="LauncherTransitions"/> следующее;
///  - завершает шаг, как только состояние вернуло <see cref="StepOutcome"/>;
///  - если состояние описывает действие пользователя (<see cref="ILauncherState.IsAwaitingUserAction"/>), последовательность останавливается и ждет вызова <see cref="ActAsync"/>.
/// 
/// Шаг не может мутировать переход.
/// </summary>
public sealed class LauncherFlow
{
    private LauncherTransitions _transitions;
    private IStateFactory _factory;
    private ILogger<LauncherFlow> _logger;

    private readonly SemaphoreSlim _semaphore;
    /// <summary>
    /// The generation number grows with each run request. A run whose number is no longer current
    /// stops at its next check, so only the latest request goes on.
    /// </summary>
    private int _generation;
    private ILauncherState? _running;
    private CancellationTokenSource? _cts;

    public LauncherFlow(LauncherTransitions transitions, IStateFactory factory, ILogger<LauncherFlow> logger)
    {
        _transitions = transitions;
        _factory = factory;
        _logger = logger;

        // чтобы последовательности не могли запускаться одновременно
        _semaphore = new SemaphoreSlim(initialCount: 1, maxCount: 1);
    }

    public ILauncherState? Current { get; private set; }
    public bool IsRunning => _running is not null;

    /// <summary>
    /// Вызывается при устаноке нового шага. После StateChanged вызывается Progress.
    /// </summary>
    public event Action<ILauncherState>? StateChanged;
    /// <summary>
    /// Прогресс шага. Вызывается после StateChanged.
    /// </summary>
    public event Action<string, double>? ProgressChanged;

    /// <summary>
    /// Вызывается, когда последовательность остановилась на новом состоянии!
    /// Вызывается отдельно от StateChanged.
    /// </summary>
    public event Action<ILauncherState>? Settled;

    /// <summary>
    /// Запускает новую последовательность с состояния <paramref name="TState"/> и выполняет её до проявления состояния, требующего действия пользователя.
    /// </summary>
    public Task RunAsync<TState>() where TState : ILauncherState
        => RunFromAsync(_factory.CreateState<TState>());

    public Task RunFromAsync(ILauncherState state)
        => RunCoreAsync(state, executeFirst: false);

    /// <summary>
    /// Прерывает выполнение текущего шага либо повторно запускает его при условии, что шаг требует действия пользователя.
    /// </summary>
    /// <returns></returns>
    public async Task ActAsync()
    {
        //отменить текущее состояние загрузки
        if (await CancelAsync()) return;

        //запустить текущее состояние заново для повторения действия
        ILauncherState? current = Current;
        // When a step waits for the user, Act runs that same step again, and skips announcing it
        // again.
        if (current is not null && current.IsAwaitingUserAction)
        {
            await RunCoreAsync(current, executeFirst: true);
        }
    }

    /// <summary>
    /// Отменяет текущее состояние.
    /// </summary>
    /// <returns></returns>
    public async Task<bool> CancelAsync()
    {
        ILauncherState? state = _running;

        if (state is null)
        {
            return false;
        }

        _logger.LogInformation("Отмена шага {State}", state.GetType().Name);

        // The state's own token is cancelled first, then the runner's token, to cover steps that
        // watch only one of them.
        state.Cancel();

        // прерывает блокирующее действие внутри шага либо одной отмены состояния
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }

        // This returns only after the step has actually finished, so the caller can start a new
        // run without overlap.
        await state.WaitForCompletionAsync();
        return true;
    }

    private async Task RunCoreAsync(ILauncherState state, bool executeFirst)
    {
        // The generation is bumped before waiting, so an older run that is still in its loop sees
        // the change and exits.
        int generation = Interlocked.Increment(ref _generation);
        // Without this cancel, the semaphore wait would block until the old sequence reached a
        // step that needs the user.
        await CancelAsync();                 // прерывает текущий шаг до ожидания семафора

        await _semaphore.WaitAsync();        // дожидается конца прошлой последовательности
        try
        {
            // A newer request came in while this one waited, so this one gives way to it.
            if (generation != _generation)
            {
                return;
            }

            ILauncherState? current = state;
            bool execute = executeFirst;

            while (true)
            {
                // A newer run may have come in between steps, when there was no step to cancel.
                if (generation != _generation) return;

                if (!execute)
                {
                    _logger.LogInformation("Переход к шагу {State}", current.GetType().Name);
                    Current = current;
                    StateChanged?.Invoke(current);
                    // A step that needs the user is shown but not executed; the sequence stops
                    // here until ActAsync.
                    if (current.IsAwaitingUserAction) break;
                }

                execute = false;
                StepOutcome outcome = await ExecuteAsync(current);

                // пользователь мог нажать отмену или запустить состояние заново
                if (generation != _generation) return;

                current = _transitions.Next(current, outcome);
            }
        }
        finally
        {
            _semaphore.Release();
        }

        // This is raised outside the semaphore, and only when the loop stops on a user-action
        // step, not when a newer run took over.
        Settled?.Invoke(Current!);
    }

    private async Task<StepOutcome> ExecuteAsync(ILauncherState state)
    {
        // на каждый шаг новый источник с отслеживанием ухода шага
        using CancellationTokenSource cts = new CancellationTokenSource();
        // These are published so that CancelAsync can reach the step that is running.
        _cts = cts;
        _running = state;
        try
        {
            // лаунчерские шаги могут исполнять тяжелый блокирующий код;
            // запускаем на пуле, чтобы внешняя отмена могла дождаться их выхода
            return await Task.Run(() => state.Execute(OnProgress, cts.Token), CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            return StepOutcome.Cancelled;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Шаг {State} завершился с ошибкой", state.GetType().Name);
            return StepOutcome.Failed;
        }
        finally
        {
            _running = null;
            _cts = null;
        }
    }

    private void OnProgress(string message, double progress)
    {
        ProgressChanged?.Invoke(message, progress);
    }
}
