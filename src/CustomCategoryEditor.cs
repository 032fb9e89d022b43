/*
 * Builds a BoneMenu page tree for creating, editing and filling custom categories, passing every
 * change to the CategoryEditorActions callbacks instead of altering settings itself. The
 * constructor always builds the category list page. When categoryId matches a category, it adds
 * that category's page with a color subpage. When members is also true, it adds a page for
 * assigning mods. Selected ends as the deepest page built, and each page made through the Page
 * helper is recorded so Contains can recognise it.
 */
using BoneLib.BoneMenu;

namespace BoneMenuOrganizer;

/// <summary>
/// Assign receives null to return a mod to Uncategorized; Navigate's bool asks for the mod
/// assignment page; Move receives -1 or 1.
/// </summary>
internal sealed record CategoryEditorActions(Action<string,string> Create, Action<string,string> Rename,
    Action<string> Delete, Action<string,string?> Assign, Action<string,bool> Navigate, Action<string,int> Move,
    Action<string,string> ChangeColor);

internal sealed class CustomCategoryEditor
{
    internal Page Selected { get; }
    /// <summary>
    /// Holds every page built through Page, which is the only lookup source for Contains.
    /// </summary>
    private readonly HashSet<Page> _pages = [];
    internal CustomCategoryEditor(Page parent, IReadOnlyList<MenuEntry> entries, OrganizerSettings settings,
        CategoryEditorActions actions, string categoryId, bool members)
    {
        var page = Page(parent, "Edit custom categories");
        // The change callback does nothing; the typed text is read from name.Value only when
        // Create is clicked.
        var name = page.CreateString("New category name", Accent, "", _ => { });
        // Shared by the cycling lambda and the Create lambda, so Create uses whichever color the
        // button last showed.
        var colorIndex = 0;
        // Declared before assignment so the lambda can rename and recolor its own element.
        FunctionElement? colorChoice = null;
        colorChoice = page.CreateFunction("New category color: Cyan", CategoryColors.Get("Cyan"), () =>
        {
            // Wraps around: with the ten-color palette, index 9 steps back to 0.
            colorIndex = (colorIndex + 1) % CategoryColors.Palette.Length;
            var next = CategoryColors.Palette[colorIndex];
            colorChoice!.ElementName = "New category color: " + next.Name;
            colorChoice.ElementColor = next.Color;
        });
        colorChoice.SetTooltip("Click to cycle through category colors before creating it.");
        page.CreateFunction("Create category", Accent, () =>
            actions.Create(name.Value, CategoryColors.Palette[colorIndex].Name));
        foreach (var category in settings.CustomCategories)
            page.CreateFunction(category.Name, CategoryColors.Get(category.ColorName), () => actions.Navigate(category.Id, false));
        Selected = page;
        // With no match, construction stops here and Selected stays the list page.
        var selected = settings.CustomCategories.FirstOrDefault(c => c.Id == categoryId);
        if (selected is null) return;
        var categoryPage = Page(page, selected.Name);
        categoryPage.Color = CategoryColors.Get(selected.ColorName);
        // Like the new-name field, the edit is only applied when Save name reads rename.Value.
        var rename = categoryPage.CreateString("Category name", Accent, selected.Name, _ => { });
        categoryPage.CreateFunction("Save name", Accent, () => actions.Rename(selected.Id, rename.Value));
        var colors = Page(categoryPage, "Choose category color");
        foreach (var choice in CategoryColors.Palette)
            colors.CreateFunction(choice.Name, choice.Color, () => actions.ChangeColor(selected.Id, choice.Name));
        // The label and color reflect settings at construction time; picking a color only calls
        // ChangeColor.
        categoryPage.CreateFunction("Color: " + selected.ColorName, CategoryColors.Get(selected.ColorName), () => Menu.OpenPage(colors));
        categoryPage.CreateFunction("Add / remove mods", Accent, () => actions.Navigate(selected.Id, true));
        categoryPage.CreateFunction("Move category up", Accent, () => actions.Move(selected.Id, -1));
        categoryPage.CreateFunction("Move category down", Accent, () => actions.Move(selected.Id, 1));
        // Delete runs only from the dialog's confirm callback; the other dialog slots are null.
        categoryPage.CreateFunction("Delete category", new UnityEngine.Color(1f, .65f, .6f), () =>
            Menu.DisplayDialog("Delete category?", "Mods in this category will return to Uncategorized.", null,
                () => actions.Delete(selected.Id), null));
        Selected = categoryPage;
        if (!members) return;
        var modsPage = Page(categoryPage, "Mods in " + selected.Name);
        Selected = modsPage;
        // Entries sharing a mod key, compared without case, collapse into one row, and rows are
        // ordered by the first entry's mod name.
        foreach (var group in entries.GroupBy(e => OrganizerLogic.ModKey(e.Info), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.First().Info.ModName, StringComparer.OrdinalIgnoreCase))
        {
            var modKey = group.Key;
            var info = group.First().Info;
            var assignedId = OrganizerLogic.CustomCategoryId(modKey, settings);
            var included = assignedId == selected.Id;
            // Falls back to Uncategorized when the mod has no assigned id or that id matches no
            // category.
            var from = settings.CustomCategories.FirstOrDefault(c => c.Id == assignedId)?.Name ?? "Uncategorized";
            // Clicking an included mod sends null to unassign it; otherwise it sends this
            // category's id.
            var element = modsPage.CreateFunction((included ? "[x] " : "[+] ") + info.ModName + " (" + info.Author + ")",
                included ? Accent : new(.8f, .8f, .77f), () => actions.Assign(modKey, included ? null : selected.Id));
            element.SetTooltip(included ? "Remove from this category and return to Uncategorized." : "Move from " + from + " into " + selected.Name + ".");
        }
    }

    private Page Page(Page parent, string name)
    {
        var page = new Page(parent, name, Accent);
        _pages.Add(page);
        return page;
    }
    /// <summary>
    /// The page is mapped through OrganizedMenu.LogicalPage before lookup; null yields false.
    /// </summary>
    internal bool Contains(Page? page) => page is not null && _pages.Contains(OrganizedMenu.LogicalPage(page));
    private static readonly UnityEngine.Color Accent = new(.91f,.88f,.8f);
}
