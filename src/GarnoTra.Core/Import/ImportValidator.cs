namespace GarnoTra.Core.Import;

public static class ImportValidator
{
    /// <summary>Maximum length stored for an ID; what cannot be stored is not accepted.</summary>
    public const int MaxIdLength = 128;

    public const int MaxNameLength = 256;
    public const int MaxValueLength = 1000;
    public const int MaxIssues = 5000;

    /// <summary>Checks the mapping itself, before a sheet is ever judged.</summary>
    public static IReadOnlyList<string> ValidateMapping(ImportMapping m)
    {
        List<string> problems = [];
        if (m.Columns.Count == 0)
        {
            problems.Add("Select at least one column to import.");
        }

        HashSet<int> used = [.. m.Columns.Select(c => c.Index)];
        if (!used.Contains(m.IdColumn))
        {
            problems.Add("The ID column must be one of the imported columns.");
        }

        if (m.NameColumn is { } n && !used.Contains(n))
        {
            problems.Add("The name column must be one of the imported columns.");
        }

        if (m.PhotoColumn is { } p && !used.Contains(p))
        {
            problems.Add("The photo column must be one of the imported columns.");
        }

        if (m.Columns.Select(c => c.Index).Distinct().Count() != m.Columns.Count)
        {
            problems.Add("A source column is mapped more than once.");
        }

        foreach (ColumnMapping c in m.Columns.Where(c => !FieldKey.IsValid(c.FieldKey)))
        {
            problems.Add($"\"{c.FieldKey}\" is not a valid field name. Use letters, digits and _ only, starting with a letter.");
        }

        // Grouped case-insensitively to match the comparer of the per-row fields dictionary, where
        // "Dept" and "dept" would overwrite each other.
        IEnumerable<IGrouping<string, ColumnMapping>> dupKeys =
            m.Columns.GroupBy(c => c.FieldKey, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1);
        foreach (IGrouping<string, ColumnMapping> g in dupKeys)
        {
            problems.Add($"The field name \"{g.Key}\" is used by more than one column.");
        }

        return problems;
    }

