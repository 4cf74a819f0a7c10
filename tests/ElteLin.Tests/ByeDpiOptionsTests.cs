/*
 * Checks that ByeDPI option search finds options by their descriptions and that inserting an
 * option appends its template to the argument text.
 */
using ElteLin.Core;

namespace ElteLin.Tests;

public sealed class ByeDpiOptionsTests
{
    [Fact]
    public void InsertAppendsTheTemplateToExistingArguments()
    {
        var split = ByeDpiOptions.Find("--split").Single();
        // Trailing spaces are trimmed and one space is put before the template; on empty input the
        // template stands alone.
        Assert.Equal("-d1 " + split.Template, ByeDpiOptions.Insert("-d1  ", split));
        Assert.Equal(split.Template, ByeDpiOptions.Insert("", split));
    }

    [Fact]
    public void FindMatchesDescriptionsAndBlankReturnsAll()
    {
        // The query is in capitals, yet it still has to find the option whose usage begins with
        // -f.
        Assert.Contains(ByeDpiOptions.Find("ПОДДЕЛЬНЫЙ"), o => o.Usage.StartsWith("-f,"));
        Assert.Equal(ByeDpiOptions.Find(null), ByeDpiOptions.Find(" "));
        Assert.True(ByeDpiOptions.Find("").Count() >= 35);
        Assert.All(ByeDpiOptions.Find(""), o => Assert.Contains(o.Group, ByeDpiOptions.Groups));
    }
}
