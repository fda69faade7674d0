/*
 * Orders a file's non-current versions for replay and builds the text and state key that go with
 * each one. PriorOldestFirst does the sorting and uses LabelRank as its second sort key, while
 * StateKey and CommentOf each work on their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Core.Mapping
{
    public static class FileVersionOrder
    {
        /// <summary>
        /// Versions with no creation time sort after all dated ones. Ties fall to the numeric label
        /// and then to an ordinal compare of Id, so the order is the same on every run.
        /// </summary>
        public static IReadOnlyList<SpFileVersion> PriorOldestFirst(IEnumerable<SpFileVersion> versions)
        {
            return versions
                .Where(version => !version.IsCurrent)
                .OrderBy(version => version.CreatedAt ?? DateTimeOffset.MaxValue)
                .ThenBy(version => LabelRank(version.Label))
                .ThenBy(version => version.Id, StringComparer.Ordinal)
                .ToList();
        }

        public static string StateKey(string fileId, string versionId)
        {
            return fileId + "|" + versionId;
        }

        public static string CommentOf(SpFileVersion version)
        {
            string comment = version.Comment?.Trim();
            string author = version.CreatedBy?.Trim();

            if (string.IsNullOrEmpty(comment))
            {
                return string.IsNullOrEmpty(author) ? null : author;
            }

            // Example: the comment "Fixed typo" with the author "Editor" yields "Editor: Fixed
            // typo". A comment that already names the author, in any letter case, is returned
            // unchanged.
            if (string.IsNullOrEmpty(author) || comment.Contains(author, StringComparison.OrdinalIgnoreCase))
            {
                return comment;
            }

            return author + ": " + comment;
        }

        private static double LabelRank(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return double.MaxValue;
            }

            // Labels parse as invariant-culture numbers, so "2.0" ranks before "10.0". Blank or
            // non-numeric labels rank last.
            if (!double.TryParse(label, NumberStyles.Float, CultureInfo.InvariantCulture, out double rank))
            {
                return double.MaxValue;
            }

            return rank;
        }
    }
}
