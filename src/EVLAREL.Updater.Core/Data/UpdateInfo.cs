using System.Text.Json.Serialization;

namespace EVLAREL.Updater.Core.Data;

/// <summary>
/// Информация об обновлении, полученная с сервера.
/// Загружается с зеркал.
/// </summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// Name of the file looked up on every mirror.
    /// </summary>
    public const string FILE_NAME = "update.json";

    /// <summary>
    /// Текст обновления по умолчанию.
    /// </summary>
    public required string DefaultMessage { get; set; }

    /// <summary>
    /// Список сообщений об обновлении для конкретных версий.
    /// </summary>
    public List<UpdateMessage>? Messages { get; set; }

    /// <summary>
    /// Выбирает текст обновления для заданной версии
    /// или возвращает null, если сообщение не найдено.
    /// </summary>
    public string? GetMessageForVersion(string version)
    {
        // Exact, case-sensitive string match; the first entry wins when versions repeat. Returns
        // null when Messages is null or nothing matches; DefaultMessage is not used as a fallback
        // here.
        return Messages?
            .FirstOrDefault(m => m.TargetVersion == version)?
            .Text;
    }
}
/// <summary>
/// Сообщение об обновлении для конкретной версии.
/// </summary>
public sealed class UpdateMessage
{
    /// <summary>
    /// Строковая версия, для которой показывается сообщение.
    /// </summary>
    public string TargetVersion { get; set; }

    /// <summary>
    /// Текст, который будет отображён пользователю.
    /// </summary>
    public string Text { get; set; }
}
