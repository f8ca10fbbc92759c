/*
 * Runs bundled runtime installers from the drivers folder and records version values under the
 * current user's registry key, so later calls skip installers already run.
 * CheckAndInstallDriversAsync reads both stored values first. It runs the first listed installer
 * when the DirectX value differs or forced is set, then the second for the Visual C++ value. Each
 * value is written only after its installer process exits.
 */
using System.Diagnostics;
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using Microsoft.Win32;

namespace EVLAREL.ZenneVel.Services.GameDeployment.Implementations;

public class GameDriverService : IGameDriverService
{
    /// <summary>
    /// Index 0 is the DirectX installer and index 1 the Visual C++ one; CheckAndInstallDriversAsync
    /// relies on this order.
    /// </summary>
    private readonly List<string> _drivers;

    private const string REGISTRY_PATH = @"HKEY_CURRENT_USER\Software\AdvanceLauncher";
    /// <summary>
    /// A stored value equal to this skips the install; any other or missing value triggers it.
    /// </summary>
    private const string REQUIRED_VC_VERSION = "0.1";
    private const string REQUIRED_DX_VERSION = "0.1";
    private readonly ApplicationPaths _appPaths;

    public async Task CheckAndInstallDriversAsync(bool forced = false)
    {
        var installedVcVersion = Registry.GetValue(REGISTRY_PATH, "VcRedistHybridVersion", null) as string;
        
        var directXVersion = Registry.GetValue(REGISTRY_PATH, "DirectXVersion", null) as string;

        if (forced || directXVersion != REQUIRED_DX_VERSION)
        {
            var path = Path.Combine(_appPaths.GetDriversFolderPath(), _drivers[0]);
            
            // A missing installer skips only this runtime; the Visual C++ step below still runs.
            if (File.Exists(path))
            {
                await InstallDriver(path);
                
                Registry.SetValue(REGISTRY_PATH, "DirectXVersion", REQUIRED_DX_VERSION);
            }
        }

        if (forced || installedVcVersion != REQUIRED_VC_VERSION)
        {
            var path = Path.Combine(_appPaths.GetDriversFolderPath(), _drivers[1]);
            
            // A missing installer returns without writing the version value.
            if(!File.Exists(path)) return;
            
            await InstallDriver(path);
            
            Registry.SetValue(REGISTRY_PATH, "VcRedistHybridVersion", REQUIRED_VC_VERSION);
        }

    }

    public IEnumerable<string> GetDriversName() => _drivers;

    /// <summary>
    /// Waits for the process to exit but does not inspect its exit code, so the caller records the
    /// version once the process ends; if Process.Start returns null, nothing is awaited.
    /// </summary>
    private async Task InstallDriver(string path)
    {
        // ---------- Старт установки ----------
        ProcessStartInfo psi = new()
        {
            FileName = path,
            UseShellExecute = false
        };
        using Process? installerProcess = Process.Start(psi);

        if (installerProcess != null)
            await installerProcess.WaitForExitAsync();
    }

    public GameDriverService()
    {
        _drivers = new()
        {
            "dxwebsetup.exe",
            "vcredist_x86-x64_2005-2017.exe"
        };
        _appPaths = new ApplicationPaths();
    }
}
