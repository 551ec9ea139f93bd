namespace EldeVex.Core.Services;

/// <summary>Где сейчас автообновление (см. <see cref="UpdateService"/>).</summary>
public enum UpdateState
{
    /// <summary>Ещё не проверялось.</summary>
    Idle,

    /// <summary>Идёт запрос к фиду.</summary>
    Checking,

    /// <summary>Новая версия скачивается.</summary>
    Downloading,

    /// <summary>Скачано, установится при перезапуске.</summary>
    Ready,

    /// <summary>Установлена последняя версия.</summary>
    UpToDate,

    /// <summary>Проверка или загрузка не удалась.</summary>
    Failed,

    /// <summary>Портативный запуск: обновлять некуда.</summary>
    Unsupported,
}
