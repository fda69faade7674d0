/*
 * Reduces a URL or path to a comparable key. An absolute URL keeps only its path, which is then
 * percent-decoded, given forward slashes, stripped of trailing slashes and lower-cased; blank
 * input gives an empty string.
 */
using System;

namespace Portal.SharePoint.Migrate.Core.Mapping
{
    public static class LibraryObjectPath
    {
        public static string Normalize(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            string path = url.Trim();
            if (Uri.TryCreate(path, UriKind.Absolute, out Uri absolute))
            {
                path = absolute.AbsolutePath;
            }

            path = Uri.UnescapeDataString(path).Replace('\\', '/').Trim();
            return path.TrimEnd('/').ToLowerInvariant();
        }
    }
}
