/*
 * Keeps the verification cache in a single MessagePack file, and a static semaphore serializes
 * every access. Each update reads the stored record or starts a fresh one, applies the caller's
 * delegate, and writes the result to a temporary file that is then moved over the target. Read and
 * write errors are logged, not thrown.
 */
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.VerifyCache.Data;
using EVLAREL.ZenneVel.Services.VerifyCache.Interfaces;
using MessagePack;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.VerifyCache.Implementations;

public class VerifyCacheService : IVerifyCacheService
{
    private readonly ILogger<IVerifyCacheService> _logger;
    private static readonly SemaphoreSlim Lock = new(1, 1);
    private readonly ApplicationPaths _appPaths;

    public VerifyCacheService(ILogger<IVerifyCacheService> logger)
    {
        _logger = logger;
        _appPaths = new ApplicationPaths();
    }

    public async Task<VerifyCacheInfo?> GetAsync()
    {
        await Lock.WaitAsync();
        try
        {
            return Read();
        }
        finally
        {
            Lock.Release();
        }
    }

    /// <summary>
    /// An empty or unreadable file counts as absent, just like a missing one.
    /// </summary>
    public async Task<bool> ExistsAsync() => await GetAsync() is not null;

    public async Task UpdateAsync(Action<VerifyCacheInfo> change)
    {
        await Lock.WaitAsync();
        try
        {
            // A missing, empty or unreadable file starts from defaults, and the write then
            // replaces whatever was stored.
            VerifyCacheInfo cache = Read() ?? new VerifyCacheInfo();
            // The delegate runs while the lock is held, and the semaphore is not reentrant, so
            // calling back into this service from the delegate would wait forever.
            change(cache);
            Write(cache);
        }
        finally
        {
            Lock.Release();
        }
    }

    public Task EnqueueFilesAsync(IEnumerable<VerifyFile> files)
    {
        // The input is copied before locking. Union keeps the existing order, appends new entries
        // and drops duplicates by path and type, so [a,b] plus [b,c] gives [a,b,c].
        List<VerifyFile> toAdd = files.ToList();
        return UpdateAsync(cache =>
            cache.Files = cache.Files.Union(toAdd).ToList());
    }

    public Task CompleteFilesAsync(IEnumerable<string> paths)
    {
        // Paths match here ignoring case, while VerifyFile equality compares them exactly.
        HashSet<string> completed = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return UpdateAsync(cache =>
            cache.Files.RemoveAll(f => completed.Contains(f.Path)));
    }

    public Task CompleteDeletionsAsync(IEnumerable<VerifyFile> files)
    {
        HashSet<VerifyFile> deleted = files.ToHashSet();
        return UpdateAsync(cache =>
            cache.ToDelete.RemoveAll(deleted.Contains));
    }

    public Task SetUpdateAcceptedAsync(bool accepted)
        => UpdateAsync(cache => cache.IsUpdateAccepted = accepted);

    public Task RequestIntegrityCheckAsync()
        => UpdateAsync(cache => cache.IsNeedGameIntegrity = true);

    public Task ResetForNewGameFolderAsync()
        => UpdateAsync(cache =>
        {
            // ToDelete, FileCount, PayloadVersion and WasShortcutCreated keep their stored values.
            cache.LastCheckingTime = DateTime.MinValue;
            cache.Files.Clear();
            cache.IsNeedGameIntegrity = false;
            cache.IsUpdateAccepted    = false;
        });

    private VerifyCacheInfo? Read()
    {
        string filePath = _appPaths.GetVerifyFilePath();
        try
        {
            if (!File.Exists(filePath))
                return null;

            byte[] bytes = File.ReadAllBytes(filePath);

            // A zero-length file is treated as no cache instead of being passed to the
            // deserializer.
            return bytes.Length == 0 ? null : MessagePackSerializer.Deserialize<VerifyCacheInfo>(bytes);
        }
        catch (Exception ex)
        {
            _logger.LogError("Не удалось прочитать кэш проверки | " + ex.Message);
            return null;
        }
    }

    private void Write(VerifyCacheInfo cache)
    {
        string filePath = _appPaths.GetVerifyFilePath();
        string tempPath = filePath + ".tmp";
        try
        {
            File.WriteAllBytes(tempPath, MessagePackSerializer.Serialize(cache));
            // The target is replaced only after the new bytes are fully written to the temp file.
            File.Move(tempPath, filePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogError("Не удалось записать кэш проверки | " + ex.Message);
        }
    }
}
