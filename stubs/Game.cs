// Plain stand-in for the game: the types and members that the plugin names, in the global
// namespace as the game has them. Methods that the plugin patches are never inlined, so a patch
// acts when the game's own code calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

public enum UpgradeCategory { LEVELUP = 0, PICKUP = 1, Ring, Tome }

public enum PlayerClass { Fighter, Ranger, Mage }

public class RogueLikeUpgradeSO : ScriptableObject
{
    public string ID { get; set; }
    public UpgradeCategory UpgradeCategory { get; set; }
    public bool Unlockable { get; set; }
    public bool HiddenUpgrade { get; set; }
    public PlayerClass[] ValidClasses { get; set; } = Array.Empty<PlayerClass>();

    /// <summary>An upgrade that names no class is valid for every class.</summary>
    public bool IsClassValid(PlayerClass playerClass) => ValidClasses.Length == 0 || ValidClasses.Contains(playerClass);
}

public class PlayerArchetypeSO : ScriptableObject
{
    public PlayerClass playerClass;
    public Sprite Icon;
}

public class PlayerArchetypeDatabaseSO : ScriptableObject
{
    public List<PlayerArchetypeSO> archetypes = new();
    public PlayerArchetypeSO GetPlayerArchetype(PlayerClass playerClass) => archetypes.Find(a => a.playerClass == playerClass);
}

/// <summary>The game's upgrades and its global blacklist of upgrade IDs.</summary>
public class UpgradeManager : MonoBehaviour
{
    public List<RogueLikeUpgradeSO> upgrades = new();
    public HashSet<string> blacklistedUpgrades = new();

    public List<RogueLikeUpgradeSO> GetAvailableUpgrades(UpgradeCategory category) => upgrades.FindAll(u => u.UpgradeCategory == category);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsUpgradeBlacklisted(RogueLikeUpgradeSO upgradeSO) => IsUpgradeBlacklisted(upgradeSO.ID);

    public bool IsUpgradeBlacklisted(string upgradeID) => blacklistedUpgrades.Contains(upgradeID);
}

public class UnlockableManager : MonoBehaviour
{
    private int _upgradableTogglerLevel;

    public static UnlockableManager Instance { get; private set; }

    private void Awake() => Instance = this;

    public int GetUpgradableTogglerLevel() => _upgradableTogglerLevel;

    /// <summary>Buying the toggler in the shop raises its level; nothing else does.</summary>
    public void BuyUpgradableToggler() => _upgradableTogglerLevel++;
}

public class UnlockUpgradeButton : VisualElement
{
    public RogueLikeUpgradeSO unlockable;
    public bool canClick;
    public UpgradeManager upgradeManager;
    public VisualElement toggleCheck;
    private VisualElement _toggle;

    /// <summary>Runs after the button template is cloned in: finds the toggle and its check mark.</summary>
    public void Init(UpgradeManager manager, PlayerArchetypeDatabaseSO archetypeDatabase, bool clickable)
    {
        upgradeManager = manager;
        canClick = clickable;
        _toggle = this.Q<VisualElement>("toggle");
        toggleCheck = this.Q<VisualElement>("toggle-check");
        _toggle.RegisterCallback<ClickEvent>(OnToggleClick);
    }

    public void SetUpgrade(RogueLikeUpgradeSO upgrade)
    {
        unlockable = upgrade;
        RefreshToggle();
    }

    public void EnableToggle(bool enable) => _toggle.style.display = enable ? DisplayStyle.Flex : DisplayStyle.None;

    /// <summary>Flips the upgrade in the global blacklist.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnToggleClick(ClickEvent evt)
    {
        if (!upgradeManager.blacklistedUpgrades.Remove(unlockable.ID)) upgradeManager.blacklistedUpgrades.Add(unlockable.ID);
        RefreshToggle();
    }

    /// <summary>The check mark shows while the upgrade is not blacklisted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshToggle() => toggleCheck.style.display = upgradeManager.IsUpgradeBlacklisted(unlockable.ID) ? DisplayStyle.None : DisplayStyle.Flex;
}

/// <summary>The unlock shop: one grid per category under the document's root.</summary>
public class UnlockableMenu : MonoBehaviour
{
    public UpgradeManager upgradeManager;
    public VisualTreeAsset unlockableButtonTemplate;
    public PlayerArchetypeDatabaseSO archetypeDatabaseSo;
    /// <summary>The upgrade that the details panel shows.</summary>
    public RogueLikeUpgradeSO shownUnlockable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitUI() => BuildShop();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildShopButtons() => BuildShop();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(bool _Show) => GetComponent<UIDocument>().rootVisualElement.style.display = _Show ? DisplayStyle.Flex : DisplayStyle.None;

    public void ShowUnlockable(RogueLikeUpgradeSO upgrade, UnlockUpgradeButton button) => shownUnlockable = upgrade;

    /// <summary>Each category's section holds its title and a grid with a button per unlockable, non-hidden upgrade.</summary>
    private void BuildShop()
    {
        var root = GetComponent<UIDocument>().rootVisualElement;
        root.Clear();
        bool togglerBought = UnlockableManager.Instance.GetUpgradableTogglerLevel() > 0;
        foreach (UpgradeCategory category in Enum.GetValues(typeof(UpgradeCategory)))
        {
            var section = new VisualElement { name = category + "-section" };
            var grid = new VisualElement { name = category + "-grid" };
            section.Add(new Label(category.ToString()));
            section.Add(grid);
            root.Add(section);
            foreach (var upgrade in upgradeManager.GetAvailableUpgrades(category).Where(u => u.Unlockable && !u.HiddenUpgrade))
            {
                var button = new UnlockUpgradeButton();
                unlockableButtonTemplate.CloneTree(button);
                button.Init(upgradeManager, archetypeDatabaseSo, true);
                button.SetUpgrade(upgrade);
                button.EnableToggle(togglerBought);
                grid.Add(button);
            }
        }
    }
}

public class FirstPersonController : MonoBehaviour
{
    public PlayerClass playerClass;
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;

    public FirstPersonController LocalPlayer { get; set; }

    private void Awake() => Instance = this;
}

/// <summary>Builds the draft pools from the available upgrades that are not blacklisted.</summary>
public class RogueLikeUpgradeManager : MonoBehaviour
{
    public UpgradeManager upgradeManager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<RogueLikeUpgradeSO> CreateValidLevelupDraftPool() => CreateDraftPool(UpgradeCategory.LEVELUP, UpgradeCategory.Ring);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<RogueLikeUpgradeSO> CreateValidPickupDraftPool() => CreateDraftPool(UpgradeCategory.PICKUP, UpgradeCategory.Tome);

    private List<RogueLikeUpgradeSO> CreateDraftPool(params UpgradeCategory[] categories) =>
        categories.SelectMany(upgradeManager.GetAvailableUpgrades).Where(u => !upgradeManager.IsUpgradeBlacklisted(u)).ToList();
}
