/*
 * Loads record rows for a project in one of two ways: each distinct id fetched singly, or a
 * status-filtered query paged 500 rows at a time. Label builds the display text for a row.
 */
using GarnoTra.Core.Services;

namespace GarnoTra.Rendering;

/// <summary>Loads a page of record rows for a project, by explicit id list or status filter.</summary>
internal static class CardSource
{
    private const int PageSize = 500;

    public static async Task<List<RecordRow>> LoadAsync(IRecordService records, Guid projectId, IReadOnlyList<Guid>? ids, RecordStatusFilter filter, CancellationToken ct)
    {
        var rows = new List<RecordRow>();
        if (ids is not null)
        {
            // Ids are deduplicated keeping first-occurrence order, and ids with no record are
            // skipped silently.
            foreach (var id in ids.Distinct())
            {
                var row = await records.GetAsync(id, ct);
                if (row is not null) rows.Add(row);
            }
            return rows;
        }

        int skip = 0;
        while (true)
        {
            var page = await records.QueryAsync(new RecordQuery(projectId, null, filter, skip, PageSize), ct);
            rows.AddRange(page.Items);
            // Stops on a short page or once the reported total is reached.
            if (page.Items.Count < PageSize || rows.Count >= page.Total) break;
            skip += PageSize;
        }
        return rows;
    }

    public static string Label(RecordRow row) => string.IsNullOrWhiteSpace(row.DisplayName) ? row.ExternalId : $"{row.ExternalId} ({row.DisplayName})";
}
