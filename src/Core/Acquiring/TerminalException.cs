namespace EldeVex.Core.Acquiring;

/// <summary>
/// Операция на терминале не дала исхода: сообщение — для кассира, <see cref="Failure"/> —
/// что делать дальше (повторить, проверить настройки, свериться с чеком терминала).
/// </summary>
public sealed class TerminalException : Exception
{
    /// <summary>Вид сбоя.</summary>
    public enum Kind
    {
        /// <summary>Ответ не понят или исход не определён — итог смотреть на чеке терминала.</summary>
        Protocol,

        /// <summary>Нет связи со службой или терминалом, либо терминал занят.</summary>
        Transport,

        /// <summary>Неверные настройки или запрос не принят службой.</summary>
        Config,

        /// <summary>Время операции вышло или обмен прерван.</summary>
        Timeout
    }

    public TerminalException(Kind kind, string message) : base(message)
    {
        Failure = kind;
    }

    public TerminalException(Kind kind, string message, Exception inner) : base(message, inner)
    {
        Failure = kind;
    }

    public Kind Failure { get; }
}
