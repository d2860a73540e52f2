/*
 * Enumerates seven data kinds, from creatures and quests to hotfixes.
 */
namespace ForeverScout.Core;

public enum DataKind { Npcs, Objects, Quests, Trainers, Vendors, Loot, Hotfix }
