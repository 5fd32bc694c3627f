/*
 * Checks ScriptLibrary's ordering helpers, ScriptItem.Preview, and ScriptStore's JSON round trip
 * and error handling in a temporary folder.
 */
using System.Text.Json;
using TeleprompterApp.Models;
using TeleprompterApp.Services;
using Xunit;

namespace TeleprompterApp.Tests;

public class ScriptLibraryTests : AppDataFolder
{
    private string ScriptsFile => Path.Combine(AppFolder, "scripts.json");

    /// <summary>Playlists listed out of their Order, scripts out of theirs, and one single.</summary>
    private static ScriptLibrary Sample() => new()
    {
        Collections =
        {
            new ScriptCollection { Id = "late", Order = 1 },
            new ScriptCollection { Id = "early", Order = 0 },
        },
        Scripts =
        {
            new ScriptItem { Id = "single", CollectionId = "", Order = 0 },
            new ScriptItem { Id = "late1", CollectionId = "late", Order = 0 },
            new ScriptItem { Id = "early2", CollectionId = "early", Order = 7 },
            new ScriptItem { Id = "early1", CollectionId = "early", Order = 2 },
        },
    };

    [Fact]
    public void NextFromWalksPlaylistsByOrderThenSinglesAndWraps()
    {
        var lib = Sample();

        // The walk is early1 (Order 2), early2 (Order 7), late1, then the single, then back to
        // early1; -1 from early1 wraps to the single, and an unknown id with -1 gives the first
        // script.
        Assert.Equal("early2", lib.NextFrom("early1", 1)?.Id);
        Assert.Equal("late1", lib.NextFrom("early2", 1)?.Id);
        Assert.Equal("single", lib.NextFrom("late1", 1)?.Id);
        Assert.Equal("early1", lib.NextFrom("single", 1)?.Id);
        Assert.Equal("single", lib.NextFrom("early1", -1)?.Id);
        Assert.Equal("early1", lib.NextFrom("gone", -1)?.Id);
        Assert.Null(new ScriptLibrary().NextFrom("early1", 1));
    }

    [Fact]
    public void NextOrderInIsOnePastTheHighest()
    {
        var lib = Sample();

        // The highest Order in early is 7, so the next is 8; a playlist with no scripts starts at
        // 0.
        Assert.Equal(8, lib.NextOrderIn("early"));
        Assert.Equal(0, lib.NextOrderIn("empty"));
    }

    [Fact]
    public void PreviewFlattensLineBreaksAndCutsAt80()
    {
        // Each line-break character becomes a space, so "\r\n" gives two.
        Assert.Equal("one  two", new ScriptItem { Content = "one\r\ntwo" }.Preview);
        Assert.Equal(new string('x', 80), new ScriptItem { Content = new string('x', 80) }.Preview);
        // 80 characters pass unchanged; 81 are cut to 80 plus an ellipsis.
        Assert.Equal(new string('x', 80) + "…", new ScriptItem { Content = new string('x', 81) }.Preview);
    }

    [Fact]
    public void StoreGivesBackWhatItSaved()
    {
        var lib = Sample();
        lib.CurrentScriptId = "late1";
        lib.Scripts[1].Content = "Line one\nLine two";

        ScriptStore.Save(lib);
        var loaded = ScriptStore.Load();

        Assert.Equal("late1", loaded.CurrentScriptId);
        // OrderedFlat compares the whole walk order, not just the set of ids.
        Assert.Equal(lib.OrderedFlat().Select(s => s.Id), loaded.OrderedFlat().Select(s => s.Id));
        Assert.Equal("Line one\nLine two", loaded.Current?.Content);
    }

    [Fact]
    public void StoreFillsInMissingLists()
    {
        Directory.CreateDirectory(AppFolder);
        // Collections is null and Scripts is missing; both must come back as empty lists.
        File.WriteAllText(ScriptsFile, "{ \"CurrentScriptId\": \"x\", \"Collections\": null }");

        var loaded = ScriptStore.Load();

        Assert.Equal("x", loaded.CurrentScriptId);
        Assert.Empty(loaded.Collections);
        Assert.Empty(loaded.Scripts);
    }

    [Fact]
    public void StoreReportsAFileItCannotReadRatherThanAnEmptyLibrary()
    {
        Directory.CreateDirectory(AppFolder);
        // One good script, then one whose Order is not a number.
        File.WriteAllText(ScriptsFile, "{ \"Scripts\": [ { \"Id\": \"a\" }, { \"Order\": \"first\" } ] }");

        Assert.ThrowsAny<JsonException>(() => ScriptStore.Load());
    }
}
