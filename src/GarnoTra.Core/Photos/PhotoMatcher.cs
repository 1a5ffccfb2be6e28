namespace GarnoTra.Core.Photos;

    /// <summary>A file was found but is not a photo we can use.</summary>
    public sealed record InvalidPhotoFile(string FilePath, string Reason);

    /// <summary>
    /// The outcome of a photo folder scan, so the UI can report "N matched, N in the folder but
    /// not in the data, N in the data with no photo".
    /// </summary>
    public sealed class PhotoMatchResult
    {
        public required IReadOnlyList<PhotoMatch> Matches { get; init; }
        public required IReadOnlyList<PhotoMatchCandidate> Missing { get; init; }
        public required IReadOnlyList<string> UnmatchedFiles { get; init; }

        /// <summary>Records whose ID matches more than one image — shown for review, never guessed.</summary>
        public required IReadOnlyList<AmbiguousPhoto> Ambiguous { get; init; }

        /// <summary>
        /// Files that were found but are not usable images. Reporting them here stops a broken
        /// file from looking like a missing photo.
        /// </summary>
        public required IReadOnlyList<InvalidPhotoFile> Invalid { get; init; }
    }

    /// <summary>
    /// Matches photo files onto the records of the chosen data source. The caller supplies the
    /// files it found and the records it wants matched.
    /// </summary>
    public static class PhotoMatcher
    {
        /// <summary>The image types we will accept, matched case-insensitively: .jpg .jpeg .png.</summary>
        public static readonly string[] SupportedExtensions = { ".jpg", ".jpeg", ".png" };

        public static bool HasSupportedExtension(string path)
            => SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lists the photo files in a folder. Only top directory by default; the caller opts into
        /// recursion explicitly. Hidden, system and inaccessible entries are skipped.
        /// </summary>
        public static IReadOnlyList<string> ScanFolder(string folder, bool recursive = false)
        {
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Folder not found: " + folder);

            var options = new EnumerationOptions
            {
                RecurseSubdirectories = recursive,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                MatchCasing = MatchCasing.CaseInsensitive
            };
            // Sorted for a predictable, reproducible order.
            return Directory.EnumerateFiles(folder, "*", options)
                .Where(HasSupportedExtension)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Images are inspected, not just named: a file that is not a usable image is reported as
        /// invalid rather than matched. The inspector defaults to <see cref="ImageFileInspector.Check"/>.
        /// </summary>
        public static PhotoMatchResult Match(
            IReadOnlyList<PhotoMatchCandidate> records,
            IReadOnlyList<string> files,
            PhotoMatchStrategy strategy,
            string? fieldKey = null,
            Func<string, ImageCheck>? inspector = null)
        {
            // Checked up front, so the null-forgiving fieldKey use in Candidates holds for the
            // ByField strategy.
            if (strategy == PhotoMatchStrategy.ByField && string.IsNullOrWhiteSpace(fieldKey))
                throw new ArgumentException("A field must be chosen for field-based matching.", nameof(fieldKey));

            var inspect = inspector ?? ImageFileInspector.Check;
            var invalid = new List<InvalidPhotoFile>();

            var byStem = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var byName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                var check = inspect(file);
                // An invalid file goes into neither index, so a record pointing at it is reported
                // as missing while the file itself shows up under Invalid.
                if (!check.IsValid) { invalid.Add(new InvalidPhotoFile(file, check.Problem ?? "Not a valid image.")); continue; }
                // Both indexes are keyed case-insensitively on trimmed names; "A1.jpg" and
                // "a1.png" share stem "a1" and so make a record with ID A1 ambiguous.
                Add(byStem, Path.GetFileNameWithoutExtension(file).Trim(), file);
                Add(byName, Path.GetFileName(file).Trim(), file);
            }

            var matches = new List<PhotoMatch>();
            var missing = new List<PhotoMatchCandidate>();
            var ambiguous = new List<AmbiguousPhoto>();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A file may match several records; used is shared across records, so one photo can
            // appear in more than one match.
            foreach (var r in records)
            {
                var found = Candidates(r);
                // Every file of an ambiguous set is marked used, so those files are reported only
                // under Ambiguous and never as unmatched.
                if (found.Count == 1) { matches.Add(new PhotoMatch(r.RecordId, r.ExternalId, found[0])); used.Add(found[0]); }
                else if (found.Count > 1) { ambiguous.Add(new AmbiguousPhoto(r.RecordId, r.ExternalId, found)); foreach (var f in found) used.Add(f); }
                else missing.Add(r);
            }

            // A stable order.
            var unmatched = byName.Values.SelectMany(v => v).Where(f => !used.Contains(f))
                .Distinct().OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

            return new PhotoMatchResult { Matches = matches, Missing = missing, UnmatchedFiles = unmatched, Ambiguous = ambiguous, Invalid = invalid };


            IReadOnlyList<string> Candidates(PhotoMatchCandidate r)
            {
                switch (strategy)
                {
                    case PhotoMatchStrategy.ByRecordId:
                        return Lookup(byStem, r.ExternalId);

                    case PhotoMatchStrategy.ByPhotoColumn:
                        if (string.IsNullOrWhiteSpace(r.PhotoColumnValue)) return Array.Empty<string>();
                        // Backslashes become slashes so a Windows path stored in the data is
                        // reduced to its file name on any platform.
                        var photo = Path.GetFileName(r.PhotoColumnValue.Trim().Replace('\\', '/'));
                        // Try the exact name first, then "photo" matching "photo.jpg" with no extension.
                        var byExact = Lookup(byName, photo);
                        return byExact.Count > 0 ? byExact : Lookup(byStem, Path.GetFileNameWithoutExtension(photo));

                    case PhotoMatchStrategy.ByField:
                    default:
                        // A record lacking the chosen field is treated as having no photo rather
                        // than as an error.
                        return r.Fields.TryGetValue(fieldKey!, out var v) ? Lookup(byStem, v) : Array.Empty<string>();
                }
            }
        }

        /// <summary>
        /// Blank keys never match, which keeps records with empty IDs out of the index instead of
        /// matching a file with a blank stem.
        /// </summary>
        private static IReadOnlyList<string> Lookup(Dictionary<string, List<string>> map, string key)
            => string.IsNullOrWhiteSpace(key) || !map.TryGetValue(key.Trim(), out var v) ? new List<string>() : v;

        private static void Add(Dictionary<string, List<string>> map, string key, string file)
        {
            if (!map.TryGetValue(key, out var list)) map[key] = list = new List<string>();
            list.Add(file);
        }
    }
