using System;

namespace TeleprompterApp.Models;

/// <summary>
/// A user-made playlist that scripts can live in.
/// </summary>
public class ScriptCollection
{
    /// <summary>
    /// The id is the first 8 hex characters of a fresh GUID. Uniqueness is not checked here.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
    public string Name { get; set; } = "New playlist";
    /// <summary>Accent color as #RRGGBB, shown as a dot and a tag chip.</summary>
    public string Color { get; set; } = "#005FB8";
    public int Order { get; set; }
}

/// <summary>
/// A single saved script / talk track.
/// </summary>
public class ScriptItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
    public string Title { get; set; } = "Untitled script";
    /// <summary>The full teleprompter text (may be long).</summary>
    public string Content { get; set; } = "";
    /// <summary>Owning collection id; empty = uncategorized.</summary>
    public string CollectionId { get; set; } = "";
    public int Order { get; set; }
    /// <summary>
    /// This is local time, unlike the UTC times used for licensing.
    /// </summary>
    public DateTime Modified { get; set; } = DateTime.Now;

    /// <summary>First-80-character preview of the script body for the list.</summary>
    public string Preview
    {
        get
        {
            // Line breaks are flattened so the preview stays on one line.
            var plain = (Content ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Example: a 100-character body shows its first 80 characters followed by "…".
            return plain.Length > 80 ? plain.Substring(0, 80) + "…" : plain;
        }
    }
}
