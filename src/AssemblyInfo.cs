using BoneMenuOrganizer;
using MelonLoader;

[assembly: MelonInfo(typeof(BoneMenuOrganizerMod), "Bonelib Organization", "1.6.5", "Bonelib Organization")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
