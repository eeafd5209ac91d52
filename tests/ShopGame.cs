using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StonewardsTogglerPlus;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The host's part for the tests: the stand-in game with its shop, and the plugin loaded and
/// destroyed as the loader does. The console, where the loader logs, is captured.
/// </summary>
internal sealed class ShopGame : IDisposable
{
    /// <summary>
    /// The same path that BaseUnityPlugin builds for the plugin, so tests can read what it saves.
    /// </summary>
    internal static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", TogglerPlusPlugin.PluginGuid + ".cfg");
    internal readonly UpgradeManager Upgrades;
    internal readonly UnlockableManager Unlocks;
    internal readonly UnlockableMenu Menu;
    internal readonly RogueLikeUpgradeManager Drafts;
    internal readonly GameManager Game;
    internal readonly VisualElement Root;
    private readonly StringWriter _log = new();
    private readonly TextWriter _console = Console.Out;
    private GameObject _loader;

    /// <summary>With no upgrades given, the shop holds a default and a shop upgrade of each kind.</summary>
    internal ShopGame(string config = null, params RogueLikeUpgradeSO[] upgrades)
    {
        // File.Delete does not throw for a missing file, but it does throw for a missing
        // directory, hence the directory is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        if (config == null) File.Delete(ConfigPath);
        else File.WriteAllText(ConfigPath, config);
        // The console is redirected before any component is added, so that logs from Awake are
        // captured.
        Console.SetOut(_log);
        var game = new GameObject("Game");
        Upgrades = game.AddComponent<UpgradeManager>();
        Upgrades.upgrades.AddRange(upgrades.Length > 0 ? upgrades : new[]
        {
            Upgrade("lvl-default", UpgradeCategory.LEVELUP), Upgrade("lvl-extra", UpgradeCategory.LEVELUP),
            Upgrade("lvl-shop", UpgradeCategory.LEVELUP, unlockable: true), new RogueLikeUpgradeSO { ID = "lvl-hidden", UpgradeCategory = UpgradeCategory.LEVELUP, HiddenUpgrade = true },
            Upgrade("pick-default", UpgradeCategory.PICKUP), Upgrade("pick-shop", UpgradeCategory.PICKUP, unlockable: true),
            Upgrade("ring-fighter", UpgradeCategory.Ring, true, PlayerClass.Fighter), Upgrade("ring-mage", UpgradeCategory.Ring, true, PlayerClass.Mage),
            Upgrade("a,b", UpgradeCategory.Ring, unlockable: true), Upgrade("tome", UpgradeCategory.Tome, unlockable: true),
        });
        Unlocks = game.AddComponent<UnlockableManager>();
        Game = game.AddComponent<GameManager>();
        Game.LocalPlayer = game.AddComponent<FirstPersonController>();
        Drafts = game.AddComponent<RogueLikeUpgradeManager>();
        Drafts.upgradeManager = Upgrades;

        var shop = new GameObject("Shop");
        Root = shop.AddComponent<UIDocument>().rootVisualElement;
        Menu = shop.AddComponent<UnlockableMenu>();
        Menu.upgradeManager = Upgrades;
        Menu.unlockableButtonTemplate = new VisualTreeAsset("toggle", "toggle-check");
        // Mage has no archetype.
        Menu.archetypeDatabaseSo = new PlayerArchetypeDatabaseSO();
        foreach (var cls in new[] { PlayerClass.Fighter, PlayerClass.Ranger })
            Menu.archetypeDatabaseSo.archetypes.Add(new PlayerArchetypeSO { playerClass = cls, Icon = new Sprite() });
    }

    /// <summary>
    /// With no classes given, the upgrade gets an empty ValidClasses array.
    /// </summary>
    internal static RogueLikeUpgradeSO Upgrade(string id, UpgradeCategory category, bool unlockable = false, params PlayerClass[] classes) =>
        new() { ID = id, UpgradeCategory = category, Unlockable = unlockable, ValidClasses = classes };

    internal string Log => _log.ToString();

    /// <summary>
    /// Constructing the component reads the config, and AddComponent then runs Awake before
    /// returning.
    /// </summary>
    internal void Load() => _loader = new GameObject("BepInEx").AddComponent<TogglerPlusPlugin>().gameObject;

    internal void Unload()
    {
        // Destroying the loader object sends OnDestroy to the plugin component at once.
        UnityEngine.Object.Destroy(_loader);
        _loader = null;
    }

    /// <summary>
    /// Grids are named after the category, for example "Ring-grid".
    /// </summary>
    internal VisualElement Grid(UpgradeCategory category) => Root.Q<VisualElement>(category + "-grid");

    internal VisualElement Panel(UpgradeCategory category) => Root.Q<VisualElement>("stonewards-tp-class-selector-" + category);

    /// <summary>
    /// Searches the whole shop tree, so both the game's cards and the added cards for an ID are
    /// counted.
    /// </summary>
    internal List<UnlockUpgradeButton> Cards(string id) => Root.Query<UnlockUpgradeButton>().ToList().FindAll(b => b.unlockable.ID == id);

    /// <summary>
    /// Each tab's text is the first label inside its button.
    /// </summary>
    internal static IEnumerable<string> Tabs(VisualElement panel) => panel.Query<Button>().ToList().Select(b => b.Query<Label>().ToList()[0].text);

    /// <summary>
    /// Single throws when the tab is missing or appears twice; the click goes straight to the tab's
    /// button.
    /// </summary>
    internal void Choose(UpgradeCategory category, string tab) =>
        Panel(category).Query<Button>().ToList().Single(b => b.Query<Label>().ToList()[0].text == tab).SendEvent(new ClickEvent());

    public void Dispose()
    {
        // Unloading here keeps the plugin's patches from leaking into the next test, even when a
        // test fails midway.
        if (_loader != null) Unload();
        Console.SetOut(_console);
    }
}
