/*
 * Exercises the rules behind mod ids, id registries and the banner and notice queues, each with a
 * fresh object and plain inputs. The queue tests drive time only through Tick, so each outcome
 * follows from the priorities, limits and seconds passed in.
 */
using ForgeUI;
using Xunit;

namespace ForgeUI.Tests;

// The pure rules every UIKitMod.Add* and the banner and notice widgets rest on.
public class RulesTests
{
    [Fact]
    public void ModIdsRefuseWhatCannotBeAName()
    {
        Assert.Null(ModIds.Problem("Health.Bar-2", "name"));
        Assert.Contains("empty", ModIds.Problem("", "name"));
        Assert.NotNull(ModIds.Problem("two words", "name"));
        Assert.NotNull(ModIds.Problem("bell\a", "name"));
        Assert.NotNull(ModIds.Problem("a/b", "name"));
        Assert.Null(ModIds.Problem(new string('x', 64), "name"));
        // A 64-character name passes and 65 fails, so 64 is the inclusive limit, and the message
        // names it.
        Assert.Contains("64", ModIds.Problem(new string('x', 65), "name"));
    }

    [Fact]
    public void RegistryKeepsOneEntryPerIdInOrdinalOrder()
    {
        var registry = new Registry<object>();
        object first = new(), second = new(), third = new();
        Assert.Null(registry.Add("b", first));
        Assert.Null(registry.Add("a", second));
        Assert.Null(registry.Add("B", third));
        Assert.NotNull(registry.Add("a", new object()));
        // Ordinal order compares character codes, so "B" sorts before "a" and "b".
        Assert.Equal(new[] { third, second, first }, registry.Ordered);

        // Removal needs both the id and the object stored under it; a wrong owner leaves the entry
        // in place.
        Assert.False(registry.Remove("a", first));
        Assert.True(registry.Remove("a", second));
        Assert.Equal(new[] { third, first }, registry.Ordered);
        Assert.Equal(1, registry.IndexOf("b"));
    }

    [Fact]
    public void BannerQueueDecidesByPriority()
    {
        var queue = new BannerQueue();
        object low = new(), high = new(), top = new();
        Assert.Equal(BannerOutcome.Shown, queue.Show(low, "low", 1, "a", default, 2, "", 0));
        Assert.Equal(BannerOutcome.Preempted, queue.Show(high, "high", 5, "b", default, 2, "", 0));
        Assert.Same(low, queue.Displaced.Owner);
        // The low banner, pushed aside by high, is remembered as Displaced; showing it again while
        // high holds the floor queues it.
        Assert.Equal(BannerOutcome.Queued, queue.Show(low, "low", 1, "a", default, 2, "", 0));

        // Three more waiters fill the list; a newcomer no stronger than the weakest is dropped, a
        // stronger one bumps it.
        for (int i = 0; i < 3; i++) queue.Show(new object(), "w", 3, "w", default, 2, "", 0);
        // Priority 1 only ties the weakest waiter, low at 1, so the newcomer is dropped.
        Assert.Equal(BannerOutcome.Dropped, queue.Show(new object(), "x", 1, "x", default, 2, "", 0));
        Assert.Equal(BannerOutcome.Queued, queue.Show(top, "top", 4, "t", default, 2, "", 0));
        // Displaced now names the waiter that top bumped out, the weakest one.
        Assert.Same(low, queue.Displaced.Owner);

        // The floor frees after seconds plus the fade, and the strongest waiter takes it.
        queue.Tick(2.5f);
        Assert.Same(top, queue.Current.Owner);
    }

    [Fact]
    public void NoticeQueueKeepsItsLimitAndExpires()
    {
        var notices = new NoticeQueue(2);
        notices.Push("one", default, 1, 0);
        notices.Push("two", default, 5, 0);
        notices.Push("three", default, 5, 0);
        // The third push leaves only the two newest texts, newest first.
        Assert.Equal(2, notices.Count);
        Assert.Equal("three", notices.Text(0));
        Assert.Equal("two", notices.Text(1));

        notices.Push("two", default, 1, 1);
        // A repeated text moves to the front instead of adding another entry.
        Assert.Equal("two", notices.Text(0));
        Assert.Equal(2, notices.Count);

        notices.Tick(1 + 1 + NoticeQueue.FadeIn + NoticeQueue.FadeOut);
        Assert.Equal(1, notices.Count);
        Assert.Equal("three", notices.Text(0));
    }
}
