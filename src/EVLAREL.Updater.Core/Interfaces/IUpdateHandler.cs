/*
 * Defines the update operations: checking for updates, recording the files to verify, fetching
 * update text from mirrors, and launching the external updater process.
 */
using EVLAREL.Updater.Core.Data;

namespace EVLAREL.Updater.Core.Interfaces;

public interface IUpdateHandler
{
    string EnsureUpdaterPath();
    Task UpdateLauncherVerify();
    Task<UpdateInfo?> GetUpdateInfoAsync(CancellationToken cancellationToken);
    bool RunUpdater(string launcherPath, int updateKind);
    Task<(string serverVersion, Types.UpdateKind updateKind)> IsNeedUpdate(string launcherAppVersion, CancellationToken cancellationToken = default);
}
