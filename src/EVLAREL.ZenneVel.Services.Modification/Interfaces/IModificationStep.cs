using EVLAREL.ZenneVel.Services.Modification.Data;

namespace EVLAREL.ZenneVel.Services.Modification.Interfaces;

/// <summary>
/// Описание одного шага установки модификации.
/// Каждый шаг реализует свою ответственность (загрузка, распаковка, проверки и т.д.)
/// и используется в общем конвейере без привязки к деталям файловой системы.
/// </summary>
internal interface IModificationStep
{
	/// <summary>
	/// Выполнить действия шага.
	/// </summary>
	Task ExecuteAsync(ModOperationContext context, CancellationToken token);
	
	/// <summary>
	/// Отменить результат выполнения шага.
	/// </summary>
	Task RollbackAsync(ModOperationContext context);
}
