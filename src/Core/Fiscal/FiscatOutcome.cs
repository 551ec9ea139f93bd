using System;

namespace EldeVex.Core.Fiscal;

/// <summary>Исход конкретной команды фискального регистратора: успех либо отказ либо неопределённость.</summary>
/// <remarks>
/// Конструируется неявным преобразованием из <see cref="FiscatFailure"/>.
/// Обратного успеха без данных не бывает: успех всегда с телом.
/// </remarks>
public sealed class FiscatOutcome<T>
{
    /// <summary>
    /// Holds default when the outcome failed, and Data only reads it when Failure is null.
    /// </summary>
    private readonly T? _data;

    /// <summary>
    /// Success is decided by failure alone: a null failure means success, whatever data holds.
    /// </summary>
    private FiscatOutcome(T? data, FiscatFailure? failure)
    {
        _data = data;
        Failure = failure;
    }

    /// <summary>Команда принята ФР и ответ разобран.</summary>
    public bool IsSuccess => Failure is null;

    /// <summary>Разобранный ответ. Обращение к неуспешному исходу — ошибка вызывающего кода.</summary>
    public T Data => Failure is null
        ? _data!
        : throw new InvalidOperationException("У неуспешного ответа ФР данных нет.");

    /// <summary>Отказ ФР или неопределённость; null при успехе.</summary>
    public FiscatFailure? Failure { get; }

    /// <summary>Отказ ФР по коду rc либо null — для случаев, когда ФР действительно отказал.</summary>
    public FiscatRejected? Rejected => Failure as FiscatRejected;

    /// <summary>Неопределённость исполнения либо null — для случаев, когда ответ не был получен.</summary>
    public FiscatNoAnswer? NoAnswer => Failure as FiscatNoAnswer;

    /// <summary>Успешный исход с разобранным телом.</summary>
    public static FiscatOutcome<T> Success(T data) => new(data, null);

    /// <summary>Неуспешный исход поданной причиной.</summary>
    public static FiscatOutcome<T> Failed(FiscatFailure failure) => new(default, failure);

    /// <summary>Неявное поднятие причины к любому запрошенному типу успеха.</summary>
    public static implicit operator FiscatOutcome<T>(FiscatFailure failure) => Failed(failure);

    /// <summary>Переносит неуспешную причину в исход другого типа.</summary>
    /// <remarks>Для успеха конвертировать нечего — данные другого типа нельзя додумать, это ошибка вызова.</remarks>
    public FiscatOutcome<TOther> As<TOther>()
    {
        var failure = Failure;
        // Callers must check IsSuccess before calling As, because a success has no TOther data to
        // carry over.
        if (failure is null)
            throw new InvalidOperationException("Успешный ответ ФР нельзя привести к другому типу.");
        // The same failure instance is passed on, so Rejected and NoAnswer still tell a refusal
        // from an unknown outcome after conversion.
        return FiscatOutcome<TOther>.Failed(failure);
    }
}
