using System;

namespace EldeVex.Core.Printing;

/// <summary>Any way the printer can fail, carrying a message the cashier can act on.</summary>
public sealed class PrintException(string message) : Exception(message);
