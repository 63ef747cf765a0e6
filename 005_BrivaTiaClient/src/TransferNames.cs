namespace BrivaTia.Client;

    public static class TransferNames
    {
        static readonly char[] Separators = ['\\', '/'];

        /// <summary>
        /// The count line's format — the only English this module lays down, so it is the one thing a
        /// caller's translation can reach; "{0} + {1} more".
        /// </summary>
        public static string MoreFormat { get; set; } = "{0} + {1} more";

        /// <summary>
        /// The line a screen or banner shows for a transfer: [Name] when the sender named it, else the
        /// first of its items, top-level names or saved names with a count of the rest, else the
        /// topmost part of its current path.
        /// </summary>
        public static string Display(TransferInfo t)
        {
            // A name of only whitespace counts as unnamed.
            if (!string.IsNullOrWhiteSpace(t.Name)) return t.Name!;
            var comps = t.Items.Count > 0 ? t.Items : t.TopLevelNames.Count > 0 ? t.TopLevelNames : t.SavedAs;
            if (comps.Count == 0)
            {
                var cp = t.CurrentPath;
                // Takes the topmost part, not the last, and splits on either separator.
                return cp is { Length: > 0 } ? cp.Split('/', '\\')[0] : "";
            }
            // The count is the largest of the list length and the stated totals, so a list shorter
            // than the real contents still reports the rest; EntryCount is ignored once Items is
            // present.
            var count = Math.Max(Math.Max(comps.Count, t.ItemCount), t.Items.Count > 0 ? 0 : t.EntryCount);
            return count > 1 ? string.Format(MoreFormat, comps[0], count - 1) : comps[0];
        }

        /// <summary>
        /// One path's last part, with separators of either spelling meaning a child —
        /// "holding/x" and "holding\x" have the same last part.
        /// </summary>
        public static string LastPart(string path)
        {
            // Trailing separators are dropped first, so "holding/x/" gives "x"; a path made only
            // of separators gives "".
            var comps = path.TrimEnd(Separators).Split(Separators);
            return comps[^1];
        }
    }
