namespace EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;

/// <summary>
/// Предоставляет методы для запуска и управления игровым процесссом.
/// </summary>
public interface IGameLauncherService
{
    /// <summary>
    /// Запускает игру, используя указанный IP-адрес сервера, порт, имя пользователя, путь к игре, набор плагинов и
    /// необязательный пароль.
    /// </summary>
    /// <param name="ipAddress">IP-адрес игрового сервера, к которому необходимо подключиться.</param>
    /// <param name="port">Номер порта игрового сервера.</param>
    /// <param name="userName">Имя пользователя, с которым необходимо выполнить вход в игру.</param>
    /// <param name="gamePath">Полный путь к каталогу, в котором находится игра.</param>
    /// <param name="plugins">Массив идентификаторов плагинов или имен плагинов, которые следует загрузить перед запуском игры.</param>
    /// <param name="password">Необязательный пароль, необходимый для подключения к серверу. Задавать это значение не обязательно,
    /// если сервер не требует аутентификации.</param>
    /// <returns>Задача, представляющая асинхронную операцию запуска игры.</returns>
    Task StartGame(string ipAddress, string port, string userName, string gamePath, string[] plugins, string? password = null);
}
