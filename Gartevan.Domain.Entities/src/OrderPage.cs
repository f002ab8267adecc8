/*
 * Holds one page of orders alongside a nullable next-page cursor string.
 */
using System.Collections.Generic;

namespace Gartevan.Domain.Entities;

public sealed record OrderPage(
    IReadOnlyList<Order> Orders,
    string? NextCursor);
