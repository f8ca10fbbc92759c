namespace EVLAREL.Updater.Core.Types;

/// <summary>
/// Указывает, что именно нужно обновить.
/// Используется как флаг.
/// </summary>
[Flags]
public enum UpdateKind
{
    /// <summary>
    /// Нет необходимости в обновлении.
    /// </summary>
    None = 0,

    /// <summary>
    /// Обновление лаунчера (файлы лаунчера).
    /// </summary>
    Launcher = 1 << 0,

    /// <summary>
    /// Обновление игровых файлов (payload).
    /// </summary>
    Payload  = 1 << 1
}
