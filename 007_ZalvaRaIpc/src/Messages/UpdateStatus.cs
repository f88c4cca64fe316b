namespace ZalvaRa.Ipc.Messages;

/// <summary>Состояние обновления. State — содержимое <c>UpdateStates</c>; Failed несёт ошибку.</summary>
public sealed record UpdateStatus
{
    /// <summary>Состояние — содержимое <c>UpdateStates</c>.</summary>
    public required string State { get; init; }

    /// <summary>Установленная версия.</summary>
    public required string InstalledVersion { get; init; }

    /// <summary>Канал обновлений.</summary>
    public string Channel { get; init; } = "stable";

    /// <summary>Доступная версия — содержимое в <c>State</c>=<c>Available</c>|<c>Downloading</c>|<c>Installing</c>|<c>NotPublished</c>; иначе отсутствует.</summary>
    public string? AvailableVersion { get; init; }

    /// <summary>При значении <c>true</c> обновление обязательно к установке.</summary>
    public bool Mandatory { get; init; }

    /// <summary>Срок установки обязательного обновления; отсутствует у необязательных.</summary>
    public DateTimeOffset? InstallDeadline { get; init; }

    /// <summary>Страница примечаний к выпуску — отсутствует, если в поставке не указана.</summary>
    public string? ReleaseNotesUrl { get; init; }

    /// <summary>Последняя проверка — отсутствует, если проверка ещё не выполнялась.</summary>
    public DateTimeOffset? LastCheckAt { get; init; }

    /// <summary>Последняя успешная проверка — отсутствует, пока не было успешной.</summary>
    public DateTimeOffset? LastSuccessAt { get; init; }

    /// <summary>Код причины неудачи: источник некорректен — <c>update_source_unreachable</c>; подпись манифеста неверна — <c>update_manifest_invalid</c>; срок действия истёк — <c>update_manifest_expired</c>; попытка отката версии — <c>update_manifest_rolled_back</c>; ключ проверки не задан — <c>update_key_missing</c>; скачивание не удалось — <c>update_download_failed</c>; образ установки некорректен — <c>update_package_invalid</c>; подпись образа установки неверна — <c>update_signature_invalid</c>; образ установки выпущен для другого продукта — <c>update_package_foreign</c>; неизвестный продукт — <c>update_product_unknown</c>; установка не запущена — <c>update_launch_failed</c>; код выхода ненулевой — <c>update_install_failed</c>; обновление недоступно на этой системе — <c>update_not_supported</c>.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>Когда опрос попробует снова после неудачи по сети — содержимое в состоянии <c>failed</c> с кодом <c>update_source_unreachable</c>; отсутствует в иных случаях.</summary>
    public DateTimeOffset? NextAttemptAt { get; init; }
}
