// The name LootRarity stands for Loot.Rarity in the files that use it (LootDistributor, SharedChestServer
// compare it with LootRoller.GetRarity), so it is an alias of that enum, not a second scale.
global using LootRarity = ValheimMMO.Loot.Rarity;
