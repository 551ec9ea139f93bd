/*
 * Pairs a store product with a quantity and computes the line's whole-number total.
 */
using System;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Services;

public sealed record CartLine(StoreProductDto Product, decimal Qty)
{
    /// <summary>
    /// Halves round away from zero, so a product of 2.5 gives 3, not 2.
    /// </summary>
    public int LineTotal => (int)Math.Round(Product.Price * Qty, MidpointRounding.AwayFromZero);
}
