using System.Text.Json;
using System.Text.RegularExpressions;

namespace BoneMenuOrganizer;

internal static class OrganizerLogic
{
    /// <summary>
    /// Author and mod name joined by a bar identify one mod; KeepModPagesTogether builds the same
    /// key inline, so both must change together.
    /// </summary>
    internal static string ModKey(MenuItemInfo item) => $"{item.Author}|{item.ModName}";
    internal static string CleanCategoryName(string value) => Regex.Replace(PlainName(value), "\\s+", " ").Trim();
    internal static string CustomCategoryId(string key, OrganizerSettings settings)
    {
        // An assignment pointing at a deleted custom category counts as unassigned and yields an
        // empty id.
        return settings.CustomAssignments.TryGetValue(key, out var id) && settings.CustomCategories.Any(c => c.Id == id) ? id : "";
    }

    internal static List<string> CustomKeys(IEnumerable<MenuItemInfo> items, IReadOnlyList<string> saved)
    {
        var all = items.Select(ModKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var current = all.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Saved keys come first and keep their order, but only if the mod is still present; new
        // mods are appended after them, and duplicates differing only in case collapse to the
        // first seen.
        return saved.Where(current.Contains).Concat(all).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static readonly string[] Categories =
    [
        "Performance", "Gameplay", "Player & Movement", "Weapons & Combat",
        "Spawning & Sandbox", "Multiplayer", "Visuals", "Audio",
        "Interface & Tools", "Other"
    ];

    internal static int MoveCustom(List<string> order, string key, int direction)
    {
        // Only single steps up or down are allowed; -1 means nothing moved, including an unknown
        // key or a move past either end.
        if (direction != -1 && direction != 1) return -1;
        int current = order.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        int target = current + direction;
        if (current < 0 || target < 0 || target >= order.Count) return -1;
        (order[current], order[target]) = (order[target], order[current]);
        return target;
    }

    internal static List<string> ApplyCustomGroupOrder(IReadOnlyList<string> all, IReadOnlyList<string> group)
    {
        HashSet<string> keys = group.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Queue<string> ordered = new(group);
        // Slots holding group members are refilled in group order, so the members swap places
        // among themselves while the others stay put. With all [a,x,b] and group [b,a] the result
        // is [b,x,a]. Dequeue throws if all holds more group members than group does, for example
        // a case-variant duplicate.
        return all.Select(k => keys.Contains(k) ? ordered.Dequeue() : k).ToList();
    }
    internal static string PlainName(string name) => Regex.Replace(name ?? "", "<[^>]*>", "").Trim();

    internal static string Normalize(string value)
    {
        string result = PlainName(value);
        // Suffixes are stripped in this order, so "Foo Config Menu" loses " menu" and then "
        // config".
        foreach (string suffix in new[] { " settings", " options", " configuration", " config", " menu" })
            if (result.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                result = result[..^suffix.Length].Trim();
        // Only lowercase letters and digits survive, so "Fly-Mode Settings" becomes "flymode".
        return new string(result.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    internal static (string Creator, string Mod) FindOwner(string pageName, IEnumerable<(string Name, string Author)> mods)
    {
        string key = Normalize(pageName);
        var matches = mods
            .Select(m => (m.Name, m.Author, Normalized: Normalize(m.Name)))
            .Where(m => key.Length >= 3 && m.Normalized.Length >= 3
                && (key == m.Normalized || key.StartsWith(m.Normalized) || m.Normalized.StartsWith(key)))
            .OrderByDescending(m => key == m.Normalized)
            .ThenByDescending(m => Math.Min(key.Length, m.Normalized.Length))
            .ToArray();
        if (matches.Length == 0) return ("Unknown creator", PlainName(pageName));
        var first = matches[0];
        // A tie between the two best candidates on both exact match and overlap length is
        // ambiguous, so no owner is guessed.
        if (matches.Length > 1
            && key == first.Normalized == (key == matches[1].Normalized)
            && Math.Min(key.Length, first.Normalized.Length) == Math.Min(key.Length, matches[1].Normalized.Length))
            return ("Unknown creator", PlainName(pageName));
        return (string.IsNullOrWhiteSpace(first.Author) ? "Unknown creator" : first.Author.Trim(), first.Name);
    }

    internal static string DefaultCategory(string name)
    {
        string n = Normalize(name);
        // Checks run in order and the first hit wins, so "spawngun" lands in Spawning & Sandbox
        // rather than Weapons & Combat.
        static bool Has(string value, params string[] fragments) => fragments.Any(value.Contains);
        if (Has(n, "performance", "fps", "optimizer", "optimization", "culling")) return "Performance";
        if (Has(n, "fusion", "multiplayer", "lobby", "network")) return "Multiplayer";
        if (Has(n, "spawn", "sandbox", "npc")) return "Spawning & Sandbox";
        if (Has(n, "noautoeject", "weapon", "ammo", "gun", "reload", "combat")) return "Weapons & Combat";
        if (Has(n, "flatplayer", "slidescale", "ragdollplayer", "movement", "locomotion", "avatar", "jump", "fly", "parkour")) return "Player & Movement";
        if (Has(n, "echolocation", "shader", "visual", "lighting", "graphics", "colorful")) return "Visuals";
        if (Has(n, "audio", "sound", "music", "voice")) return "Audio";
        if (Has(n, "boneai", "bonelib", "wrishub", "wristhub", "menu", "assistant", "thunderstore", "debug", "tool")) return "Interface & Tools";
        if (Has(n, "selfharm", "health", "damage", "difficulty", "gameplay")) return "Gameplay";
        return "Other";
    }

    internal static IReadOnlyList<AiGroup> ParseAiGroups(string json, IReadOnlyCollection<int> validIds)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("categories", out var categories) || categories.ValueKind != JsonValueKind.Array)
            throw new FormatException("Codex returned no categories.");
        var valid = validIds.ToHashSet(); var assigned = new HashSet<int>();
        var buckets = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement element in categories.EnumerateArray())
        {
            if (!element.TryGetProperty("name", out var nameNode) || nameNode.ValueKind != JsonValueKind.String
                || !element.TryGetProperty("ids", out var idsNode) || idsNode.ValueKind != JsonValueKind.Array) continue;
            // Unknown names fall into Other, so two differently spelled unknowns share one bucket.
            string name = Categories.FirstOrDefault(c => c.Equals(nameNode.GetString()?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Other";
            if (!buckets.TryGetValue(name, out var ids)) buckets[name] = ids = [];
            foreach (JsonElement idNode in idsNode.EnumerateArray())
                if (idNode.ValueKind == JsonValueKind.Number && idNode.TryGetInt32(out int id) && valid.Contains(id) && assigned.Add(id))
                    ids.Add(id);
        }
        if (!buckets.ContainsKey("Other")) buckets["Other"] = [];
        // Every valid id ends up in exactly one group; unlisted ones go to Other, and empty groups
        // are dropped.
        buckets["Other"].AddRange(validIds.Where(id => !assigned.Contains(id)));
        return buckets.Where(g => g.Value.Count > 0).Select(g => new AiGroup(g.Key, [.. g.Value])).ToArray();
    }
    internal static ResearchResult ParseResearch(string json, IReadOnlyList<MenuItemInfo> items)
    {
        // Parsing the JSON twice is required because ParseAiGroups owns and disposes its own
        // document.
        var groups = KeepModPagesTogether(ParseAiGroups(json, items.Select(i => i.Id).ToArray()), items);
        using JsonDocument document = JsonDocument.Parse(json); var evidence = new List<ModEvidence>();
        var valid = items.Select(i => i.Id).ToHashSet();
        if (document.RootElement.TryGetProperty("evidence", out var raw) && raw.ValueKind == JsonValueKind.Array)
            foreach (var node in raw.EnumerateArray())
            {
                if (!node.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.Number || !id.TryGetInt32(out int value) || !valid.Contains(value)) continue;
                string url = node.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() ?? "" : "";
                string description = node.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() ?? "" : "";
                // Only absolute https links without credentials and not pointing at loopback are
                // kept as evidence; descriptions are cut to 400 characters after tags are
                // stripped.
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps && !uri.IsLoopback && uri.UserInfo.Length == 0)
                    evidence.Add(new ModEvidence(value, url, PlainName(description)[..Math.Min(PlainName(description).Length, 400)]));
            }
        return new ResearchResult(groups, evidence);
    }

    internal static IReadOnlyList<AiGroup> KeepModPagesTogether(IReadOnlyList<AiGroup> groups, IReadOnlyList<MenuItemInfo> items)
    {
        var byId = items.ToDictionary(i => i.Id); var owner = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < groups.Count; i++) foreach (int id in groups[i].Ids)
            if (byId.TryGetValue(id, out var item)) owner.TryAdd($"{item.Author}|{item.ModName}", i);
        var buckets = groups.Select(_ => new List<int>()).ToArray();
        foreach (var item in items) if (owner.TryGetValue($"{item.Author}|{item.ModName}", out int index)) buckets[index].Add(item.Id);
        return groups.Select((g, index) => new AiGroup(g.Name, buckets[index].ToArray())).Where(g => g.Ids.Length > 0).ToArray();
    }
}
