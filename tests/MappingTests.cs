using Portal.SharePoint.Migrate.Core.Mapping;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Tests;

/// <summary>The column and value rules the Schemas and Lookups phases rest on.</summary>
public sealed class MappingTests
{
    [Fact]
    public void Formula_AmpersandBindsLooserThanPlus()
    {
        Assert.True(SharePointFormulaTranslator.TryTranslate("=\"Итого: \"&[Часы]+1", new Dictionary<string, string> { ["Часы"] = "hours" }, out var expression));

        Assert.Equal("concat(\"Итого: \", hours + 1)", expression);
    }

    [Fact]
    public void Lookup_ToARowNotCopied_StaysEmptyRatherThanTakingAnotherListsRow()
    {
        var field = new SpField
        {
            Id = "f", ListId = "tasks", InternalName = "Department", Title = "Отдел", FieldType = "Lookup",
            Settings = { ["lookupListId"] = "departments" }
        };
        var itemIdMap = new Dictionary<string, string> { ["3"] = "file-of-another-library", [SharePointId.ItemKey("departments", "1")] = "row-1" };

        Assert.Null(FieldTypeMapper.MapFieldValue(field, "3", itemIdMap));
        Assert.NotNull(FieldTypeMapper.MapFieldValue(field, "1", itemIdMap));
    }
}
