/*
 * Checks mapping rules that need no server: formula translation into portal expressions, ordering
 * of lists linked by lookups, and lookup value resolution through the id map. Each test calls a
 * static mapper directly and compares exact output.
 */
using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Tests;

/// <summary>The column and value rules the Schemas and Lookups phases rest on.</summary>
public sealed class MappingTests
{
    [Fact]
    public void Formula_AmpersandBindsLooserThanPlus()
    {
        // Because & binds looser than +, [Часы]+1 becomes "hours + 1" before being joined to the
        // literal, and the column map renames the bracketed column.
        Assert.True(SharePointFormulaTranslator.TryTranslate("=\"Итого: \"&[Часы]+1", new Dictionary<string, string> { ["Часы"] = "hours" }, out var expression));

        Assert.Equal("concat(\"Итого: \", hours + 1)", expression);
    }

    [Fact]
    public void Formula_TextDateFormats_KeepTwelveHourClockAndOneLetterTokens()
    {
        var columns = new Dictionary<string, string> { ["Срок"] = "due" };

        Assert.True(SharePointFormulaTranslator.TryTranslate("=TEXT([Срок],\"h:mm AM/PM\")", columns, out var time));
        Assert.True(SharePointFormulaTranslator.TryTranslate("=TEXT([Срок],\"d\")", columns, out var day));

        // "AM/PM" becomes "tt" while "h" stays a 12-hour hour. A lone "d" becomes "%d", since a
        // one-letter .NET format string would otherwise be read as a standard format rather than
        // the day.
        Assert.Equal("format(due, \"h:mm tt\")", time);
        Assert.Equal("format(due, \"%d\")", day);
    }

    [Fact]
    public void LookupOrder_ListOutsideACycle_ComesAfterItsTargetAndIsNotCalledCyclic()
    {
        // «Заявки» looks up «Отделы», which is in a cycle with «Сотрудники».
        LookupListRef[] lists = [new("a", "Заявки", ""), new("b", "Отделы", ""), new("c", "Сотрудники", "")];
        LookupEdge[] edges = [new("a", "b", "Отдел"), new("b", "c", "Руководитель"), new("c", "b", "Отдел")];

        var result = LookupDependencyOrder.Sort(lists, edges);

        // «Отделы» (b) goes first because «Заявки» (a) depends on it. «Сотрудники» (c) follows, so
        // the b–c cycle is broken with b leading.
        Assert.Equal(["b", "a", "c"], result.Order);
        Assert.Contains("Список «Заявки», колонка «Отдел», ссылается на «Отделы». Сначала переносится «Отделы».", result.Notes);
    }

    [Fact]
    public void Lookup_ToARowNotCopied_StaysEmptyRatherThanTakingAnotherListsRow()
    {
        var field = new SpField
        {
            Id = "f", ListId = "tasks", InternalName = "Department", Title = "Отдел", FieldType = "Lookup",
            Settings = { ["lookupListId"] = "departments" }
        };
        // The bare key "3" is not list-qualified, so value "3" misses ItemKey("departments", "3")
        // and maps to null. Value "1" resolves through its qualified key.
        var itemIdMap = new Dictionary<string, string> { ["3"] = "file-of-another-library", [SharePointId.ItemKey("departments", "1")] = "row-1" };

        Assert.Null(FieldTypeMapper.MapFieldValue(field, "3", itemIdMap));
        Assert.NotNull(FieldTypeMapper.MapFieldValue(field, "1", itemIdMap));
    }
}
