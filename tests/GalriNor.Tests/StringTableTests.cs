using Localization;
using Xunit;

namespace GalriNor.Tests;

public class StringTableTests
{
    [Fact]
    public void AccessorsGiveDistinctStableValues()
    {
        string first = StringTable.GetString16595();
        string second = StringTable.aV();

        // Each accessor must return the same string on every call, and the two strings must
        // differ.
        Assert.NotEqual(first, second);
        Assert.Equal(first, StringTable.GetString16595());
        Assert.Equal(second, StringTable.aV());
        Assert.DoesNotContain('_', first + second);
        Assert.DoesNotContain('.', first + second);
    }
}
