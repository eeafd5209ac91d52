// The host's part: builds the stand-in game, loads the plugin as the loader does, opens the
// unlock shop and prints what it holds, then builds one level-up draft.
using System;
using System.Linq;
using StonewardsTogglerPlus;
using UnityEngine;
using UnityEngine.UIElements;

// Builds one upgrade asset; with no classes given, the params array is empty rather than null.
static RogueLikeUpgradeSO Upgrade(string id, UpgradeCategory category, bool unlockable, params PlayerClass[] classes) =>
    new() { ID = id, UpgradeCategory = category, Unlockable = unlockable, ValidClasses = classes };

var game = new GameObject("Game");
var upgrades = game.AddComponent<UpgradeManager>();
// One upgrade that is not unlockable and one that is for LEVELUP and PICKUP, plus two class-bound
// rings and a tome, so the printout shows both kinds of card.
upgrades.upgrades.AddRange(new[]
{
    Upgrade("MaxHealth", UpgradeCategory.LEVELUP, false), Upgrade("Haste", UpgradeCategory.LEVELUP, true),
    Upgrade("Magnet", UpgradeCategory.PICKUP, false), Upgrade("Heal", UpgradeCategory.PICKUP, true),
    Upgrade("IronRing", UpgradeCategory.Ring, true, PlayerClass.Fighter), Upgrade("FireRing", UpgradeCategory.Ring, true, PlayerClass.Mage),
    Upgrade("TomeOfSpeed", UpgradeCategory.Tome, true),
});
// FireRing starts globally blacklisted, so its toggle and the draft below show the game's
// blacklist.
upgrades.blacklistedUpgrades.Add("FireRing");
game.AddComponent<UnlockableManager>().BuyUpgradableToggler(); // the player has bought the toggler
// The same object carries every manager, so a GetComponent call on any of them finds the others.
game.AddComponent<GameManager>().LocalPlayer = game.AddComponent<FirstPersonController>();
var archetypes = new PlayerArchetypeDatabaseSO();
// One archetype per PlayerClass value, each with a sprite, so every class has an archetype to
// show.
foreach (PlayerClass cls in Enum.GetValues(typeof(PlayerClass))) archetypes.archetypes.Add(new PlayerArchetypeSO { playerClass = cls, Icon = new Sprite() });

var shop = new GameObject("Shop");
shop.AddComponent<UIDocument>();
var menu = shop.AddComponent<UnlockableMenu>();
menu.upgradeManager = upgrades;
menu.unlockableButtonTemplate = new VisualTreeAsset("toggle", "toggle-check");
menu.archetypeDatabaseSo = archetypes;

// The plugin is added only after the shop's components exist and before InitUI, because
// AddComponent runs Awake at once and the menu must be built with the plugin in place.
new GameObject("BepInEx loader").AddComponent<TogglerPlusPlugin>();
menu.InitUI();
menu.Show(true);

// The walk goes two levels deep: the root's sections, then each section's direct children.
foreach (var section in shop.GetComponent<UIDocument>().rootVisualElement.Children())
{
    foreach (var element in section.Children())
    {
        // Labels print as titles; any other child whose name does not end in "-grid" (a null name
        // counts) prints as a panel listing every label under it.
        if (element is Label title) Console.WriteLine(title.text);
        else if (element.name?.EndsWith("-grid") != true)
            Console.WriteLine("  panel: " + string.Join(" | ", element.Query<Label>().ToList().Select(l => l.text)));
        // Only cards that sit directly in a section child are listed; the stonewards-tp-default
        // class marks the cards the plugin added.
        foreach (var button in element.Children().OfType<UnlockUpgradeButton>())
            Console.WriteLine($"  {button.unlockable.ID,-12} {(button.ClassListContains("stonewards-tp-default") ? "added" : "game")}  toggle {button.Q<VisualElement>("toggle").style.display}");
    }
}

var draft = game.AddComponent<RogueLikeUpgradeManager>();
draft.upgradeManager = upgrades;
// Runs the draft through the game's own method on the same UpgradeManager, so the plugin's rules
// and the blacklist both apply.
Console.WriteLine("Level-up draft: " + string.Join(", ", draft.CreateValidLevelupDraftPool().Select(u => u.ID)));
