/*
 * Builds one page of mod buttons, one per case-insensitive mod key, each passing its key to
 * choose, plus a Cancel button that calls cancel; Contains matches only that page.
 */
using BoneLib.BoneMenu;

namespace BoneMenuOrganizer;

internal sealed class CustomModPicker
{
    internal Page Root { get; }
    internal CustomModPicker(Page categoryPage, IReadOnlyList<MenuEntry> entries, CustomCategory category,
        Action<string> choose, Action cancel)
    {
        Root = new Page(categoryPage, "BoneMenu - choose a mod", CategoryColors.Get(category.ColorName));
        Root.CreateFunction("Cancel - back to " + category.Name, new(.8f,.8f,.77f), cancel);
        foreach (var group in entries.GroupBy(e => OrganizerLogic.ModKey(e.Info), StringComparer.OrdinalIgnoreCase))
        {
            var key = group.Key; var entry = group.First();
            // A mod with a single entry shows that entry's name; otherwise the shared mod name is
            // shown.
            var label = group.Count() == 1 ? entry.Info.Name : entry.Info.ModName;
            Root.CreateFunction(label, CategoryColors.Get(category.ColorName), () => choose(key))
                .SetTooltip("Add " + label + " by " + entry.Info.Author + " to " + category.Name + ". This will not open the mod's settings.");
        }
    }

    internal bool Contains(Page? page) => page is not null && OrganizedMenu.LogicalPage(page) == Root;
}
