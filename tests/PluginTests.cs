/*
 * Tests that drive the plugin end to end through ShopGame. Each test builds a fresh game, writes
 * or deletes the config file, loads the plugin and then works the menu through InitUI, Show and
 * RebuildShopButtons and through events sent to cards and tabs. The assertions read the element
 * tree, the captured log, the config file on disk and the draft pools. Every test disposes its
 * game, so Harmony patches and console capture never carry into the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine.UIElements;
using Xunit;
using static ShopGame;

// Harmony patches, the plugin's statics and the captured console are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// Fighter rules for rings and tomes. lvl-blocked appears under ring inclusions so the draft
    /// test can show that a LEVELUP upgrade stays blocked even when listed there, and the Ranger
    /// line must have no effect for this player.
    /// </summary>
    private const string DraftRules = @"
[Per-class ring inclusions]
Fighter = ring-blocked,lvl-blocked
Ranger = ring-ranger
[Per-class ring exclusions]
Fighter = ring-denied
[Per-class tome inclusions]
Fighter = tome-blocked
[Per-class tome exclusions]
Fighter = tome-denied
";

    /// <summary>
    /// Reads the display of the card's child named "toggle", which the template clones into every
    /// card.
    /// </summary>
    private static DisplayStyle Toggle(UnlockUpgradeButton card) => card.Q<VisualElement>("toggle").style.display;

    [Fact]
    public void LoadingPatchesTheGameAndDestroyingRemovesEveryPatch()
    {
        using var game = new ShopGame();
        game.Load();
        Assert.Contains("initialized", game.Log);
        // Harmony lists every patched method in the process, so this exact, ordinally sorted set
        // of eight only holds if no earlier test left patches behind.
        Assert.Equal(new[]
        {
            "RogueLikeUpgradeManager.CreateValidLevelupDraftPool", "RogueLikeUpgradeManager.CreateValidPickupDraftPool",
            "UnlockUpgradeButton.OnToggleClick", "UnlockUpgradeButton.RefreshToggle",
            "UnlockableMenu.InitUI", "UnlockableMenu.RebuildShopButtons", "UnlockableMenu.Show", "UpgradeManager.IsUpgradeBlacklisted",
        }, Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n, StringComparer.Ordinal));
        game.Menu.InitUI();
        Assert.Single(game.Cards("lvl-default"));

        // After unload, no patch under the plugin's GUID may remain, and a rebuild must no longer
        // produce the added card.
        game.Unload();
        Assert.False(Harmony.HasAnyPatches(StonewardsTogglerPlus.TogglerPlusPlugin.PluginGuid));
        game.Menu.RebuildShopButtons();
        Assert.Empty(game.Cards("lvl-default"));
    }

    [Fact]
    public void DefaultUpgradesGetOneCardInTheirGridWithAToggleOnceTheTogglerIsBought()
    {
        using var game = new ShopGame();
        game.Load();
        game.Menu.InitUI();
        // Each upgrade that is not unlockable gets exactly one card, placed in its own category's
        // grid; the toggle stays hidden because the toggler is not bought yet.
        foreach (var (id, category) in new[] { ("lvl-default", UpgradeCategory.LEVELUP), ("lvl-extra", UpgradeCategory.LEVELUP), ("pick-default", UpgradeCategory.PICKUP) })
        {
            var card = Assert.Single(game.Cards(id));
            Assert.Same(game.Grid(category), card.parent);
            Assert.Equal(DisplayStyle.None, Toggle(card));
        }
        // The unlockable lvl-shop keeps a single card rather than a duplicate, and the hidden
        // upgrade gets none.
        Assert.Single(game.Cards("lvl-shop"));
        Assert.Empty(game.Cards("lvl-hidden"));

        game.Unlocks.BuyUpgradableToggler();
        game.Menu.Show(true);
        // Rebuilding between two Show calls must not duplicate the added card, and buying the
        // toggler makes its toggle Flex.
        game.Menu.RebuildShopButtons();
        game.Menu.Show(true);
        Assert.Equal(DisplayStyle.Flex, Toggle(Assert.Single(game.Cards("lvl-default"))));

        // A card removed by hand stays gone on Show(false) and is put back on Show(true).
        game.Cards("lvl-default")[0].RemoveFromHierarchy();
        game.Menu.Show(false);
        Assert.Empty(game.Cards("lvl-default"));
        game.Menu.Show(true);
        Assert.Single(game.Cards("lvl-default"));
    }

    [Fact]
    public void CategoryWithoutAClickableButtonGetsNoCardsAndOneWarning()
    {
        // No config; pick-shop is the only unlockable, so LEVELUP has no game button at all.
        using var game = new ShopGame(null, Upgrade("lvl-default", UpgradeCategory.LEVELUP),
            Upgrade("pick-default", UpgradeCategory.PICKUP), Upgrade("pick-shop", UpgradeCategory.PICKUP, unlockable: true));
        game.Menu.InitUI();
        // InitUI runs before Load so that the game's own PICKUP card exists and can be made
        // unclickable before the plugin looks for it.
        game.Cards("pick-shop")[0].canClick = false;
        game.Load();
        game.Menu.Show(true);
        game.Menu.Show(true);
        Assert.Empty(game.Cards("lvl-default"));
        Assert.Empty(game.Cards("pick-default"));
        // Two Show calls must still give each warning exactly once.
        Assert.Single(Regex.Matches(game.Log, "No existing LEVELUP button"));
        Assert.Single(Regex.Matches(game.Log, "No existing PICKUP button"));
    }

    [Fact]
    public void ClickOrSubmitOnAnAddedCardOpensItsOwnDetails()
    {
        using var game = new ShopGame();
        game.Load();
        game.Menu.InitUI();
        // The events go straight to the card, as the stub does not propagate them, and each must
        // open that card's own upgrade.
        game.Cards("lvl-default")[0].SendEvent(new ClickEvent());
        Assert.Equal("lvl-default", game.Menu.shownUnlockable.ID);
        game.Cards("lvl-extra")[0].SendEvent(new NavigationSubmitEvent());
        Assert.Equal("lvl-extra", game.Menu.shownUnlockable.ID);
    }

    [Fact]
    public void ClassFilterStandsAboveRingAndTomeGridsAndHidesRingsOfOtherClasses()
    {
        using var game = new ShopGame();
        game.Load();
        game.Menu.InitUI();
        // Before the toggler is bought, no class panel exists.
        Assert.Null(game.Panel(UpgradeCategory.Ring));

        game.Unlocks.BuyUpgradableToggler();
        game.Menu.Show(true);
        game.Menu.Show(true);
        foreach (var category in new[] { UpgradeCategory.Ring, UpgradeCategory.Tome })
        {
            var grid = game.Grid(category);
            var panel = Assert.Single(game.Root.Query<VisualElement>().ToList(), e => e.name == "stonewards-tp-class-selector-" + category);
            // The panel must sit right before its grid in the same parent.
            Assert.Equal(grid.parent.IndexOf(grid) - 1, grid.parent.IndexOf(panel));
            // Mage is missing because ShopGame gives it no archetype.
            Assert.Equal(new[] { "ALL", "Fighter", "Ranger" }, Tabs(panel));
        }

        game.Choose(UpgradeCategory.Ring, "Fighter");
        Assert.Equal(DisplayStyle.None, game.Cards("ring-mage")[0].style.display);
        Assert.Equal(DisplayStyle.Flex, game.Cards("ring-fighter")[0].style.display);
        game.Choose(UpgradeCategory.Ring, "ALL");
        Assert.Equal(DisplayStyle.Flex, game.Cards("ring-mage")[0].style.display);
    }

    [Fact]
    public void ToggleWithAClassChosenSavesOnlyThatClassRuleAndTheRuleIsReadBack()
    {
        using var game = new ShopGame();
        game.Unlocks.BuyUpgradableToggler();
        game.Load();
        game.Menu.InitUI();
        // The ID contains a comma, to check that it is escaped when stored in a comma-separated
        // rule.
        var ring = game.Cards("a,b")[0];
        // With no class chosen, the toggle changes the global blacklist and the check hides.
        ring.Q<VisualElement>("toggle").SendEvent(new ClickEvent());
        Assert.Contains("a,b", game.Upgrades.blacklistedUpgrades);
        Assert.Equal(DisplayStyle.None, ring.toggleCheck.style.display);

        game.Choose(UpgradeCategory.Ring, "Fighter");
        ring.Q<VisualElement>("toggle").SendEvent(new ClickEvent());
        Assert.Contains("a,b", game.Upgrades.blacklistedUpgrades);
        Assert.Equal(DisplayStyle.Flex, ring.toggleCheck.style.display);
        // With Fighter chosen, the global blacklist is left as it was and only the Fighter rule is
        // written. The comma is stored as %2C, and [^\[]* keeps the match inside the inclusions
        // section.
        Assert.Matches(@"\[Per-class ring inclusions\][^\[]*Fighter = a%2Cb", File.ReadAllText(ConfigPath));

        game.Unload();
        // Reload reads the rule back: the ALL view stays unchecked, while the Fighter view is
        // checked.
        game.Load();
        game.Menu.RebuildShopButtons();
        Assert.Equal(DisplayStyle.None, game.Cards("a,b")[0].toggleCheck.style.display);
        game.Choose(UpgradeCategory.Ring, "Fighter");
        Assert.Equal(DisplayStyle.Flex, game.Cards("a,b")[0].toggleCheck.style.display);
    }

    [Fact]
    public void HandEditedRulesLetAllowWinAndSkipBlankItems()
    {
        var both = Upgrade("both", UpgradeCategory.Ring);
        // "both" appears in both Fighter lists and is globally blacklisted, and the blank items
        // around it must be skipped; the test expects the inclusion to win, while ring-denied
        // stays excluded.
        using var game = new ShopGame("[Per-class ring inclusions]\nFighter = , both,\n[Per-class ring exclusions]\nFighter = both,ring-denied\n",
            both, Upgrade("ring-denied", UpgradeCategory.Ring));
        game.Upgrades.blacklistedUpgrades.Add("both");
        game.Load();
        Assert.Equal(new[] { "both" }, game.Drafts.CreateValidLevelupDraftPool().Select(u => u.ID));
    }

    [Fact]
    public void DraftsFollowTheLocalPlayersClassRulesAndOutsideADraftTheGlobalResultStands()
    {
        var ringBlocked = Upgrade("ring-blocked", UpgradeCategory.Ring);
        using var game = new ShopGame(DraftRules, Upgrade("lvl-blocked", UpgradeCategory.LEVELUP), ringBlocked, Upgrade("ring-denied", UpgradeCategory.Ring),
            Upgrade("ring-ranger", UpgradeCategory.Ring), Upgrade("tome-blocked", UpgradeCategory.Tome), Upgrade("tome-denied", UpgradeCategory.Tome));
        game.Upgrades.blacklistedUpgrades.UnionWith(new[] { "lvl-blocked", "ring-blocked", "ring-ranger", "tome-blocked" });
        game.Load();
        // The pools match the Fighter lines: ring-blocked and tome-blocked come back, and
        // ring-denied drops out.
        Assert.Equal(new[] { "ring-blocked" }, game.Drafts.CreateValidLevelupDraftPool().Select(u => u.ID));
        Assert.Equal(new[] { "tome-blocked" }, game.Drafts.CreateValidPickupDraftPool().Select(u => u.ID));
        // Outside a draft, the global blacklist result is unchanged.
        Assert.True(game.Upgrades.IsUpgradeBlacklisted(ringBlocked));

        // A draft that throws still restores the scope.
        game.Drafts.upgradeManager = null;
        Assert.ThrowsAny<Exception>(() => game.Drafts.CreateValidLevelupDraftPool());
        Assert.True(game.Upgrades.IsUpgradeBlacklisted(ringBlocked));

        game.Drafts.upgradeManager = game.Upgrades;
        // With no local player, only the global blacklist applies, so ring-denied, which is not
        // blacklisted, is the only pick left.
        game.Game.LocalPlayer = null;
        Assert.Equal(new[] { "ring-denied" }, game.Drafts.CreateValidLevelupDraftPool().Select(u => u.ID));
    }
}
