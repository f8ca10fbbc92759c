using System;
using System.IO.Compression;
using System.Threading.Tasks;

namespace EVLAREL.ZenneVel.Services.GameDeployment.Interfaces
{
    /// <summary>
    /// Определяет контракт для сервисов, способных извлекать файлы из файлового архива в определённую выходную папку.
    /// </summary>
    public interface IGameExtractorService
    {
        /// <summary>
        /// Асинхронно извлекает все файлы из указанного архива в выходную директорию, сохраняя структуру каталогов
        /// архива и сообщая о прогрессе последовательно.
        /// </summary>
        /// <param name="archivePath">Путь к архиву, из которого должны быть извлечены файлы. Этот файл должен существовать и быть доступным
        /// для чтения.</param>
        /// <param name="outputPath">Путь к каталогу, в который должно быть извлечено содержимое архива. Каталог должен уже существовать.</param>
        /// <param name="progress">Необязательный обратный вызов, который принимает относительный путь к файлу, извлекаемому в архиве, и
        /// процент выполнения операции (значения от 0 до 100).</param>
        /// <param name="needVerify">Отметить, что после извлечения требуется проверка целостности файлов.</param>
        /// <param name="cancellationToken">Токен отмены, позволяющий вызывающему коду прерывать извлечение.</param>
        /// <returns>Задача, представляющая собой асинхронную операцию извлечения.</returns>
        /// <exception cref="FileNotFoundException">Генерируется, когда архив по указанному пути не существует.</exception>
        Task ExtractArchiveAsync(string archivePath, string outputPath, Action<string, double> progress, bool needVerify = true, CancellationToken cancellationToken = default);
    }
}
