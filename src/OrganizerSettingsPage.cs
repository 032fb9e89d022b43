using BoneLib.BoneMenu;
using UnityEngine;
using UnityEngine.UI;

namespace BoneMenuOrganizer;

internal sealed class OrganizerSettingsPage
{
    private static readonly Color Accent = new(0.83f, 0.90f, 0.94f, 1f);
    internal Page Selected { get; }

    internal OrganizerSettingsPage(Page parent, OrganizerSettings settings,
        Action<bool> setAiCategories, Action<bool> setGenerateImages, Action<int> setCardSize)
    {
        // The trailing 10 is passed to the Page constructor as it stands.
        Selected = new(parent, "Bonelib Organization settings", Accent, 10) { BackgroundOpacity = 0.98f };
        Selected.CreateBool("AI categories", CategoryColors.ForCategory("Gameplay"), settings.AiCategories, setAiCategories)
            .SetTooltip("Show researched categories and mods as square cards. Use mod logos and package icons when available.");
        Selected.CreateBool("Generate images", CategoryColors.ForCategory("Visuals"), settings.GenerateImages, setGenerateImages)
            .SetTooltip("Fill missing AI category cards with local covers. Turn on AI categories to see the cards. OPENAI_API_KEY enables up to eight Images API requests per session; charges may apply.");
        // The range runs from 70 to 100 in steps of 10, matching the tooltip.
        Selected.CreateInt("Card size (%)", CategoryColors.ForCategory("Interface & Tools"), settings.CardSizePercent, 10, 70, 100, setCardSize)
            .SetTooltip("Adjust all photo cards together from 70% to 100%. The grid stays two columns wide with up to three rows per page.");
    }

    /// <summary>
    /// Comparing against the logical page lets a sub-page of Selected count as this page, and null
    /// never matches.
    /// </summary>
    internal bool Contains(Page? page) => page != null && ReferenceEquals(Selected, OrganizedMenu.LogicalPage(page));
}
