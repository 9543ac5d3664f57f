/*
 * Holds one page of browse rows, with its index, size and whether another page follows.
 */
using System.Collections.Generic;

namespace FENDANIA.Models.Shared.V1;

public sealed record BrowseAppsResponse(
    int PageIndex,
    int PageSize,
    bool HasNextPage,
    IReadOnlyList<BrowseAppDto> Rows);
