/*
 * GetName reads Name as a JSON list of Code/Value pairs. "de" matches its entry, while "sv" is
 * missing and falls back to the first entry. Plain text and an empty list come back raw, and a
 * null Name gives an empty string.
 */
using CloudBridgeClient.Models;

namespace CloudBridgeClient.Tests;

public class PosItemLabelTests
{
    [Fact]
    public void GetName_picks_the_language_else_the_first_entry_else_the_raw_name()
    {
        var translated = new PosItemLabel { Name = """[{"Code":"da","Value":"Kaffe"},{"Code":"de","Value":"Kaffee"}]""" };

        Assert.Equal("Kaffee", translated.GetName("de"));
        Assert.Equal("Kaffe", translated.GetName("sv"));
        Assert.Equal("Coffee", new PosItemLabel { Name = "Coffee" }.GetName("da"));
        Assert.Equal("[]", new PosItemLabel { Name = "[]" }.GetName("da"));
        Assert.Equal(string.Empty, new PosItemLabel().GetName("da"));
    }
}
