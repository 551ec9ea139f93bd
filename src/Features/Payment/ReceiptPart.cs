namespace EldeVex.Features.Payment;

// Одна строка платёжной части чека.
public sealed record ReceiptPart(string Title, string Amount);
