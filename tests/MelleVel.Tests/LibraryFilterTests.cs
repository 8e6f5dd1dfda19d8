using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelleVel;
using MelleVel.App.Logic;
using MelleVel.Core.Api;
using MelleVel.Core.Library;
using Xunit;

namespace MelleVel.Tests;

// The library page's categories and search (MainViewModel.Library); no WPF needed.
public class LibraryFilterTests
{
    private static CollectionInfo Collection(long id, string name) =>
        (CollectionInfo)Activator.CreateInstance(typeof(CollectionInfo),
            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { id, "slug-" + id, name }, null)!;

    private static LibraryEntry Entry(long id, string name, CollectionInfo? collection = null, string nameEn = "") =>
        new LibraryEntry(id, "1", name, nameEn, collection, null,
            new Dictionary<CursorRole, LibraryCursor>(), DateTimeOffset.MinValue, DateTimeOffset.MinValue, true);

    [Fact]
    public void Categories_latest_holds_all_a_collection_its_own_and_other_the_rest()
    {
        var stars = Collection(7, "Stars");
        var entries = new[] { Entry(1, "A", stars), Entry(2, "B"), Entry(3, "C", Collection(8, "Cats")) };

        Assert.Equal(new long[] { 1, 2, 3 }, entries.Where(e => LibraryFilter.InCategory(e, null, isLatest: true)).Select(e => e.Id));
        Assert.Equal(new long[] { 1 }, entries.Where(e => LibraryFilter.InCategory(e, 7, isLatest: false)).Select(e => e.Id));
        Assert.Equal(new long[] { 2 }, entries.Where(e => LibraryFilter.InCategory(e, null, isLatest: false)).Select(e => e.Id));
    }

    [Theory]
    [InlineData("  ", true)]
    [InlineData("rocket STARS", true)] // every word, in any case, from the English name and the collection's name
    [InlineData("rocket cats", false)] // one word missing
    public void Search_needs_every_word_somewhere_in_the_names(string query, bool expected)
    {
        var entry = Entry(1, "Синя ракета", Collection(7, "Stars"), nameEn: "Blue Rocket");

        Assert.Equal(expected, LibraryFilter.Matches(entry, query));
    }

    [Fact]
    public void Collections_are_listed_once_in_the_order_first_met()
    {
        var stars = Collection(7, "Stars");
        var cats = Collection(8, "Cats");

        var collections = LibraryFilter.Collections(new[] { Entry(1, "A", cats), Entry(2, "B"), Entry(3, "C", stars), Entry(4, "D", cats) });

        Assert.Equal(new long[] { 8, 7 }, collections.Select(c => c.Id));
    }
}
