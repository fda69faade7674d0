/*
 * Converts a SharePoint list view into a Portal view draft. Field names become columns through a
 * caller-supplied name map, and the row limit becomes a bounded page size. The CAML query is
 * parsed for sort order, the first group-by level and a filter flattened to one level. Anything
 * that cannot be carried over is recorded as a readable note in the draft rather than raised as an
 * error. ResolveColumn is the one place where CAML field references are matched against the map,
 * and it adds a note for each miss, while IsFormView and IsRssView let callers set aside form
 * pages and feed views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Core.Mapping;

/// <summary>Разобранное представление SharePoint, готовое к переносу в Portal.</summary>
public sealed class PortalViewDraft
{
  /// <summary>Название из SharePoint.</summary>
  public required string Title { get; init; }

  /// <summary>Латинский slug, уникальный в пределах списка.</summary>
  public required string Slug { get; init; }

  /// <summary>Представление SharePoint по умолчанию.</summary>
  public bool IsDefault { get; init; }

  /// <summary>Сделать ли представление представлением по умолчанию в Portal.</summary>
  public bool AdoptDefaultView { get; init; }

  /// <summary>Готовый config представления Portal: columns, sort, filter, groupBy, pageSize.</summary>
  public Dictionary<string, object> Config { get; init; } = new();

  /// <summary>Замечания о том, что при переносе представления потеряно.</summary>
  public List<string> Notes { get; init; } = new();
}

/// <summary>Перевод списка представлений SharePoint в конфигурацию представлений Portal.</summary>
public static class SharePointViewMapper
{
  /// <summary>Страница формы элемента (NewForm, EditForm, DispForm), а не представление списка.</summary>
  public static bool IsFormView(SpListView view)
  {
    // A null URL is treated as empty so the title check below still runs. Matches are
    // case-insensitive substrings anywhere in the URL.
    var url = view.ServerRelativeUrl ?? string.Empty;
    if (
      url.Contains("newform.aspx", StringComparison.OrdinalIgnoreCase) ||
      url.Contains("editform.aspx", StringComparison.OrdinalIgnoreCase) ||
      url.Contains("dispform.aspx", StringComparison.OrdinalIgnoreCase)
    )
    {
      return true;
    }

    var title = view.Title.Trim();
    return title.Equals("NewForm", StringComparison.OrdinalIgnoreCase)
        || title.Equals("EditForm", StringComparison.OrdinalIgnoreCase)
        || title.Equals("DispForm", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>Служебное представление RSS-ленты: подписки на SharePoint не переносятся.</summary>
  public static bool IsRssView(SpListView view)
  {
    // The title is matched exactly after trimming, while the URL only has to contain the feed page
    // name.
    if (view.Title.Trim().Equals("RssView", StringComparison.OrdinalIgnoreCase))
    {
      return true;
    }

    var url = view.ServerRelativeUrl ?? string.Empty;
    return url.Contains("rss.aspx", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Перевод. <paramref name="columns"/> сопоставляет внутреннее имя поля SharePoint с колонкой Portal;
  /// поле без соответствия не переносится, и об этом сказано в <see cref="PortalViewDraft.Notes"/>.
  /// </summary>
  public static PortalViewDraft Map(
    SpListView view,
    IReadOnlyDictionary<string, string> columns)
  {
    var notes = new List<string>();

    // Calendar, Gantt and chart views keep their columns, filter and sort, and a note records that
    // their layout is lost. Other types are mapped without a note.
    var type = (view.ViewType ?? string.Empty).Trim().ToUpperInvariant();
    if (type is "CALENDAR" or "GANTT" or "CHART")
    {
      notes.Add($"Представление «{view.Title}» в SharePoint показано как {type}. В Portal это таблица с теми же колонками, фильтром и сортировкой.");
    }

    // ParseQuery overwrites these defaults only when there is a query. Sort is replaced whenever
    // the XML parses, filter only when Where has an expression, and groupBy is added only when its
    // column resolves.
    var config = new Dictionary<string, object>
    {
      ["columns"] = MapColumns(view.FieldNames, columns, notes, view.Title),
      ["pageSize"] = ClampPageSize(view.RowLimit),
      ["selectionMode"] = "multiple",
      ["hideFromSelector"] = view.IsHidden,
      ["showActionsColumn"] = true,
      ["sort"] = new List<Dictionary<string, object>>(),
      ["filter"] = new Dictionary<string, object>
      {
        ["logic"] = "and",
        ["conditions"] = new List<Dictionary<string, object>>(),
      },
    };
    ParseQuery(view.QueryXml, columns, config, notes, view.Title);

    // A title that yields no slug characters falls back to "view".
    var slug = SlugHelper.FromSharePointName(view.Title);
    if (string.IsNullOrWhiteSpace(slug))
    {
      slug = "view";
    }

    // The placeholder title is used only in the returned draft; the notes above use the raw title.
    return new PortalViewDraft
    {
      Title = string.IsNullOrWhiteSpace(view.Title) ? "Представление" : view.Title,
      Slug = slug,
      IsDefault = view.IsDefault,
      AdoptDefaultView = view.IsDefault,
      Config = config,
      Notes = notes,
    };
  }

  private static List<string> MapColumns(
    IReadOnlyList<string> fieldNames,
    IReadOnlyDictionary<string, string> columns,
    List<string> notes,
    string viewTitle)
  {
    var mapped = new List<string>();
    // Field order is kept, and each unmapped field adds a note. Two fields that map to the same
    // Portal column, compared case-insensitively, appear only once.
    foreach (var name in fieldNames)
    {
      if (string.IsNullOrWhiteSpace(name))
      {
        continue;
      }

      if (!columns.TryGetValue(name, out var column) || string.IsNullOrWhiteSpace(column))
      {
        notes.Add($"Представление «{viewTitle}»: колонка «{name}» не перенесена и в таблице Portal не показывается.");
        continue;
      }

      if (!mapped.Contains(column, StringComparer.OrdinalIgnoreCase))
      {
        mapped.Add(column);
      }
    }

    return mapped;
  }

  /// <summary>
  /// Zero or negative limits become 50 and larger ones are capped. For example, 30 stays 30 and
  /// 2000 becomes 500.
  /// </summary>
  private static int ClampPageSize(int rowLimit)
  {
    if (rowLimit < 1)
    {
      return 50;
    }

    return Math.Min(rowLimit, 500);
  }

  private static void ParseQuery(
    string? queryXml,
    IReadOnlyDictionary<string, string> columns,
    Dictionary<string, object> config,
    List<string> notes,
    string viewTitle)
  {
    if (string.IsNullOrWhiteSpace(queryXml))
    {
      return;
    }

    XElement query;
    try
    {
      // The query text can hold several sibling roots such as Where, OrderBy and GroupBy, so it is
      // wrapped in one root to parse as a single element.
      query = XElement.Parse("<Query>" + queryXml + "</Query>");
    }
    catch (XmlException)
    {
      // After this early return the defaults from Map stay in place: an empty sort and an empty
      // "and" filter.
      notes.Add($"Представление «{viewTitle}»: условие SharePoint не разобрано, фильтр и сортировка не перенесены.");
      return;
    }

    // Only the first OrderBy is used. Non-FieldRef children and unresolved fields are skipped, and
    // each miss adds a note through ResolveColumn.
    var orderBy = query.Elements().FirstOrDefault(element => element.Name.LocalName == "OrderBy");
    var sort = new List<Dictionary<string, object>>();
    foreach (var item in orderBy?.Elements() ?? Enumerable.Empty<XElement>())
    {
      if (!item.Name.LocalName.Equals("FieldRef", StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      var column = ResolveColumn(item, columns, notes, viewTitle);
      if (column is null)
      {
        continue;
      }

      var ascending = item.Attribute("Ascending")?.Value;
      // Only an explicit Ascending="FALSE" sorts descending. A missing or any other value sorts
      // ascending.
      var isDesc = string.Equals(ascending, "FALSE", StringComparison.OrdinalIgnoreCase);
      sort.Add(new Dictionary<string, object>
      {
        ["column"] = column,
        ["direction"] = isDesc ? "desc" : "asc",
      });
    }

    config["sort"] = sort;

    var groupBy = query.Elements().FirstOrDefault(element => element.Name.LocalName == "GroupBy");
    var groupFields = (groupBy?.Elements().Where(element => element.Name.LocalName.Equals("FieldRef", StringComparison.OrdinalIgnoreCase)).ToList())
      ?? new List<XElement>();
    // Only the first group field is mapped. If it cannot be resolved there is no groupBy at all,
    // yet the note about extra levels is still added when there are more.
    if (groupFields.Count > 0)
    {
      var group = ResolveColumn(groupFields[0], columns, notes, viewTitle);
      if (group is not null)
      {
        config["groupBy"] = new Dictionary<string, object> { ["fieldId"] = group };
      }

      if (groupFields.Count > 1)
      {
        notes.Add($"Представление «{viewTitle}»: в Portal группировка только по одной колонке, остальные уровни пропущены.");
      }
    }

    var where = query.Elements().FirstOrDefault(element => element.Name.LocalName == "Where");
    // Only the first child of Where is read. A Where without children leaves the default filter
    // untouched.
    var expression = where?.Elements().FirstOrDefault();
    if (expression is null)
    {
      return;
    }

    var conditions = new List<Dictionary<string, object>>();
    var logic = "and";
    var root = expression.Name.LocalName;
    // Nested And/Or is flattened, and all leaves are joined by the top-level operator. Example:
    // Or(Eq A, And(Eq B, Eq C)) becomes A or B or C, which changes its meaning, so a note records
    // it.
    if (root is "And" or "Or")
    {
      logic = root.Equals("Or", StringComparison.OrdinalIgnoreCase) ? "or" : "and";
      if (expression.Elements().Any(child => child.Name.LocalName is "And" or "Or"))
      {
        notes.Add($"Представление «{viewTitle}»: вложенное условие SharePoint сведено к одному уровню «{logic}».");
      }

      foreach (var leaf in Leaves(expression))
      {
        AddCondition(leaf, columns, conditions, notes, viewTitle);
      }
    }
    else
    {
      AddCondition(expression, columns, conditions, notes, viewTitle);
    }

    config["filter"] = new Dictionary<string, object>
    {
      ["logic"] = logic,
      ["conditions"] = conditions,
    };
  }

  /// <summary>
  /// The walk is depth-first, so leaves come out in document order at any depth.
  /// </summary>
  private static IEnumerable<XElement> Leaves(XElement node)
  {
    foreach (var child in node.Elements())
    {
      var name = child.Name.LocalName;
      if (name is "And" or "Or")
      {
        foreach (var nested in Leaves(child))
        {
          yield return nested;
        }

        continue;
      }

      yield return child;
    }
  }

  private static void AddCondition(
    XElement node,
    IReadOnlyDictionary<string, string> columns,
    List<Dictionary<string, object>> conditions,
    List<string> notes,
    string viewTitle)
  {
    var name = node.Name.LocalName;

    // Членство в группе и пересечение диапазонов дат в Portal не выражаются.
    if (name.Equals("DateRangesOverlap", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Membership", StringComparison.OrdinalIgnoreCase))
    {
      notes.Add($"Представление «{viewTitle}»: условие «{name}» в Portal нет, оно пропущено.");
      return;
    }

    // Only the first FieldRef child is used. A condition without one is dropped with no note,
    // unlike an unknown operator.
    var field = node.Elements().FirstOrDefault(element => element.Name.LocalName.Equals("FieldRef", StringComparison.OrdinalIgnoreCase));
    if (field is null)
    {
      return;
    }

    var column = ResolveColumn(field, columns, notes, viewTitle);
    if (column is null)
    {
      return;
    }

    // CAML element names are compared in lower case, so the spelling of case in the query does not
    // matter. Includes and NotIncludes reuse contains and notContains.
    var op = name.ToLowerInvariant() switch
    {
      "eq" => "eq",
      "neq" => "ne",
      "gt" => "gt",
      "geq" => "gte",
      "lt" => "lt",
      "leq" => "lte",
      "contains" => "contains",
      "beginswith" => "startsWith",
      "isnull" => "isEmpty",
      "isnotnull" => "isNotEmpty",
      "includes" => "contains",
      "notincludes" => "notContains",
      "in" => "in",
      _ => null,
    };

    if (op is null)
    {
      notes.Add($"Представление «{viewTitle}»: условие «{name}» в Portal нет, оно пропущено.");
      return;
    }

    object? value = null;
    // isEmpty and isNotEmpty carry no value. For In, every Value descendant at any depth is
    // collected and empty ones are dropped, so the list can be empty.
    if (op is not ("isEmpty" or "isNotEmpty"))
    {
      if (op == "in")
      {
        value = node.Descendants()
          .Where(element => element.Name.LocalName.Equals("Value", StringComparison.OrdinalIgnoreCase))
          .Select(ReadValue)
          .Where(item => item is not null)
          .ToList();
      }
      else
      {
        var valueNode = node.Elements().FirstOrDefault(element => element.Name.LocalName.Equals("Value", StringComparison.OrdinalIgnoreCase));
        value = valueNode is null ? null : ReadValue(valueNode);
      }
    }

    // An Eq with an empty or missing Value is rewritten as isEmpty. Other operators keep a null
    // value as it is.
    if (op == "eq" && value is null)
    {
      op = "isEmpty";
      value = null;
    }

    conditions.Add(new Dictionary<string, object>
    {
      ["column"] = column,
      ["operator"] = op,
      ["value"] = value!,
    });
  }

  /// <summary>Значение условия: текст либо динамическая метка [Сегодня] или [Я].</summary>
  private static object? ReadValue(XElement valueNode)
  {
    // <Today OffsetDays="-7"/> внутри <Value Type="DateTime"> означает «сегодня со сдвигом»:
    // переносится меткой [Сегодня] со сдвигом в днях.
    var today = valueNode.Descendants().FirstOrDefault(element => element.Name.LocalName.Equals("Today", StringComparison.OrdinalIgnoreCase))
      ?? (valueNode.Name.LocalName.Equals("Today", StringComparison.OrdinalIgnoreCase) ? valueNode : null);
    if (today is not null)
    {
      var offset = today.Attribute("OffsetDays")?.Value;
      // A zero or unparsable offset gives the plain tag. OffsetDays="-7" gives "[Сегодня]-7"
      // because the minus sign comes from the number, while 3 gives "[Сегодня]+3".
      if (int.TryParse(offset, out var days) && days != 0)
      {
        return days > 0 ? $"[Сегодня]+{days}" : $"[Сегодня]{days}";
      }

      return "[Сегодня]";
    }

    // A UserID element anywhere inside the value stands for the current user.
    if (valueNode.Descendants().Any(element => element.Name.LocalName.Equals("UserID", StringComparison.OrdinalIgnoreCase)))
    {
      return "[Я]";
    }

    // Whitespace-only text yields null, which AddCondition turns into isEmpty for Eq.
    var text = valueNode.Value.Trim();
    return text.Length == 0 ? null : text;
  }

  private static string? ResolveColumn(
    XElement field,
    IReadOnlyDictionary<string, string> columns,
    List<string> notes,
    string viewTitle)
  {
    var name = field.Attribute("Name")?.Value;
    // A FieldRef without a Name returns null silently, without adding a note.
    if (string.IsNullOrWhiteSpace(name))
    {
      return null;
    }

    // A name mapped to an empty or whitespace string counts as unmapped.
    if (columns.TryGetValue(name, out var mapped) && !string.IsNullOrWhiteSpace(mapped))
    {
      return mapped;
    }

    notes.Add($"Представление «{viewTitle}»: колонка «{name}» не перенесена, условие или сортировка по ней пропущены.");
    return null;
  }
}
