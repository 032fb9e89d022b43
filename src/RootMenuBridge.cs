using BoneLib.BoneMenu;

namespace BoneMenuOrganizer;

/// <summary>
/// Joins BoneMenu's own navigation to the organized view: whatever opens the real root while the mod
/// organizes ends on the organized root, and Back from a mod's page returns to its category.
/// </summary>
internal sealed class RootMenuBridge
{
    private bool _redirecting;

    /// <summary>Harmony prefix on Menu.OpenPage: a missing page or a page of the real root list opens the real root.</summary>
    internal Page Prepare(Page page, Page root, bool organizing)
        => organizing && (page is null || OrganizedMenu.LogicalPage(page) == root) ? root : page;

    /// <summary>Harmony postfix: once the real root is shown, the organized root replaces it.</summary>
    internal void AfterOpen(Page page, Page root, Page organizedRoot, bool organizing, Action<Page> open)
    {
        if (!organizing || _redirecting || page is null || organizedRoot is null || OrganizedMenu.LogicalPage(page) != root) return;
        _redirecting = true;
        try { open(organizedRoot); }
        finally { _redirecting = false; }
    }

    /// <summary>Back to the recorded parent of the page on screen.</summary>
    internal void ReturnTo(Page parent, Page root, Action<Page> open) => open(parent ?? root);
}
