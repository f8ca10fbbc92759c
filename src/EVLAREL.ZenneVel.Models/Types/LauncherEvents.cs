/*
 * Names launcher steps: checking, updating, repairing, extracting, success and ready to launch.
 */
namespace EVLAREL.ZenneVel.Models.Types;

public enum LauncherEvents
{
    Checking,
    NeedUpdate,
    Updating,
    NeedRepair,
    Repairing,
    NeedExtracting,
    Extracting,
    Success,
    ReadyToLaunch
}
