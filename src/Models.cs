/*
 * Immutable records carry menu item data, grouping and evidence results, per-item classifications,
 * user-defined categories and menu positions, while one mutable class holds the organizer's
 * settings with defaults filled in at construction.
 */
using System;
using System.Collections.Generic;
namespace BoneMenuOrganizer;
/// <summary>
/// Key and Url sit outside the positional parameters, so they stay empty unless an object
/// initializer sets them.
/// </summary>
internal sealed record MenuItemInfo(int Id,string Name,string Author,string ModName){public string Key{get;init;}="";public string Url{get;init;}="";}
internal sealed record AiGroup(string Name,int[] Ids);
internal sealed record ModEvidence(int Id,string Url,string Description);
internal sealed record ResearchResult(IReadOnlyList<AiGroup> Groups,IReadOnlyList<ModEvidence> Evidence);
internal sealed record Classification(string Category,string Source="",string Description="");
internal sealed record CustomCategory(string Id,string Name,string ColorName="Cyan");
internal sealed record MenuLocation(string[] Path,int PageNumber);
internal sealed record SavedMenuPosition(string[] Path,int PageNumber,float Scroll);
/// <summary>
/// The string-keyed dictionaries ignore case, so keys differing only in case share one entry;
/// LastPositions keeps one saved position per LayoutMode.
/// </summary>
internal sealed class OrganizerSettings{public LayoutMode Mode{get;set;}=LayoutMode.Alphabetical;public bool AiCategories{get;set;}public bool GenerateImages{get;set;}public int CardSizePercent{get;set;}=100;public Dictionary<string,Classification> Categories{get;set;}=new(StringComparer.OrdinalIgnoreCase);public List<string> CustomOrder{get;set;}=[];public List<CustomCategory> CustomCategories{get;set;}=[];public Dictionary<string,string> CustomAssignments{get;set;}=new(StringComparer.OrdinalIgnoreCase);public int CardsPerPage{get;set;}=6;public bool RoundedBoxes{get;set;}=true;public bool ShowModCounts{get;set;}=true;public bool ShowCreatorNames{get;set;}public bool RememberCategoryPage{get;set;}=true;public Dictionary<LayoutMode,SavedMenuPosition> LastPositions{get;set;}=new();}
