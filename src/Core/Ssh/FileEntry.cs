namespace TermitMc.Core.Ssh;

/// <summary>
/// Запись в списке удалённого каталога, отображаемом в редакторе.
/// </summary>
/// <param name="Name">Имя файла или папки (без пути).</param>
/// <param name="FullPath">Полный POSIX-путь на удалённой машине.</param>
/// <param name="IsDirectory">Признак папки.</param>
/// <param name="Size">Размер в байтах (0 для папок).</param>
/// <param name="Modified">Время последнего изменения;
/// default, если транспорт не отдал (shell-fallback парсит ls и
/// не знает точное время).</param>
/// <param name="Attributes">Компактная строка прав (<c>drwxr-xr-x</c>),
/// пригодна для tooltip или второй колонки в UI.</param>
public sealed record FileEntry(
    string Name,
    string FullPath,
    bool IsDirectory,
    long Size,
    DateTime Modified,
    string Attributes);