    /// <summary>
    /// Validates every row without writing anything. Pure: the store supplies
    /// the current set of IDs via <paramref name="existingIds"/>.
    /// </summary>
    public static ImportPlan Validate(
        IEnumerable<IReadOnlyList<string>> dataRows,
        int firstDataRowNumber,
        ImportMapping mapping,
        IReadOnlySet<string> existingIds)
    {
        IReadOnlyList<string> problems = ValidateMapping(mapping);
        if (problems.Count > 0)
        {
            // All mapping problems are reported together in one exception message.
            throw new ArgumentException(string.Join(" ", problems), nameof(mapping));
        }

        List<ImportIssue> issues = [];
        void Issue(int row, string col, IssueSeverity sev, string msg)
        {
            // Issues beyond the cap are dropped silently; row counters keep counting.
            if (issues.Count < MaxIssues)
            {
                issues.Add(new ImportIssue(row, col, sev, msg));
            }
        }

        List<ImportRow> rows = [];
        Dictionary<string, int> seenInFile = new(StringComparer.OrdinalIgnoreCase);
        int rowsRead = 0, blank = 0, rejected = 0, skipped = 0;
        // Starts one below so the increment at loop top gives the first row its number, e.g. 2
        // gives 2, 3, 4.
        int rowNumber = firstDataRowNumber - 1;

        foreach (IReadOnlyList<string> raw in dataRows)
        {
            rowNumber++;
            // Rows shorter than the mapping read missing cells as empty instead of failing.
            string V(int i) => i < raw.Count ? ValueParsers.CleanText(raw[i]) : string.Empty;

            // Only mapped columns decide blankness; a blank row is not counted as read, yet still
            // advances rowNumber so numbers match the sheet.
            if (mapping.Columns.All(c => V(c.Index).Length == 0))
            {
                blank++;
                continue;
            }

            rowsRead++;
            int errors = 0;
            Dictionary<string, string?> fields = new(StringComparer.OrdinalIgnoreCase);

            foreach (ColumnMapping c in mapping.Columns)
            {
                string v = V(c.Index);
                if (v.Length == 0)
                {
                    if (c.Required)
                    {
                        Issue(rowNumber, c.Header, IssueSeverity.Error, $"{c.Header} is required.");
                        errors++;
                    }

                    fields[c.FieldKey] = null;
                    continue;
                }

                // The value is left out of fields, but the row is rejected anyway.
                if (v.Length > MaxValueLength)
                {
                    Issue(rowNumber, c.Header, IssueSeverity.Error, $"{c.Header} is longer than {MaxValueLength} characters.");
                    errors++;
                    continue;
                }

                switch (c.Type)
                {
                    case Domain.CustomFieldType.Date:
                        if (ValueParsers.TryParseDate(v, mapping.DateOrder, out var iso))
                        {
                            // Stores the normalised form; on failure the raw text stays but the
                            // error rejects the row.
                            v = iso;
                        }
                        else
                        {
                            Issue(rowNumber, c.Header, IssueSeverity.Error, $"\"{v}\" is not a recognised date.");
                            errors++;
                        }

                        break;
                    case Domain.CustomFieldType.Number:
                        if (ValueParsers.TryParseNumber(v, out var num))
                        {
                            v = num;
                        }
                        else
                        {
                            Issue(rowNumber, c.Header, IssueSeverity.Error, $"\"{v}\" is not a number.");
                            errors++;
                        }

                        break;
                    case Domain.CustomFieldType.Photo:
                        // Slashes are exempted so values can be relative paths; bad characters
                        // only warn and the row is still accepted.
                        if (v.IndexOfAny(Path.GetInvalidFileNameChars().Where(ch => ch != '/' && ch != '\\').ToArray()) >= 0)
                        {
                            Issue(rowNumber, c.Header, IssueSeverity.Warning, $"\"{v}\" contains characters not allowed in file names.");
                        }

                        break;
                }

                fields[c.FieldKey] = v;
            }

            // First cannot throw: ValidateMapping guaranteed the ID column is mapped.
            ColumnMapping idCol = mapping.Columns.First(c => c.Index == mapping.IdColumn);
            // Read from the cleaned cell rather than fields, so a Date or Number conversion on the
            // ID column does not change the ID.
            string externalId = V(mapping.IdColumn);

            if (externalId.Length == 0)
            {
                // A required ID column already produced an error in the loop above; this avoids
                // reporting it twice, while errors++ always rejects the row.
                if (!idCol.Required)
                {
                    Issue(rowNumber, idCol.Header, IssueSeverity.Error, $"{idCol.Header} (record ID) is missing.");
                }

                errors++;
            }
            else if (externalId.Length > MaxIdLength)
            {
                Issue(rowNumber, idCol.Header, IssueSeverity.Error, $"ID is longer than {MaxIdLength} characters.");
                errors++;
            }

            if (errors > 0)
            {
                rejected++;
                continue;
            }

            // Only error-free rows get this far, so a rejected row never claims its ID and a later
            // row with the same ID is accepted. Matching ignores case and the first occurrence
            // wins.
            if (seenInFile.TryGetValue(externalId, out int firstRow))
            {
                Issue(rowNumber, idCol.Header, IssueSeverity.Error,
                    $"Duplicate ID \"{externalId}\" — already used on row {firstRow} of this file.");
                rejected++;
                continue;
            }

            // Recorded before the existing-ID check, so a row skipped or rejected for existing
            // still blocks later repeats in the file.
            seenInFile[externalId] = rowNumber;
            bool exists = existingIds.Contains(externalId);
            if (exists)
            {
                // Any policy other than Skip or Reject falls through and the row becomes an
                // update.
                switch (mapping.Duplicates)
                {
                    case DuplicatePolicy.Skip:
                        Issue(rowNumber, idCol.Header, IssueSeverity.Warning,
                            $"ID \"{externalId}\" already exists — row skipped.");
                        skipped++;
                        continue;
                    case DuplicatePolicy.Reject:
                        Issue(rowNumber, idCol.Header, IssueSeverity.Error,
                            $"ID \"{externalId}\" already exists in this project.");
                        rejected++;
                        continue;
                }
            }

            string? name = mapping.NameColumn is { } nc ? V(nc) : null;
            // Unlike the ID, an over-long name is cut to MaxNameLength instead of rejecting the
            // row.
            if (name is not null && name.Length > MaxNameLength)
            {
                name = name[..MaxNameLength];
            }

            string? photo = mapping.PhotoColumn is { } pc ? V(pc) : null;
            // An empty name or photo cell becomes null.
            rows.Add(new ImportRow
            {
                SourceRow = rowNumber,
                ExternalId = externalId,
                DisplayName = string.IsNullOrEmpty(name) ? null : name,
                PhotoFile = string.IsNullOrEmpty(photo) ? null : photo,
                Fields = fields,
                IsUpdate = exists,
            });
        }

        return new ImportPlan
        {
            RowsRead = rowsRead,
            BlankRows = blank,
            RejectedRows = rejected,
            SkippedExisting = skipped,
            Rows = rows,
            Issues = issues,
            Mapping = mapping,
        };
    }
}
