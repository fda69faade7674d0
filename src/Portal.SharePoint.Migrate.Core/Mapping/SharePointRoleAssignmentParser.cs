/*
 * Converts SharePoint REST JSON responses into migration models: role assignments become list
 * permissions, item rows become library or list items, and group member rows become members. It
 * also reads the next-page link and the unique-permissions flag. Each array reader accepts either
 * a top-level "value" array or the "d.results" envelope, and returns an empty list when neither is
 * present. Rows missing a required id, path or login are skipped. Small private readers turn
 * absent or wrongly typed properties into null, 0 or false, so callers test for those values
 * instead of catching errors.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Core.Mapping;

public static class SharePointRoleAssignmentParser
{
  public static IReadOnlyList<SpPermission> Parse(JsonElement root, string listId)
  {
    // Tries "value" first, then "d.results". If neither exists, default(JsonElement) has ValueKind
    // Undefined, so the check below returns an empty list.
    var rows = ReadArray(root, "value") ?? ReadNestedArray(root, "d", "results") ?? default;
    if (rows.ValueKind != JsonValueKind.Array)
    {
      return Array.Empty<SpPermission>();
    }

    var permissions = new List<SpPermission>();
    foreach (var row in rows.EnumerateArray())
    {
      // MapRow returns null for a row with no member, no usable permission level or no login. Such
      // rows are dropped, so the result can be shorter than the input array.
      var permission = MapRow(row, listId);
      if (permission is not null)
      {
        permissions.Add(permission);
      }
    }

    return permissions;
  }

  public static IReadOnlyList<SpLibraryListItem> ReadLibraryItems(JsonElement root)
  {
    var rows = ReadArray(root, "value") ?? ReadNestedArray(root, "d", "results") ?? default;
    if (rows.ValueKind != JsonValueKind.Array)
    {
      return Array.Empty<SpLibraryListItem>();
    }

    var items = new List<SpLibraryListItem>();
    foreach (var row in rows.EnumerateArray())
    {
      // Both an id and a FileRef are required here. A row with a numeric id outside Int32 range,
      // or with no string FileRef, is skipped.
      var id = ReadItemId(row);
      var fileRef = ReadString(row, "FileRef");
      if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(fileRef))
      {
        continue;
      }

      // FileSystemObjectType: 0 — файл, 1 — папка. Поле может отсутствовать
      // в урезанных выборках, тогда пробуем короткий псевдоним FSObjType.
      var fsType = ReadInt(row, "FileSystemObjectType");
      // A 0 from the long name means either a file or a missing or non-numeric value, so the alias
      // is tried. If the alias is also absent, ReadInt gives 0 and the row counts as a file. Only
      // an explicit 1 marks a folder.
      if (fsType == 0)
      {
        fsType = ReadInt(row, "FSObjType");
      }

      items.Add(
        new SpLibraryListItem
        {
          ItemId = id,
          FileRef = fileRef,
          IsFolder = fsType == 1,
          HasUniqueRoleAssignments = ReadHasUniqueRoleAssignments(row),
        }
      );
    }

    return items;
  }

  public static IReadOnlyList<SpLibraryListItem> ReadListItems(JsonElement root)
  {
    var rows = ReadArray(root, "value") ?? ReadNestedArray(root, "d", "results") ?? default;
    if (rows.ValueKind != JsonValueKind.Array)
    {
      return Array.Empty<SpLibraryListItem>();
    }

    var items = new List<SpLibraryListItem>();
    foreach (var row in rows.EnumerateArray())
    {
      var id = ReadItemId(row);
      if (string.IsNullOrWhiteSpace(id))
      {
        continue;
      }

      // Type detection is the same as in ReadLibraryItems, but FileRef is not required and is
      // stored as an empty string, so these items are identified by id alone.
      var fsType = ReadInt(row, "FileSystemObjectType");
      if (fsType == 0)
      {
        fsType = ReadInt(row, "FSObjType");
      }

      items.Add(
        new SpLibraryListItem
        {
          ItemId = id,
          FileRef = string.Empty,
          IsFolder = fsType == 1,
          HasUniqueRoleAssignments = ReadHasUniqueRoleAssignments(row),
        }
      );
    }

    return items;
  }

  /// <summary>Адрес следующей страницы выборки либо null, если страниц больше нет.</summary>
  public static string? ReadNextLink(JsonElement root)
  {
    // The three spellings are checked in order. An empty or whitespace value is treated like a
    // missing one and falls through to the d.__next check.
    var nextLink =
      ReadString(root, "odata.nextLink")
      ?? ReadString(root, "@odata.nextLink")
      ?? ReadString(root, "nextLink");
    if (!string.IsNullOrWhiteSpace(nextLink))
    {
      return nextLink;
    }

    // Старый JSON-вид SharePoint кладёт ссылку на следующую порцию в d.__next.
    if (root.TryGetProperty("d", out var d))
    {
      // This returns null when "d" exists but has no string "__next", which per the summary means
      // there are no more pages.
      return ReadString(d, "__next");
    }

    return null;
  }

  /// <summary>Явно ли у элемента своя схема прав. Отсутствие значения считается false.</summary>
  public static bool ReadHasUniqueRoleAssignments(JsonElement root)
  {
    // A top-level boolean wins even when it is false. The nested "d" value is read only when the
    // top-level property is absent or not a boolean, and any other type counts as false.
    if (TryBool(root, "HasUniqueRoleAssignments", out var direct))
    {
      return direct;
    }

    return root.TryGetProperty("d", out var d) && TryBool(d, "HasUniqueRoleAssignments", out var nested) && nested;
  }

  private static SpPermission? MapRow(JsonElement row, string listId)
  {
    // Both PascalCase and camelCase member property names are accepted. A row with neither yields
    // no permission.
    if (!row.TryGetProperty("Member", out var member) && !row.TryGetProperty("member", out member))
    {
      return null;
    }

    // A row whose bindings are all limited access or RoleTypeKind 1 has no level and is dropped.
    var level = HighestLevel(row);
    if (level is null)
    {
      return null;
    }

    // Title is the fallback when LoginName is missing, so a login can be a display name. The
    // display name below in turn falls back to the login.
    var login = ReadString(member, "LoginName") ?? ReadString(member, "Title");
    if (string.IsNullOrWhiteSpace(login))
    {
      return null;
    }

    var kind = KindOf(member);
    // Both group kinds share the "group" principal type; PrincipalKind keeps them apart.
    return new SpPermission
    {
      ResourceKind = SpPermissionResourceKind.List,
      ResourceId = listId,
      PrincipalType = kind == SpPrincipalKind.User ? "user" : "group",
      PrincipalKind = kind,
      PrincipalLogin = login,
      PrincipalEmail = ReadString(member, "Email"),
      PrincipalDisplayName = ReadString(member, "Title") ?? login,
      PermissionLevel = level,
    };
  }

  /// <summary>Участники группы SharePoint. Строки без логина и названия пропускаются.</summary>
  public static IReadOnlyList<SpGroupMember> ParseGroupMembers(JsonElement root)
  {
    var rows = ReadArray(root, "value") ?? ReadNestedArray(root, "d", "results") ?? default;
    if (rows.ValueKind != JsonValueKind.Array)
    {
      return Array.Empty<SpGroupMember>();
    }

    var members = new List<SpGroupMember>();
    foreach (var row in rows.EnumerateArray())
    {
      // Uses the same login fallback as MapRow, but DisplayName stays null when Title is absent,
      // unlike in MapRow.
      var login = ReadString(row, "LoginName") ?? ReadString(row, "Title");
      if (string.IsNullOrWhiteSpace(login))
      {
        continue;
      }

      members.Add(
        new SpGroupMember
        {
          Login = login,
          Email = ReadString(row, "Email"),
          DisplayName = ReadString(row, "Title"),
          Kind = KindOf(row),
        }
      );
    }

    return members;
  }

  private static string? HighestLevel(JsonElement row)
  {
    // Bindings may be a plain array or wrapped as RoleDefinitionBindings.results.
    var bindings =
      ReadArray(row, "RoleDefinitionBindings") ??
      ReadNestedArray(row, "RoleDefinitionBindings", "results") ??
      default;
    if (bindings.ValueKind != JsonValueKind.Array)
    {
      return null;
    }

    string? best = null;
    // Starting at 0 lets any mapped level, even rank 1, replace the null start value.
    var bestRank = 0;
    foreach (var binding in bindings.EnumerateArray())
    {
      var name = ReadString(binding, "Name") ?? string.Empty;
      if (name.Contains("limited access", StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      var kind = ReadInt(binding, "RoleTypeKind");
      string? mapped;
      // Known RoleTypeKind values map directly and 1 is discarded. Any other value, including the
      // 0 that ReadInt returns for a missing kind, falls back to PermissionLevelMapper on the role
      // name; a null from it skips the binding.
      switch (kind)
      {
        case 5:
          mapped = "full";
          break;
        case 4:
        case 3:
          mapped = "edit";
          break;
        case 2:
          mapped = "view";
          break;
        case 1:
          mapped = null;
          break;
        default:
          mapped = PermissionLevelMapper.MapSharePointRole(name);
          break;
      }

      if (name.Contains("limited access", StringComparison.OrdinalIgnoreCase))
      {
        mapped = null;
      }

      if (mapped is null)
      {
        continue;
      }

      // Ranks order the levels so the strongest binding wins, and anything unlisted, such as
      // "view", ranks 1. Example: bindings with RoleTypeKind 2 and 3 give view (1) and then edit
      // (3), so "edit" is returned. On ties the first binding is kept because the comparison is
      // strict.
      var rank = mapped switch
      {
        "full" => 5,
        "delete" => 4,
        "edit" => 3,
        "add" => 2,
        _ => 1,
      };
      if (rank > bestRank)
      {
        bestRank = rank;
        best = mapped;
      }
    }

    return best;
  }

  private static SpPrincipalKind KindOf(JsonElement member)
  {
    var odataType = ReadString(member, "odata.type") ?? ReadString(member, "@odata.type") ?? string.Empty;
    var principalType = ReadInt(member, "PrincipalType");
    // Order matters. PrincipalType 8 or an SP.Group odata type is classed as a SharePoint group
    // before PrincipalType 2 or 4 is tested. A bare "Group" in the type name is checked last, so
    // it never overrides 2 or 4.
    if (principalType == 8 || odataType.Contains("SP.Group", StringComparison.OrdinalIgnoreCase))
    {
      return SpPrincipalKind.SharePointGroup;
    }

    if (principalType is 2 or 4)
    {
      return SpPrincipalKind.ActiveDirectoryGroup;
    }

    if (odataType.Contains("Group", StringComparison.OrdinalIgnoreCase))
    {
      return SpPrincipalKind.SharePointGroup;
    }

    return SpPrincipalKind.User;
  }

  private static JsonElement? ReadArray(JsonElement element, string name)
  {
    // Returns null rather than an empty element when the property is missing or is not an array,
    // so callers can chain alternatives with ??.
    return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array ? value : null;
  }

  private static JsonElement? ReadNestedArray(JsonElement element, string objectName, string arrayName)
  {
    return element.TryGetProperty(objectName, out var value) ? ReadArray(value, arrayName) : null;
  }

  private static string? ReadString(JsonElement element, string name)
  {
    return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
  }

  /// <summary>Идентификатор строки: приходит строкой либо числом Int32.</summary>
  private static string? ReadItemId(JsonElement row)
  {
    // Numbers that are fractional or do not fit Int32 give null, so the callers above skip the
    // row.
    if (!row.TryGetProperty("Id", out var value) && !row.TryGetProperty("id", out value))
    {
      return null;
    }

    if (value.ValueKind == JsonValueKind.String)
    {
      return value.GetString();
    }

    return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number.ToString() : null;
  }

  private static int ReadInt(JsonElement element, string name)
  {
    // Missing, non-numeric and out-of-range values all read as 0, which cannot be told apart from
    // an explicit 0.
    return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
      ? number
      : 0;
  }

  private static bool TryBool(JsonElement element, string name, out bool value)
  {
    // The out value is false whenever the method returns false, so it carries meaning only after a
    // true result.
    value = false;
    if (!element.TryGetProperty(name, out var node))
    {
      return false;
    }

    if (node.ValueKind is JsonValueKind.True or JsonValueKind.False)
    {
      value = node.GetBoolean();
      return true;
    }

    return false;
  }
}
