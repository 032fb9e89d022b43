/*
 * Pure static helpers for a menu organizer: they sort menu pages into a fixed category list by
 * keyword, match page names to the mods that own them, order custom groups, and parse JSON
 * responses into category groups and sourced links. ParseResearch sends a response through
 * ParseAiGroups and then KeepModPagesTogether, which moves all pages of one author|mod pair into a
 * single group. Normalize and PlainName underlie all name matching. The author|mod key from ModKey
 * is the identity that CustomKeys and KeepModPagesTogether group by. No state is kept between
 * calls.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BoneMenuOrganizer
{
    // Small pure functions used by the plugin.
    internal static class OrganizerLogic
    {
        /// <summary>
        /// The only category names DefaultCategory returns and ParseAiGroups emits; PendingResearch
        /// treats any stored category outside this list as unclassified.
        /// </summary>
        internal static readonly string[] Categories =
        [
            "Performance", "Gameplay", "Player & Movement",
            "Weapons & Combat", "Spawning & Sandbox",
            "Multiplayer", "Visuals", "Audio",
            "Interface & Tools", "Other"
        ];

        /// <summary>
        /// An item is pending when it has no classification or its stored category is not in
        /// Categories; that check uses exact, case-sensitive equality.
        /// </summary>
        internal static MenuItemInfo[] PendingResearch(
            IEnumerable<MenuItemInfo> items,
            IReadOnlyDictionary<string, Classification> categories)
            => items.Where(i => !categories.TryGetValue(i.Key, out var c)
                || !Categories.Contains(c.Category)).ToArray();

        /// <summary>
        /// Only 9 is honoured; any other request, such as 12 or 0, gives 6.
        /// </summary>
        internal static int CardPageSize(int requested)
            => requested == 9 ? 9 : 6;

        /// <summary>
        /// KeepModPagesTogether builds the same "author|mod" string inline, so both must keep one
        /// format.
        /// </summary>
        internal static string ModKey(MenuItemInfo item)
            => item.Author + "|" + item.ModName;

        /// <summary>Mod name with its creator as smaller second-line text.</summary>
        internal static string ModLabel(string name, string author, bool showCreator)
            => showCreator && !string.IsNullOrWhiteSpace(author)
                && author != "Unknown creator"
                ? name + "  <size=75%><color=#C6CDD2>"
                    + PlainName(author) + "</color></size>"
                : name;

        /// <summary>
        /// Strips tags, collapses runs of whitespace and trims, so "  &lt;b&gt;My   Group&lt;/b&gt;
        /// " becomes "My Group".
        /// </summary>
        internal static string CleanCategoryName(string value)
            => Regex.Replace(PlainName(value), @"\s+", " ").Trim();

        /// <summary>
        /// An assignment whose id no longer exists in CustomCategories yields "", the same as no
        /// assignment.
        /// </summary>
        internal static string CustomCategoryId(
            string key,
            OrganizerSettings settings)
            => settings.CustomAssignments.TryGetValue(key, out var id)
                && settings.CustomCategories.Any(c => c.Id == id)
                ? id : "";

        /// <summary>Visible custom groups first, in their saved order.</summary>
        internal static List<string> CustomKeys(
            IEnumerable<MenuItemInfo> items,
            IReadOnlyList<string> saved)
        {
            // Keys are deduplicated case-insensitively and keep the order in which items first
            // show them.
            var discovered = items.Select(ModKey).Distinct(
                StringComparer.OrdinalIgnoreCase).ToList();
            var discoveredSet = discovered.ToHashSet(
                StringComparer.OrdinalIgnoreCase);
            // Saved keys still present come first in saved order, then new keys follow; Distinct
            // keeps the first copy. With saved [B, X] and discovered [A, B], the result is [B, A],
            // and X is dropped.
            return saved.Where(discoveredSet.Contains)
                .Concat(discovered).Distinct(
                    StringComparer.OrdinalIgnoreCase).ToList();
        }

        internal static int MoveCustom(
            List<string> order, string key, int direction)
        {
            // Only single steps are allowed; any other direction returns -1 and leaves the list
            // unchanged.
            if (direction is not -1 and not 1) return -1;
            var from = order.FindIndex(
                k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            var to = from + direction;
            // Returns -1 if the key is absent or the move would pass either end. For example,
            // moving C by +1 in [A, B, C] gives to = 3, which is not below Count 3.
            if (from < 0 || to < 0 || to >= order.Count) return -1;
            (order[from], order[to]) = (order[to], order[from]);
            // The caller gets the moved key's new index.
            return to;
        }

        /// <summary>Reorders only the custom rows in the main stream.</summary>
        internal static List<string> ApplyCustomGroupOrder(
            IReadOnlyList<string> all,
            IReadOnlyList<string> group)
        {
            // Each slot in all that holds a group key is refilled with the next key in group
            // order, and other slots stay put. With all [A, x, B, y, C] and group [C, A, B], the
            // result is [C, x, A, y, B].
            var keys = group.ToHashSet(
                StringComparer.OrdinalIgnoreCase);
            // all must not match group keys more often than group holds them, or Dequeue throws on
            // the empty queue.
            var ordered = new Queue<string>(group);
            return all.Select(k => keys.Contains(k)
                ? ordered.Dequeue() : k).ToList();
        }

        /// <summary>
        /// Null becomes empty, and anything between &lt; and &gt; is removed, so
        /// "&lt;color=red&gt;Mod&lt;/color&gt; " becomes "Mod".
        /// </summary>
        internal static string PlainName(string name)
            => Regex.Replace(name ?? "", @"<[^>]*>", "").Trim();

        internal static string Normalize(string value)
        {
            var v = PlainName(value);
            string[] suffixes = [
                " settings", " options", " configuration", " config", " menu"
            ];
            // Each suffix is checked once, in list order, so "Foo Menu Settings" loses " settings"
            // and then " menu", giving "Foo".
            foreach (var suffix in suffixes)
                if (v.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    v = v[..^suffix.Length].Trim();
            // Keeps only letters and digits, lowercased, so "Flat Player" becomes "flatplayer".
            return new string([.. v.Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)]);
        }

        internal static (string Creator, string Mod) FindOwner(
            string pageName,
            IEnumerable<(string Id, string Author)> mods)
        {
            var key = Normalize(pageName);
            // A mod matches when both keys have at least 3 characters and are equal or one is a
            // prefix of the other. Exact matches rank first, then longer shared lengths (the
            // shorter key's length).
            var matches = mods.Select(m => (m.Id, m.Author,
                    Key: Normalize(m.Id)))
                .Where(m => key.Length >= 3 && m.Key.Length >= 3
                    && (key == m.Key || key.StartsWith(m.Key)
                        || m.Key.StartsWith(key)))
                .OrderByDescending(m => key == m.Key)
                .ThenByDescending(m => Math.Min(key.Length, m.Key.Length))
                .ToArray();
            if (matches.Length == 0)
                return ("Unknown creator", PlainName(pageName));
            var best = matches[0];
            // The result is ambiguous when the top two agree on exactness and shared length. For
            // example, page "Fusion" against mods "Fusion Content" and "Fusion Helper" shares 6
            // characters with each, neither match is exact, so the owner stays unknown.
            bool tie = matches.Length > 1
                && (key == best.Key) == (key == matches[1].Key)
                && Math.Min(key.Length, best.Key.Length)
                    == Math.Min(key.Length, matches[1].Key.Length);
            // On success the Mod part is the mod's Id, not the page name, and a blank author is
            // reported as unknown.
            return tie ? ("Unknown creator", PlainName(pageName))
                : (string.IsNullOrWhiteSpace(best.Author)
                    ? "Unknown creator" : best.Author.Trim(), best.Id);
        }

        // Local keyword-based category for a page name.
        internal static string DefaultCategory(string name)
        {
            // Rules run in order and the first hit wins on substrings of the normalized name, so
            // "Fusion Spawn Gun" is Multiplayer, not Spawning or Weapons.
            var value = Normalize(name);
            bool Has(params string[] fragments)
                => fragments.Any(value.Contains);
            if (Has("performance", "fps", "optimizer", "optimization",
                    "culling"))
                return "Performance";
            if (Has("fusion", "multiplayer", "lobby", "network"))
                return "Multiplayer";
            if (Has("spawn", "sandbox", "npc"))
                return "Spawning & Sandbox";
            if (Has("noautoeject", "weapon", "ammo", "gun", "reload",
                    "combat"))
                return "Weapons & Combat";
            if (Has("flatplayer", "slidescale", "ragdollplayer", "movement",
                    "locomotion", "avatar", "jump", "fly", "parkour"))
                return "Player & Movement";
            if (Has("echolocation", "shader", "visual", "lighting",
                    "graphics", "colorful"))
                return "Visuals";
            if (Has("audio", "sound", "music", "voice"))
                return "Audio";
            if (Has("boneai", "bonelib", "wrishub", "wristhub", "menu",
                    "assistant", "thunderstore", "debug", "tool"))
                return "Interface & Tools";
            if (Has("selfharm", "health", "damage", "difficulty",
                    "gameplay"))
                return "Gameplay";
            return "Other";
        }

        internal static IReadOnlyList<AiGroup> ParseAiGroups(
            string json,
            IReadOnlyCollection<int> validIds)
        {
            // Malformed JSON throws from JsonDocument.Parse; valid JSON without a "categories"
            // array throws FormatException.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("categories", out var array)
                || array.ValueKind != JsonValueKind.Array)
                throw new FormatException(
                    "Codex returned no categories.");
            var valid = validIds.ToHashSet();
            var assigned = new HashSet<int>();
            var byName = new Dictionary<string, List<int>>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var group in array.EnumerateArray())
            {
                // Groups lacking a string name or an ids array are skipped whole.
                if (!group.TryGetProperty("name", out var nameNode)
                    || nameNode.ValueKind != JsonValueKind.String
                    || !group.TryGetProperty("ids", out var ids)
                    || ids.ValueKind != JsonValueKind.Array)
                    continue;
                // Names are matched case-insensitively after trimming and stored in canonical
                // spelling; unknown or null names all merge into "Other".
                var name = Categories.FirstOrDefault(c =>
                    c.Equals(nameNode.GetString()?.Trim(),
                        StringComparison.OrdinalIgnoreCase)) ?? "Other";
                if (!byName.TryGetValue(name, out var bucket))
                    byName[name] = bucket = [];
                // An id is kept only if it is an Int32 in validIds and not already assigned, so
                // the first group that lists an id wins.
                foreach (var idNode in ids.EnumerateArray())
                    if (idNode.ValueKind == JsonValueKind.Number
                        && idNode.TryGetInt32(out var id)
                        && valid.Contains(id) && assigned.Add(id))
                        bucket.Add(id);
            }
            // Each valid id that no group claimed is appended to Other.
            if (!byName.ContainsKey("Other")) byName["Other"] = [];
            byName["Other"].AddRange(validIds.Where(
                id => !assigned.Contains(id)));
            // Groups that end up empty, including Other, are dropped.
            return byName.Where(g => g.Value.Count > 0)
                .Select(g => new AiGroup(g.Key, [.. g.Value])).ToArray();
        }

        /// <summary>Parses categories and sourced links in one Codex response.</summary>
        internal static ResearchResult ParseResearch(
            string json, IReadOnlyList<MenuItemInfo> items)
        {
            // Categories are parsed first, then regrouped so that pages of one mod stay together;
            // item Ids must be unique, or ToDictionary in KeepModPagesTogether throws.
            var groups = KeepModPagesTogether(ParseAiGroups(json,
                items.Select(i => i.Id).ToArray()), items);
            using var doc = JsonDocument.Parse(json);
            var evidence = new List<ModEvidence>();
            var knownIds = items.Select(i => i.Id).ToHashSet();
            if (doc.RootElement.TryGetProperty("evidence", out var array)
                && array.ValueKind == JsonValueKind.Array)
                foreach (var e in array.EnumerateArray())
                {
                    // An evidence entry needs an integer id belonging to a known item.
                    if (!e.TryGetProperty("id", out var idNode)
                        || idNode.ValueKind != JsonValueKind.Number
                        || !idNode.TryGetInt32(out var id)
                        || !knownIds.Contains(id)) continue;
                    var url = e.TryGetProperty("url", out var u)
                        && u.ValueKind == JsonValueKind.String
                        ? u.GetString() ?? "" : "";
                    var snippet = e.TryGetProperty("description", out var s)
                        && s.ValueKind == JsonValueKind.String
                        ? s.GetString() ?? "" : "";
                    // Only absolute https URLs that are not loopback and carry no user info are
                    // kept; a missing url is "" and fails TryCreate.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                        || uri.Scheme != Uri.UriSchemeHttps
                        || uri.IsLoopback || uri.UserInfo.Length > 0)
                        continue;
                    // The description is stripped of tags and trimmed, then cut to 400 characters.
                    snippet = PlainName(snippet);
                    evidence.Add(new(id, url, snippet[..Math.Min(
                        snippet.Length, 400)]));
                }
            return new(groups, evidence);
        }

        internal static IReadOnlyList<AiGroup> KeepModPagesTogether(
            IReadOnlyList<AiGroup> groups,
            IReadOnlyList<MenuItemInfo> items)
        {
            var byId = items.ToDictionary(i => i.Id);
            var firstGroup = new Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);
            // Each author|mod key remembers the index of the first group that lists any of its
            // pages; ids not found among items are ignored.
            for (var g = 0; g < groups.Count; g++)
                foreach (var id in groups[g].Ids)
                    if (byId.TryGetValue(id, out var item))
                        firstGroup.TryAdd(
                            item.Author + "|" + item.ModName, g);
            var buckets = groups.Select(_ => new List<int>()).ToArray();
            // Buckets are filled in items order, so unlisted pages of a listed mod join it, and
            // mods with no listed page vanish. If pages 1 and 2 share a mod and the groups are
            // Visuals [1] and Other [2], the result is Visuals [1, 2], and the empty Other is
            // dropped.
            foreach (var item in items)
                if (firstGroup.TryGetValue(
                    item.Author + "|" + item.ModName, out var g))
                    buckets[g].Add(item.Id);
            return groups.Select((g, index) => new AiGroup(
                    g.Name, [.. buckets[index]]))
                .Where(g => g.Ids.Length > 0).ToArray();
        }
    }

    /// <summary>
    /// Bundles four bool callbacks, one for each display toggle, into a single value.
    /// </summary>
    internal sealed record DisplaySettingActions(
        Action<bool> RoundedBoxes,
        Action<bool> ShowModCounts,
        Action<bool> ShowCreatorNames,
        Action<bool> RememberCategoryPage);
}
