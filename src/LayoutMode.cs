/*
 * Defines the five layout modes available within this assembly.
 */
namespace BoneMenuOrganizer;

/// <summary>
/// Original is first, so it is the enum's default, zero.
/// </summary>
internal enum LayoutMode { Original, Alphabetical, Creator, Ai, Custom }
