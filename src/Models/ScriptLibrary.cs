using System.Collections.Generic;
using System.Linq;

namespace TeleprompterApp.Models
{
    /// <summary>
    /// The whole library — collections + scripts + which script is "current".
    /// </summary>
    public class ScriptLibrary
    {
        public List<ScriptCollection> Collections { get; set; } = new();
        public List<ScriptItem> Scripts { get; set; } = new();
        public string? CurrentScriptId { get; set; }

        /// <summary>Scripts whose CollectionId == the given id (or "" for Singles), in stable Order.</summary>
        public IEnumerable<ScriptItem> InCollection(string? collectionId) =>
            Scripts.Where(s => s.CollectionId == (collectionId ?? ""))
                   .OrderBy(s => s.Order);

        /// <summary>
        /// null when CurrentScriptId is null or names a script no longer in the list.
        /// </summary>
        public ScriptItem? Current => Scripts.FirstOrDefault(s => s.Id == CurrentScriptId);

        /// <summary>
        /// null for singles, whose "" id matches no collection.
        /// </summary>
        public ScriptCollection? CollectionOf(ScriptItem s) =>
            Collections.FirstOrDefault(c => c.Id == s.CollectionId);

        /// <summary>Previous (-1) / next (+1) script after <paramref name="currentId"/> in the
        /// whole library's natural order — collections in their shown order (by
        /// <see cref="ScriptCollection.Order"/>), then the singles, each group sorted by its own
        /// <see cref="ScriptItem.Order"/>. It wraps at the ends. <paramref name="currentId"/> not in the library
        /// → the first script in that order. null when the library is empty.</summary>
        public ScriptItem? NextFrom(string? currentId, int direction)
        {
            var flat = OrderedFlat();
            if (flat.Count == 0) return null;
            int idx = flat.FindIndex(s => s.Id == currentId);
            // An unknown or null id starts at the first script whatever the direction, rather than
            // failing.
            if (idx < 0) return flat[0];
            // C# % keeps the sign of the dividend, so stepping back from index 0 gives -1 here;
            // adding Count wraps it to the last script (e.g. Count 5 → 4).
            int n = (idx + direction) % flat.Count;
            if (n < 0) n += flat.Count;
            return flat[n];
        }

        /// <summary>Every script in <see cref="NextFrom"/>'s order: collections (by
        /// <see cref="ScriptCollection.Order"/>) then the singles (""), each group sorted by its own
        /// <see cref="ScriptItem.Order"/>.</summary>
        public List<ScriptItem> OrderedFlat()
        {
            var groupOrder = Collections.OrderBy(c => c.Order).Select(c => c.Id).ToList();
            // Singles are stored with CollectionId "", so this key picks them up after every
            // collection.
            groupOrder.Add(""); // the Singles group sorts last
            var flat = new List<ScriptItem>();
            foreach (var gid in groupOrder)
                flat.AddRange(InCollection(gid));
            return flat;
        }

        /// <summary>The next free Order number inside a collection ("" = Singles).</summary>
        public int NextOrderIn(string collectionId)
        {
            var inIt = InCollection(collectionId).ToList();
            // One past the highest Order, not the count, so gaps left by removed scripts never
            // cause a reused number; an empty group starts at 0.
            return inIt.Count == 0 ? 0 : inIt.Max(s => s.Order) + 1;
        }
    }
}
