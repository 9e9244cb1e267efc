/*
 * Checks the list Shuffle extension with a seeded Random. The same seed gives the same order, that
 * order differs from the input, and sorting restores 0–19, so no item was lost or doubled.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class DataStructsTests
{
    [Fact]
    public void SeededShuffleIsRepeatableAndKeepsEveryItem()
    {
        var first = Enumerable.Range(0, 20).ToList();
        var second = Enumerable.Range(0, 20).ToList();

        first.Shuffle(new System.Random(7));
        second.Shuffle(new System.Random(7));

        Assert.Equal(first, second);
        Assert.NotEqual(Enumerable.Range(0, 20), first);
        Assert.Equal(Enumerable.Range(0, 20), first.OrderBy(i => i));
    }
}
