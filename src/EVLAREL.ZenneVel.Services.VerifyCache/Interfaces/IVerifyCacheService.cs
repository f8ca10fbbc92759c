using EVLAREL.ZenneVel.Services.VerifyCache.Data;

namespace EVLAREL.ZenneVel.Services.VerifyCache.Interfaces;

public interface IVerifyCacheService
{
    /// <summary>
    /// Returns null when no cache file exists, it is empty, or it cannot be read.
    /// </summary>
    Task<VerifyCacheInfo?> GetAsync();
    Task<bool>             ExistsAsync();
    /// <summary>
    /// The delegate runs under the shared lock; calling another method of this service from inside
    /// it would deadlock.
    /// </summary>
    Task UpdateAsync(Action<VerifyCacheInfo> change);

    /// <summary>Вставить файлы в конец очереди (исключает дубликаты).</summary>
    Task EnqueueFilesAsync(IEnumerable<VerifyFile> files);

    /// <summary>Удалить из очереди файлы, которые были успешно скачаны.</summary>
    Task CompleteFilesAsync(IEnumerable<string> paths);

    /// <summary>Удалить из ToDelete файлы, которые были успешно удалены.</summary>
    Task CompleteDeletionsAsync(IEnumerable<VerifyFile> files);

    /// <summary>Записать ответ пользователя на вопрос об обновлении.</summary>
    Task SetUpdateAcceptedAsync(bool accepted);

    /// <summary>Запросить полную проверку целостности клиента.</summary>
    Task RequestIntegrityCheckAsync();

    /// <summary>Сбросить весь кэш при смене папки игры.</summary>
    Task ResetForNewGameFolderAsync();
}
