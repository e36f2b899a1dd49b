using System.Text.RegularExpressions;

namespace TermitMc.Core.Ssh;

/// <summary>
/// Вытягивает текущий рабочий каталог из хвоста вывода PTY.
/// Работает с PS1/PROMPT юзера напрямую — это близкий к native способ
/// без hack'ов с фиксированным PROMPT_COMMAND (который может перекрывать
/// pieces юзерских окружений oh-my-zsh/p10k/powerlevel).
/// </summary>
public static partial class PromptPathParser
{
    // user@host:path$   (стандартный Ubuntu/Debian PS1: \u@\h:\w\$)
    [GeneratedRegex(@"(?:^|[\s\]])[\w.\-]{1,64}@[\w.\-]{1,253}:([~/][^\s]*)\s*[$#]\s*$")]
    private static partial Regex UserHostColon();

    // [user@host path]$   (oh-my-zsh end-to-end варианты и p10k minimal)
    [GeneratedRegex(@"^\[[\w.\-]{1,64}@[\w.\-]{1,253}\s+([~/][^\]]*)\]\s*[$#]?\s*$")]
    private static partial Regex Brackets();

    // Голый prompt вроде "~/path $" — последний фоллбэк для произвольных
    // кастомных PS1 (показывается только если выше два не сработали).
    [GeneratedRegex(@"(?:^|\s)([~/][^\s]*)\s*[$#>%]\s*$")]
    private static partial Regex BarePath();

    /// <summary>
    /// Пробегает lines начиная с последней и возвращает самый свежий
    /// валидный путь. Если PROMPT свежий (стандартный bash/zsh), последняя
    /// строка обычно уже содержит его.
    /// </summary>
    public static bool TryExtractPath(IReadOnlyList<string> linesOldestFirst,
        out string path, bool allowBarePath = true)
    {
        // Empty on failure, so callers that ignore the return value never see a stale or null
        // path.
        path = "";

        // Newest line first: the first user@host or bracket match wins, even over a bare-path line
        // further down.
        for (var i = linesOldestFirst.Count - 1; i >= 0; i--)
        {
            var line = linesOldestFirst[i];
            if (string.IsNullOrWhiteSpace(line)) continue;

            // В строке мог быть несколько соседних prompt'ов (scrollback
            // страновит многослойных rows). Берём последнее срабатывание в
            // этой строке — самая свежая prompt в ней ближе к тексту.
            var userHostMatches = UserHostColon().Matches(line);
            // A line can hold several prompts; the last match is the freshest one.
            var match = userHostMatches is { Count: > 0 } ? userHostMatches[^1] : null;
            if (match is not null)
            {
                path = match.Groups[1].Value;
                return true;
            }

            var bracketMatches = Brackets().Matches(line);
            match = bracketMatches is { Count: > 0 } ? bracketMatches[^1] : null;
            if (match is not null)
            {
                // The bracket pattern lets the path run up to "]", so trailing spaces before the
                // bracket are trimmed.
                path = match.Groups[1].Value.TrimEnd();
                return true;
            }
        }

        // Фоллбэк: PROMPT без ":" / "[]" (кастомный PS1 наподобие "myhost>").
        // Проверяется только последняя строка и только если ничего другого
        // не сматчилось.
        if (allowBarePath && linesOldestFirst.Count > 0)
        {
            // Only the last line is tried here, because a bare "~/x $" pattern also matches
            // ordinary output text.
            var last = linesOldestFirst[^1];
            var bareMatches = BarePath().Matches(last);
            var bare = bareMatches is { Count: > 0 } ? bareMatches[^1] : null;
            if (bare is not null)
            {
                path = bare.Groups[1].Value;
                return true;
            }
        }

        // Nothing matched; path stays empty.
        return false;
    }
}
