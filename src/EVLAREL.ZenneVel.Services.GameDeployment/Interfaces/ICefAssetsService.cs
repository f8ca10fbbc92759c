namespace EVLAREL.ZenneVel.Services.GameDeployment.Interfaces
{
    /// <summary>
    /// Contract for checking and updating the game's CEF assets. IsAssetsFile tells whether a
    /// manifest belongs to the assets; UpdateAssetsAsync downloads and installs them, reporting
    /// progress as a fraction and returning whether anything changed. Callers must await the task
    /// to see errors or cancellation, and the progress handler runs synchronously, so it must be
    /// quick or hand work off.
    /// </summary>
    public interface ICefAssetsService
    {
        /// <summary>
        /// Определяет, является ли файл активов.
        /// </summary>
        /// <param name="manifestPath">Путь к файлу манифеста.</param>
        /// <returns><see langword="true"/>, если файл относится к игровым активам; в противном случае —
        /// <see langword="false"/>.</returns>
        bool IsAssetsFile(string manifestPath);
        /// <summary>
        /// Асинхронно обновляет игровые ассеты с помощью необязательного обратного вызова
        /// прогресса и поддержки отмены.
        /// </summary>
        /// <remarks>Данный метод выполняет скачивание и установку игровых ассетов. Для обработки
        /// завершения, ошибок или отмены используется возвращаемое значение задачи — её следует прочитать
        /// (например, с помощью await) для проверки статуса.
        /// 
        /// Обратный вызов прогресса вызывается синхронно в процессе обновления; обработчик должен
        /// либо выполняться очень быстро, либо диспатчить работу асинхронно, чтобы не блокировать
        /// основной поток обновления.</remarks>
        /// <param name="progress">Необязательный обратный вызов для сообщения о прогрессе обновления асинхронно. Второй
        /// параметр представляет прогресс в виде безразмерного значения с плавающей точкой (например, 0.0 до 1.0).
        /// Может быть null.</param>
        /// <param name="cancellationToken">Токен отмены, который можно использовать для отмены операции обновления.</param>
        /// <returns>Задача, представляющая асинхронную операцию. Результат задачи содержит значение true, если ассеты были
        /// обновлены; в противном случае — false.</returns>
        Task<bool> UpdateAssetsAsync(Action<string, double> progress, CancellationToken cancellationToken = default);
    }
}
