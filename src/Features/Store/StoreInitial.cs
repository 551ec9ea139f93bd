/*
 * Builds supplier display text: a fallback title for blank names, and a one-character placeholder
 * taken from a name.
 */
using System;

namespace EldeVex.Features.Store;

/// <summary>Первая буква названия (для плейсхолдера логотипа).</summary>
internal static class StoreInitial
{
	public static string Of(string? name)
	{
		string s = name ?? string.Empty;
		for (int i = 0; i < s.Length; i++)
		{
			char ch = s[i];
			// Skips leading punctuation and spaces, so "«Ромашка»" yields "Р".
			if (char.IsLetterOrDigit(ch))
				return char.ToUpperInvariant(ch).ToString();
		}
		return string.Empty;
	}
}

internal static class PurchaseTitles
{
	public static string Supplier(string? name)
		=> string.IsNullOrWhiteSpace(name) ? "Поставщик" : name.Trim();
}
