namespace EVLAREL.ZenneVel.Services.GameDeployment.Interfaces
{
    /// <summary>
    /// Предоставляет методы для управления установкой и проверкой драйверов игры.
    /// </summary>
    public interface IGameDriverService
    {
        /// <summary>
        /// Выполняет проверку наличия драйверов игры и при необходимости их установку.
        /// </summary>
        /// <remarks>Проверяет, установлены ли драйверы, и запускает установку, если это требуется.</remarks>
        /// <param name="forced">Значение true для принудительной установки драйверов игры, даже если
        /// они уже присутствуют.</param>
        Task CheckAndInstallDriversAsync(bool forced = false);
        /// <summary>
        /// Returns the names of the drivers handled by CheckAndInstallDriversAsync; this contract
        /// sets no order and does not require the drivers to be installed.
        /// </summary>
        IEnumerable<string> GetDriversName();
    }
}
