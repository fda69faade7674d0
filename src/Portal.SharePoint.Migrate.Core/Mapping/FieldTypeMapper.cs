/*
 * Converts SharePoint column definitions and item values into the portal's field-creation requests
 * and value shapes. MapField decides whether a column is migrated and which portal type it gets,
 * and BuildSettings adds the choice, person and lookup settings. MapFieldValue converts one raw
 * item value, often a JsonElement that Unwrap turns into plain CLR values, into the shape that
 * type expects. Lookup and person columns are the deferred kinds. Lookup values need an item-id
 * map of already migrated items, and MapPersonFieldValueAsync resolves people through a
 * caller-supplied callback. ReadLookupSchema writes the same lookupListId and allowMultiple
 * setting keys that TryGetLookupListId and IsTruthy read later.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Models;
using Portal.SharePoint.Migrate.Core.Services;

namespace Portal.SharePoint.Migrate.Core.Mapping;

public static class FieldTypeMapper
{
    /// <summary>
    /// Returns null for every column that should not become a portal field. That covers hidden or
    /// chrome columns, the five read-only system names, skipped library columns, unmapped types,
    /// the normalized names item_number and created_by, reserved library names, and lookups whose
    /// target cannot be resolved. sortOrder is passed through unchanged.
    /// </summary>
    public static PortalFieldCreateRequest? MapField(
        SpField field,
        int sortOrder,
        IReadOnlyDictionary<string, PortalLookupTarget>? lookupTargetMap = null,
        bool forLibrary = false)
    {
        // Hidden and chrome columns are skipped whether or not they are read-only. The read-only
        // test below only applies to the five listed names, so a writable column named ID still
        // passes.
        var hasChrome = field.IsHidden || IsSharePointChromeField(field.InternalName);
        // Skip read-only system columns (ID, Modified, Created, Author, Editor).
        if (hasChrome || (field.IsReadOnly && field.InternalName is ("ID" or "Modified" or "Created" or "Author" or "Editor")))
            return null;

        if (forLibrary && DocumentLibraryFields.ShouldSkipSharePointColumn(field))
            return null;

        // Only FilteredLookupField is matched ignoring case. Every other type name must match
        // exactly after trimming, so a lower-case "text" falls to the null arm and the column is
        // dropped.
        var spType = CanonicalSharePointType(field.FieldType.Trim());
        // A DateTime column whose format setting is "dateonly" in any case becomes date, and every
        // other format becomes datetime. Taxonomy types and unknown types map to null on purpose,
        // and so do calculated columns with an unrecognized output type.
        var portalType = spType switch
        {
            "Text" or "Computed" => "text",
            "Note" => IsTruthy(field.Settings, "richText") ? "html_text" : "multiline_text",
            "Choice" or "MultiChoice" => "choice",
            "Currency" or "Number" => "number",
            "DateTime" => field.Settings.TryGetValue("format", out var format)
                && string.Equals(format?.ToString(), "DateOnly", StringComparison.OrdinalIgnoreCase)
                    ? "date"
                    : "datetime",
            "Boolean" => "boolean",
            "User" or "UserMulti" => "person",
            "Lookup" or "LookupMulti" or "FilteredLookupField" => "lookup",
            "URL" => "link",
            "Calculated" => MapCalculatedPortalType(field),
            "TaxonomyFieldType" or "TaxonomyFieldTypeMulti" => null,
            _ => null
        };

        if (portalType is null)
            return null;

        // The reserved-name checks below compare against the normalized form, so they run after
        // normalization, not on the raw SharePoint name.
        var internalName = NormalizeInternalName(field.InternalName);
        if (internalName is "item_number" or "created_by")
            return null;

        if (forLibrary && DocumentLibraryFields.IsPortalReserved(internalName))
            return null;

        var settings = BuildSettings(field, portalType, lookupTargetMap);
        // A lookup with no settings has no resolvable target list, so the column is dropped
        // instead of being created without a target.
        if (portalType == "lookup" && settings is null)
            return null;

        // A calculated column always carries a settings object, which is empty when BuildSettings
        // produced none.
        if (field.FieldType.Equals("Calculated", StringComparison.OrdinalIgnoreCase) && settings is null)
            settings = [];

        return new PortalFieldCreateRequest
        {
            InternalName = internalName,
            Title = field.Title,
            FieldType = portalType,
            IsRequired = field.IsRequired,
            SortOrder = sortOrder,
            Settings = settings
        };
    }

    /// <summary>
    /// Unwrap runs first, so a JsonElement holding null yields null before any conversion. Person
    /// values here get the display-only form with no principal id, and lookup values are resolved
    /// through itemIdMap. Text, Computed, Note and unknown types all become strings.
    /// </summary>
    public static object? MapFieldValue(
        SpField field,
        object? value,
        IReadOnlyDictionary<string, string>? itemIdMap = null)
    {
        value = Unwrap(value);
        if (value is null)
            return null;

        return CanonicalSharePointType(field.FieldType.Trim()) switch
        {
            "Boolean" => ToBool(value),
            "Number" or "Currency" => ToNumber(value),
            "DateTime" => ToDateTime(value),
            "Choice" => MapChoice(value),
            "MultiChoice" => MapMultiChoice(value),
            "URL" => MapUrl(value),
            "User" or "UserMulti" => MapPerson(value),
            "Lookup" => MapLookup(value, itemIdMap, field, allowMultiple: false),
            "LookupMulti" => MapLookup(value, itemIdMap, field, allowMultiple: true),
            "FilteredLookupField" => MapLookup(
                value,
                itemIdMap,
                field,
                allowMultiple: IsTruthy(field.Settings, "allowMultiple")),
            "Calculated" => MapCalculatedValue(field, value),
            "Note" when IsTruthy(field.Settings, "richText") => value.ToString(),
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Matches only FilteredLookupField, ignoring case and surrounding whitespace.
    /// </summary>
    public static bool IsFilteredLookupType(string? fieldType)
        => fieldType is not null
           && fieldType.Trim().Equals("FilteredLookupField", StringComparison.OrdinalIgnoreCase);

    public static bool IsLookupFieldType(string? fieldType)
    {
        if (string.IsNullOrWhiteSpace(fieldType))
            return false;

        return CanonicalSharePointType(fieldType.Trim()) is "Lookup" or "LookupMulti" or "FilteredLookupField";
    }

    /// <summary>
    /// Unlike IsLookupFieldType, this comparison is case-sensitive after trimming.
    /// </summary>
    public static bool IsUserFieldType(string? fieldType)
    {
        if (string.IsNullOrWhiteSpace(fieldType))
            return false;

        return fieldType.Trim() is "User" or "UserMulti";
    }

    /// <summary>
    /// Deferred types are lookup and user columns, whose values depend on other migrated items or
    /// on principal resolution.
    /// </summary>
    public static bool IsDeferredFieldType(string? fieldType)
        => IsLookupFieldType(fieldType) || IsUserFieldType(fieldType);

    /// <summary>
    /// SharePoint stores lookup richness on the field: <c>List</c> (target list GUID), <c>Mult</c>, and
    /// optional <c>Property SupportsMultipleValues</c>.
    /// </summary>
    public static void ReadLookupSchema(string? schemaXml, string currentListId, Dictionary<string, object?> settings)
    {
        if (string.IsNullOrWhiteSpace(schemaXml))
            return;

        XElement root;
        try
        {
            // Malformed XML leaves settings untouched instead of throwing.
            root = XElement.Parse(schemaXml);
        }
        catch (System.Xml.XmlException)
        {
            return;
        }

        var listRef = root.Attribute("List")?.Value?.Trim();
        if (!string.IsNullOrEmpty(listRef))
        {
            // A List attribute of "Self" means the lookup points at its own list, so the caller's
            // current list id is stored in its place.
            settings["lookupListId"] = listRef.Equals("Self", StringComparison.OrdinalIgnoreCase)
                ? currentListId
                : listRef;
        }

        if (string.Equals(root.Attribute("Mult")?.Value, "TRUE", StringComparison.OrdinalIgnoreCase))
            settings["allowMultiple"] = true;

        // Property elements are matched by local name anywhere in the tree, so namespaced schema
        // XML is still read.
        foreach (var property in root.Descendants().Where(e => e.Name.LocalName == "Property"))
        {
            var name = property.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value;
            var value = property.Elements().FirstOrDefault(e => e.Name.LocalName == "Value")?.Value;
            if (string.Equals(name, "SupportsMultipleValues", StringComparison.OrdinalIgnoreCase)
                && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
            {
                settings["allowMultiple"] = true;
            }
        }
    }

    /// <summary>
    /// Only the FilteredLookupField spelling is normalized, and every other string is returned as
    /// given.
    /// </summary>
    private static string CanonicalSharePointType(string spType) =>
        spType.Equals("FilteredLookupField", StringComparison.OrdinalIgnoreCase)
            ? "FilteredLookupField"
            : spType;

    /// <summary>
    /// Each element of a sequence is resolved in order, one await at a time, and null elements or
    /// unmapped results are skipped. Only a FieldType of exactly "UserMulti" returns the whole
    /// list. Any other type returns the first mapped entry, or null when the list is empty.
    /// </summary>
    public static async Task<object?> MapPersonFieldValueAsync(
        SpField field,
        object? value,
        Func<string, string?, string?, Task<ResolvedPrincipal?>> resolvePrincipal,
        CancellationToken cancellationToken = default)
    {
        value = Unwrap(value);
        if (value is null)
            return null;

        if (IsSequence(value, out var items))
        {
            var mapped = new List<object>();
            foreach (var item in items!)
            {
                if (item is null) continue;
                var m = await MapResolvedPersonAsync(item, resolvePrincipal, cancellationToken);
                if (m is not null) mapped.Add(m);
            }
            return field.FieldType == "UserMulti" ? mapped : mapped.FirstOrDefault();
        }

        return await MapResolvedPersonAsync(value, resolvePrincipal, cancellationToken);
    }

    /// <summary>
    /// The key passed to the resolver prefers email, then display name, then the value's text. For
    /// example, a dictionary holding only Title "Ann" passes "Ann" as raw, a null email and "Ann"
    /// as the display name. A null result from the resolver falls back to MapSinglePerson, which
    /// carries no principal id.
    /// </summary>
    private static async Task<object?> MapResolvedPersonAsync(
        object value,
        Func<string, string?, string?, Task<ResolvedPrincipal?>> resolvePrincipal,
        CancellationToken cancellationToken)
    {
        value = Unwrap(value) ?? value;
        var raw = value.ToString() ?? string.Empty;
        string? email = null;
        string? displayName = null;

        if (value is Dictionary<string, object?> dict)
        {
            email = ReadDict(dict, "Email", "email")?.ToString();
            var display = ReadDict(dict, "LookupValue", "lookupValue", "Title", "title", "displayName", "DisplayName")
                ?? email;
            displayName = display?.ToString();
            raw = email ?? displayName ?? raw;
        }

        var resolved = await resolvePrincipal(raw, email, displayName);
        if (resolved is null)
            return MapSinglePerson(value);

        return new Dictionary<string, object?>
        {
            ["principalType"] = resolved.PrincipalType,
            ["id"] = resolved.Id,
            ["display"] = resolved.Display
        };
    }

    /// <summary>
    /// Output types are compared after lowercasing. Date output maps to datetime, not date. A
    /// missing or unknown output type returns null, which makes MapField drop the column.
    /// </summary>
    private static string? MapCalculatedPortalType(SpField field)
    {
        var outputType = field.Settings.GetValueOrDefault("outputType")?.ToString()?.Trim() ?? "";
        return outputType.ToLowerInvariant() switch
        {
            "text" or "string" => "text",
            "number" or "integer" or "currency" => "number",
            "date" or "datetime" => "datetime",
            "bool" or "boolean" => "boolean",
            _ => null
        };
    }

    /// <summary>
    /// Uses the same output-type table as MapCalculatedPortalType, so each value's shape matches
    /// the portal type the column was created with.
    /// </summary>
    private static object? MapCalculatedValue(SpField field, object? value)
    {
        value = Unwrap(value);
        if (value is null)
            return null;

        return MapCalculatedPortalType(field) switch
        {
            "number" => ToNumber(value),
            "datetime" => ToDateTime(value),
            "boolean" => ToBool(value),
            "text" => value.ToString(),
            _ => value.ToString()
        };
    }

    /// <summary>
    /// These names are compared exactly, so only this exact casing counts as chrome.
    /// </summary>
    private static bool IsSharePointChromeField(string name) =>
        name is "ContentType" or "Attachments" or "FileLeafRef" or "LinkTitle" or "ServerUrl" or "FSObjType"
            or "AppAuthor" or "AppEditor" or "LinkTitleNoMenu" or "LinkTitle2" or "FileDirRef" or "Edit"
            or "GUID" or "DocIcon" or "FileRef" or "ScopeId" or "Combine" or "EncodedAbsUrl" or "BaseName"
            or "UniqueId" or "PermMask" or "MetaInfo" or "_UIVersionString" or "FolderChildCount"
            or "_ModerationStatus" or "_ModerationComments" or "RepairDocument" or "SelectFilename"
            or "ItemChildCount" or "HTML_x0020_File_x0020_Type";

    /// <summary>
    /// Title is special-cased so any casing of it becomes "title". Other names go through
    /// SlugHelper, and hyphens then become underscores.
    /// </summary>
    private static string NormalizeInternalName(string name)
    {
        var trimmed = name.Trim();
        if (string.Equals(trimmed, "Title", StringComparison.OrdinalIgnoreCase))
            return "title";

        return SlugHelper.ToSlug(trimmed).Replace('-', '_');
    }

    /// <summary>
    /// A choice column without a "choices" setting falls through and returns null. Person settings
    /// always allow users and groups. Lookup settings exist only when a target map is given, the
    /// field has a usable list id and that id resolves to a target. Every other case returns null.
    /// </summary>
    private static Dictionary<string, object?>? BuildSettings(
        SpField field,
        string portalType,
        IReadOnlyDictionary<string, PortalLookupTarget>? lookupTargetMap)
    {
        if (portalType == "choice" && field.Settings.TryGetValue("choices", out var choices))
        {
            var settings = new Dictionary<string, object?> { ["choices"] = choices };
            if (field.FieldType == "MultiChoice")
                settings["allowMultiple"] = true;
            return settings;
        }

        if (portalType == "person")
        {
            return new Dictionary<string, object?>
            {
                ["allowUsers"] = true,
                ["allowGroups"] = true,
                ["allowMultiple"] = field.FieldType == "UserMulti"
            };
        }

        if (portalType == "lookup" && lookupTargetMap != null
            && TryGetLookupListId(field, out var lookupListId)
            && TryResolveLookupTarget(lookupTargetMap, lookupListId, out var target))
        {
            var settings = new Dictionary<string, object?>();
            // A target that is a library gets its id under lookupLibraryId, and a list target gets
            // it under lookupListId.
            if (target.IsLibrary)
                settings["lookupLibraryId"] = target.PortalId;
            else
                settings["lookupListId"] = target.PortalId;

            if (field.FieldType == "LookupMulti"
                || IsTruthy(field.Settings, "allowMultiple"))
            {
                settings["allowMultiple"] = true;
            }

            return settings;
        }

        return null;
    }

    /// <summary>
    /// The raw setting is normalized through SharePointId.Normalize. The result is rejected when it
    /// is empty or equal to Guid.Empty.ToString().
    /// </summary>
    public static bool TryGetLookupListId(SpField field, out string lookupListId)
    {
        lookupListId = string.Empty;
        if (!field.Settings.TryGetValue("lookupListId", out var raw) || raw is null)
            return false;

        lookupListId = SharePointId.Normalize(raw.ToString());
        return lookupListId.Length > 0 && lookupListId != Guid.Empty.ToString();
    }

    private static bool TryResolveLookupTarget(
        IReadOnlyDictionary<string, PortalLookupTarget> lookupTargetMap,
        string lookupListId,
        out PortalLookupTarget target)
    {
        // Tries an exact key first. If that fails, it scans every entry and normalizes each key,
        // so a map keyed in another id format still matches, at linear cost.
        if (lookupTargetMap.TryGetValue(lookupListId, out target!))
            return true;

        foreach (var entry in lookupTargetMap)
        {
            if (SharePointId.Normalize(entry.Key) == lookupListId)
            {
                target = entry.Value;
                return true;
            }
        }

        target = null!;
        return false;
    }

    /// <summary>
    /// Strings count only if bool.TryParse accepts them, so "1" yields null, while the integer 1
    /// yields true. Any other type yields null.
    /// </summary>
    private static bool? ToBool(object value)
    {
        value = Unwrap(value);
        return value switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var parsed) => parsed,
            int or long => Convert.ToInt64(value) != 0,
            double d => d != 0,
            _ => null
        };
    }

    /// <summary>
    /// Boxed numbers convert straight to decimal, and a double outside decimal's range makes
    /// Convert.ToDecimal throw OverflowException. Text is parsed with NumberStyles.Any in the
    /// invariant culture, so "1,234.50" gives 1234.50. Text that cannot be parsed gives null.
    /// </summary>
    private static object? ToNumber(object value)
    {
        if (value is double or float or decimal or int or long)
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);

        return decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Dates and offsets are written in the round-trip "o" format. Text without an offset is read
    /// as UTC, and text that cannot be parsed is passed through unchanged instead of being dropped.
    /// </summary>
    private static string? ToDateTime(object value)
    {
        if (value is DateTime dt)
            return dt.ToString("o");
        if (value is DateTimeOffset dto)
            return dto.ToString("o");

        return DateTime.TryParse(
            value.ToString(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed.ToString("o")
            : value.ToString();
    }

    /// <summary>
    /// A sequence yields its first non-empty entry, so [null, "", "Red"] gives "Red", and an empty
    /// sequence gives null.
    /// </summary>
    private static object? MapChoice(object value)
    {
        if (IsSequence(value, out var items))
            return items!.Select(x => x?.ToString()).FirstOrDefault(x => !string.IsNullOrEmpty(x));

        return value.ToString();
    }

    /// <summary>
    /// Match a migration choice value to the field's catalog, ignoring case and surrounding whitespace;
    /// append the normalized label when it is new.
    /// </summary>
    public static string MatchOrExtendChoice(IList<string> choices, string raw, out bool added)
    {
        var normalized = raw.Replace('\u00A0', ' ').Trim();
        added = false;

        // Blank input returns an empty string, leaves the list untouched and reports added as
        // false.
        if (normalized.Length == 0)
            return string.Empty;

        // The first match wins and is returned with its stored spelling. For example, a raw " open
        // " matches "Open" and returns "Open".
        var existing = choices.FirstOrDefault(choice =>
            string.Equals(choice.Trim(), normalized, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            return existing;

        // The caller's list is changed in place, so later calls with the same label find it
        // instead of adding it twice.
        choices.Add(normalized);
        added = true;
        return normalized;
    }

    /// <summary>
    /// Always returns a list of non-empty strings or null. A single value is wrapped in a
    /// one-element list, and an empty result becomes null.
    /// </summary>
    private static object? MapMultiChoice(object value)
    {
        if (IsSequence(value, out var items))
        {
            var multi = items!
                .Select(x => x?.ToString())
                .Where(x => !string.IsNullOrEmpty(x))
                .Cast<string>()
                .ToList();
            return multi.Count > 0 ? multi : null;
        }

        var single = value.ToString();
        return string.IsNullOrEmpty(single) ? null : new List<string> { single };
    }

    /// <summary>
    /// A dictionary without a url entry yields null. A plain value becomes a link with a url and no
    /// description key.
    /// </summary>
    private static object? MapUrl(object value)
    {
        if (value is Dictionary<string, object?> dict)
        {
            var url = ReadDict(dict, "Url", "url");
            var description = ReadDict(dict, "Description", "description");
            return url is null
                ? null
                : new Dictionary<string, object?>
                {
                    ["url"] = url.ToString(),
                    ["description"] = description?.ToString()
                };
        }

        return new Dictionary<string, object?> { ["url"] = value.ToString() };
    }

    /// <summary>
    /// A sequence always yields a list, which may be empty, even for a single-user column.
    /// MapSinglePerson never returns null, so the filter keeps every entry.
    /// </summary>
    private static object? MapPerson(object value)
    {
        if (IsSequence(value, out var items))
            return items!.Where(x => x is not null).Select(x => MapSinglePerson(x!)).Where(x => x is not null).ToList();

        return MapSinglePerson(value);
    }

    /// <summary>
    /// Display falls back to the email and then to "unknown". No id is produced, and principalType
    /// is always "user".
    /// </summary>
    private static object? MapSinglePerson(object value)
    {
        if (value is Dictionary<string, object?> dict)
        {
            var email = ReadDict(dict, "Email", "email");
            var display = ReadDict(dict, "LookupValue", "lookupValue", "Title", "title", "displayName", "DisplayName");
            return new Dictionary<string, object?>
            {
                ["principalType"] = "user",
                ["display"] = (display ?? email)?.ToString() ?? "unknown"
            };
        }

        return new Dictionary<string, object?>
        {
            ["principalType"] = "user",
            ["display"] = value.ToString() ?? "unknown"
        };
    }

    private static object? MapLookup(
        object value,
        IReadOnlyDictionary<string, string>? itemIdMap,
        SpField field,
        bool allowMultiple)
    {
        // Text in the ";#" form becomes id and display pairs. A plain "5" is left as a string and
        // later treated as an item id.
        if (value is string rawText && TryParseLookupText(rawText, out var parsed))
            value = parsed;

        if (IsSequence(value, out var items))
        {
            var mapped = items!
                .Where(x => x is not null)
                .Select(x => MapLookupSingle(x!, itemIdMap, field))
                .Where(x => x is not null)
                .ToList();
            if (mapped.Count == 0)
                return null;
            // When several lookup values map but the column is single-valued, only the first is
            // kept.
            return allowMultiple ? mapped : mapped[0];
        }

        var single = MapLookupSingle(value, itemIdMap, field);
        if (single is null)
            return null;
        return allowMultiple ? new List<object> { single } : single;
    }

    /// <summary>
    /// A resolved id yields itemId and display, with display falling back to the portal id. An
    /// unresolved value yields only its display text, or null when there is none, so MapLookup
    /// drops it.
    /// </summary>
    private static object? MapLookupSingle(object value, IReadOnlyDictionary<string, string>? itemIdMap, SpField field)
    {
        value = Unwrap(value) ?? value;
        string? lookupId = null;
        string? display = null;

        if (value is Dictionary<string, object?> dict)
        {
            lookupId = ReadDict(dict, "LookupId", "lookupId", "Id", "id")?.ToString();
            display = ReadDict(dict, "LookupValue", "lookupValue", "Title", "title", "display")?.ToString();
        }
        else
        {
            lookupId = value.ToString();
        }

        if (lookupId is not null && itemIdMap is not null
            && TryResolveItemId(itemIdMap, field, lookupId, out var portalId))
        {
            return new Dictionary<string, object?>
            {
                ["itemId"] = portalId,
                ["display"] = display ?? portalId
            };
        }

        return display;
    }

    /// <summary>
    /// Splits on ";#" and reads even positions as ids and odd positions as displays. For example,
    /// "3;#Alpha;#7;#Beta" gives ids 3 and 7 with displays Alpha and Beta. An empty id skips its
    /// pair, and a trailing id with no display gets a null display.
    /// </summary>
    private static bool TryParseLookupText(string text, out List<Dictionary<string, object?>> pairs)
    {
        pairs = [];
        if (!text.Contains(";#", StringComparison.Ordinal))
            return false;

        var parts = text.Split(";#");
        for (var i = 0; i < parts.Length; i += 2)
        {
            var id = parts[i].Trim();
            if (id.Length == 0)
                continue;

            var display = i + 1 < parts.Length ? parts[i + 1] : null;
            pairs.Add(new Dictionary<string, object?>
            {
                ["LookupId"] = id,
                ["LookupValue"] = string.IsNullOrEmpty(display) ? null : display
            });
        }

        return pairs.Count > 0;
    }

    private static bool TryResolveItemId(
        IReadOnlyDictionary<string, string> itemIdMap,
        SpField field,
        string lookupId,
        out string portalId)
    {
        // A field with a target list resolves by the list-qualified key only: the bare item id
        // belongs to whichever list wrote it last. The bare id serves a field with no target list.
        if (TryGetLookupListId(field, out var lookupListId))
            return itemIdMap.TryGetValue(SharePointId.ItemKey(lookupListId, lookupId), out portalId!);

        // The bare item id serves a field with no target list.
        return itemIdMap.TryGetValue(lookupId, out portalId!);
    }

    /// <summary>
    /// Only a boolean true, or text that bool.TryParse reads as true, counts. Both 1 and "1" give
    /// false.
    /// </summary>
    private static bool IsTruthy(Dictionary<string, object?> settings, string key)
    {
        if (!settings.TryGetValue(key, out var raw) || raw is null)
            return false;
        return Unwrap(raw) switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var p) => p,
            _ => false
        };
    }

    /// <summary>
    /// Key order sets priority. Exact matches are tried first, and then a case-insensitive scan
    /// runs. Null values are skipped, so a later key can still supply the value.
    /// </summary>
    private static object? ReadDict(Dictionary<string, object?> dict, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (dict.TryGetValue(key, out var value) && value is not null)
                return Unwrap(value);
        }

        foreach (var kv in dict)
        {
            if (keys.Any(k => string.Equals(k, kv.Key, StringComparison.OrdinalIgnoreCase)) && kv.Value is not null)
                return Unwrap(kv.Value);
        }

        return null;
    }

    /// <summary>
    /// Strings, byte arrays and dictionaries are not treated as sequences, even though they are
    /// enumerable. Items are unwrapped as they are copied. An empty enumerable still returns true
    /// with an empty list.
    /// </summary>
    private static bool IsSequence(object? value, out List<object?>? items)
    {
        items = [];
        if (value is string or byte[] or System.Collections.IDictionary)
            return false;

        if (value is not System.Collections.IEnumerable enumerable)
            return false;

        foreach (var item in enumerable)
            items.Add(Unwrap(item));

        return true;
    }

    /// <summary>
    /// Converts a JsonElement recursively into CLR values, and returns any other value as it is.
    /// JSON objects become dictionaries with case-insensitive keys, which the Dictionary&lt;string,
    /// object?&gt; checks and ReadDict rely on.
    /// </summary>
    internal static object? Unwrap(object? value)
    {
        if (value is null)
            return null;

        if (value is JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.Undefined or JsonValueKind.Null => null,
                JsonValueKind.String => element.GetString(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
                JsonValueKind.Array => element.EnumerateArray().Select(x => Unwrap(x)).ToList(),
                JsonValueKind.Object => element.EnumerateObject().ToDictionary(
                    p => p.Name,
                    p => Unwrap(p.Value),
                    StringComparer.OrdinalIgnoreCase),
                _ => element.ToString()
            };
        }

        return value;
    }
}
