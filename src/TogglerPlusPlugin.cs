/*
 * Adds the game's default upgrades, which its unlock shop leaves out, as extra buttons in the
 * shop's LEVELUP and PICKUP grids, and gives them the same toggle as vanilla buttons. Awake looks
 * up the game's menu, button, manager and enum types, plus their members, by name through
 * reflection. It installs postfixes only if every lookup succeeds. Each postfix runs
 * TryAppendDefaults, which scans the menu's visual tree for existing buttons and the grid each
 * category uses. AppendCategory then builds cards for every available, non-unlockable, non-hidden
 * upgrade not yet shown. Warnings are keyed so each problem is logged once per process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;

namespace StonewardsTogglerPlus
{
    [BepInPlugin(PluginGuid, "Stonewards Toggler Plus", "0.2.1")]
    public sealed class TogglerPlusPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.galdavex.stonewards.togglerplus";
        /// <summary>
        /// USS class that marks cards built by this plugin, so later scans refresh them instead of
        /// treating them as vanilla buttons.
        /// </summary>
        private const string AddedClass = "stonewards-tp-default";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static postfixes do nothing while it is null.
        /// </summary>
        private static TogglerPlusPlugin _plugin;
        /// <summary>
        /// Keys of warnings already logged; it is static and never cleared, so a repeated failure
        /// is reported only the first time.
        /// </summary>
        private static readonly HashSet<string> Warnings = new HashSet<string>();

        private Harmony _harmony;
        /// <summary>
        /// Reflection handles shared by the static postfixes; they stay null when Awake returns
        /// early.
        /// </summary>
        private static Type _menuType, _buttonType, _upgradeCategoryType;
        private static FieldInfo _menuManager, _menuTemplate, _menuArchetypes;
        private static FieldInfo _buttonUnlockable, _buttonCanClick;
        private static MethodInfo _getAvailable, _buttonInit, _buttonSetUpgrade, _buttonEnableToggle, _showUnlockable, _getTogglerLevel;

        private void Awake()
        {
            _plugin = this;
            _menuType = AccessTools.TypeByName("UnlockableMenu");
            _buttonType = AccessTools.TypeByName("UnlockUpgradeButton");
            _upgradeCategoryType = AccessTools.TypeByName("UpgradeCategory");
            var upgradeManagerType = AccessTools.TypeByName("UpgradeManager");
            var unlockableManagerType = AccessTools.TypeByName("UnlockableManager");

            // If any game type is absent, the plugin logs an error and stays inert, with no
            // Harmony instance and no patches.
            if (_menuType == null || _buttonType == null || _upgradeCategoryType == null || upgradeManagerType == null || unlockableManagerType == null)
            {
                Logger.LogError("Stonewards upgrade types not found. Toggler Plus disabled for this game build.");
                return;
            }

            _menuManager = AccessTools.Field(_menuType, "upgradeManager");
            _menuTemplate = AccessTools.Field(_menuType, "unlockableButtonTemplate");
            _menuArchetypes = AccessTools.Field(_menuType, "archetypeDatabaseSo");
            _buttonUnlockable = AccessTools.Field(_buttonType, "unlockable");
            _buttonCanClick = AccessTools.Field(_buttonType, "canClick");
            _getAvailable = AccessTools.Method(upgradeManagerType, "GetAvailableUpgrades");
            _buttonInit = AccessTools.Method(_buttonType, "Init");
            _buttonSetUpgrade = AccessTools.Method(_buttonType, "SetUpgrade");
            _buttonEnableToggle = AccessTools.Method(_buttonType, "EnableToggle");
            _showUnlockable = AccessTools.Method(_menuType, "ShowUnlockable");
            _getTogglerLevel = AccessTools.Method(unlockableManagerType, "GetUpgradableTogglerLevel");

            // All eleven members must resolve before anything is patched, so TryAppendDefaults can
            // call them without null checks.
            if (_menuManager == null || _menuTemplate == null || _menuArchetypes == null || _buttonUnlockable == null ||
                _buttonCanClick == null || _getAvailable == null || _buttonInit == null || _buttonSetUpgrade == null ||
                _buttonEnableToggle == null || _showUnlockable == null || _getTogglerLevel == null)
            {
                Logger.LogError("Upgrade UI API has changed; no UI patches installed.");
                return;
            }

            _harmony = new Harmony(PluginGuid);
            // InitUI and RebuildShopButtons can both build the grid, so both share a postfix;
            // duplicate cards are avoided by the ID scan, not by run order.
            Patch("InitUI", "AfterMenuBuilt");
            Patch("RebuildShopButtons", "AfterMenuBuilt");
            // The bool argument selects the Show(bool) overload.
            Patch("Show", "AfterShow", typeof(bool));
            ClassRingRules.Initialize(this, _harmony, _buttonType, _buttonUnlockable, _getTogglerLevel);
            Logger.LogInfo("Toggler Plus v0.2.0 initialized. Per-class ring/tome overrides are enabled.");
        }

        /// <summary>
        /// An empty argument list looks the method up by name alone; a failure only logs a keyed
        /// warning, so the other patches still get installed.
        /// </summary>
        private void Patch(string methodName, string postfixName, params Type[] arguments)
        {
            try
            {
                MethodInfo target = arguments.Length == 0
                    ? AccessTools.Method(_menuType, methodName)
                    : AccessTools.Method(_menuType, methodName, arguments);
                if (target == null) { WarnOnce("patch:" + methodName, "Method not found: UnlockableMenu." + methodName); return; }
                MethodInfo postfix = AccessTools.Method(typeof(TogglerPlusPlugin), postfixName);
                _harmony.Patch(target, postfix: new HarmonyMethod(postfix));
                Logger.LogInfo("Patched UnlockableMenu." + methodName);
            }
            catch (Exception ex) { WarnOnce("patch:" + methodName, "Could not patch UnlockableMenu." + methodName + ": " + ex); }
        }

        /// <summary>
        /// Harmony passes the patched menu object as __instance.
        /// </summary>
        private static void AfterMenuBuilt(object __instance) { TryAppendDefaults(__instance); }
        /// <summary>
        /// Harmony fills _Show by matching the patched method's parameter name, so renaming it
        /// would break injection; defaults are added only when the menu is being shown, not hidden.
        /// </summary>
        private static void AfterShow(object __instance, bool _Show) { if (_Show) TryAppendDefaults(__instance); }

        private static void TryAppendDefaults(object menu)
        {
            if (_plugin == null || menu == null) return;
            try
            {
                var menuComponent = menu as Component;
                UIDocument document = menuComponent != null ? menuComponent.GetComponent<UIDocument>() : null;
                VisualElement root = document != null ? document.rootVisualElement : null;
                object manager = _menuManager.GetValue(menu);
                var template = _menuTemplate.GetValue(menu) as VisualTreeAsset;
                // Without the UIDocument root, upgrade manager or button template, nothing can be
                // built, so the call quietly does nothing.
                if (root == null || manager == null || template == null) return;

                var parents = new Dictionary<string, VisualElement>(StringComparer.Ordinal);
                var alreadyPresent = new HashSet<string>(StringComparer.Ordinal);
                // The query is copied to a list before any cards are added; for each button it
                // records the upgrade ID and the grid that holds each category.
                foreach (var el in root.Query<VisualElement>().ToList())
                {
                    if (!_buttonType.IsInstanceOfType(el) || el.parent == null) continue;
                    object upgrade = _buttonUnlockable.GetValue(el);
                    string id = ReadString(upgrade, "ID");
                    if (!string.IsNullOrEmpty(id)) alreadyPresent.Add(id);
                    // Cards added on an earlier pass keep their class, so only their toggle is
                    // updated and they are never rebuilt.
                    if (el.ClassListContains(AddedClass)) RefreshAddedToggle(el);
                    else if (_buttonCanClick.GetValue(el) is bool canClick && canClick)
                    {
                        // A clickable vanilla button whose upgrade has a category and is neither
                        // unlockable nor hidden is a default upgrade, so it also gets the toggle
                        // refresh.
                        if (upgrade != null && ReadString(upgrade, "UpgradeCategory") != null && !ReadBool(upgrade, "Unlockable", true) && !ReadBool(upgrade, "HiddenUpgrade", false))
                            RefreshAddedToggle(el);
                        string category = ReadString(upgrade, "UpgradeCategory");
                        // The category's enum name is compared as a string, and only the first
                        // clickable button's parent is kept as that category's grid.
                        if ((category == "LEVELUP" || category == "PICKUP") && !parents.ContainsKey(category)) parents.Add(category, el.parent);
                    }
                }

                // Values 0 and 1 are converted to UpgradeCategory and must match these names; for
                // example, 0 gives LEVELUP and uses the LEVELUP grid found above.
                AppendCategory(menu, manager, template, parents, alreadyPresent, 0, "LEVELUP");
                AppendCategory(menu, manager, template, parents, alreadyPresent, 1, "PICKUP");
                ClassRingRules.AttachSelector(menu, root);
            }
            catch (Exception ex) { WarnOnce("inject", "Failed to add default upgrade buttons: " + ex); }
        }

        private static void AppendCategory(object menu, object manager, VisualTreeAsset template, Dictionary<string, VisualElement> categoryParents, HashSet<string> alreadyPresent, int categoryValue, string categoryName)
        {
            // With no visible clickable button in the category, the target grid is unknown, so the
            // category is skipped with a one-time hint.
            if (!categoryParents.TryGetValue(categoryName, out VisualElement parent))
            {
                WarnOnce("missing:" + categoryName, "No existing " + categoryName + " button to locate its vanilla grid. Try opening the unlock shop with some upgrades in this category.");
                return;
            }
            object category = Enum.ToObject(_upgradeCategoryType, categoryValue);
            var enumerable = _getAvailable.Invoke(manager, new object[] { category }) as System.Collections.IEnumerable;
            if (enumerable == null) return;
            object archetypes = _menuArchetypes.GetValue(menu);
            int added = 0;
            foreach (object upgrade in enumerable)
            {
                // A missing Unlockable property counts as true and skips the upgrade; only
                // upgrades that report Unlockable false and HiddenUpgrade false or absent get
                // through.
                if (upgrade == null || ReadBool(upgrade, "Unlockable", true) || ReadBool(upgrade, "HiddenUpgrade", false)) continue;
                string id = ReadString(upgrade, "ID");
                // Adding each new ID to alreadyPresent below keeps duplicates in this enumeration,
                // and later postfix runs, from adding a second card.
                if (string.IsNullOrEmpty(id) || alreadyPresent.Contains(id)) continue;
                // The button type is created through its constructor, including a non-public one,
                // and used only if it is a VisualElement.
                if (!(Activator.CreateInstance(_buttonType, true) is VisualElement card)) continue;
                // The menu's template is cloned into the card before Init and SetUpgrade are
                // called, so that order matches how the shop's own buttons are filled.
                template.CloneTree(card);
                _buttonInit.Invoke(card, new object[] { manager, archetypes, true });
                _buttonSetUpgrade.Invoke(card, new object[] { upgrade });
                card.AddToClassList(AddedClass);
                RefreshAddedToggle(card);
                // Click and keyboard or gamepad submit both open the menu's detail view for this
                // card's own upgrade, which each lambda captures per iteration.
                card.RegisterCallback<ClickEvent>(_ => ShowDetails(menu, upgrade, card));
                card.RegisterCallback<NavigationSubmitEvent>(_ => ShowDetails(menu, upgrade, card));
                parent.Add(card);
                alreadyPresent.Add(id);
                added++;
            }
            if (added > 0) _plugin.Logger.LogInfo("Added " + added + " default " + categoryName + " upgrades.");
        }

        private static void ShowDetails(object menu, object upgrade, VisualElement card)
        {
            try { _showUnlockable.Invoke(menu, new object[] { upgrade, card }); }
            catch (Exception ex) { WarnOnce("details", "Could not select default upgrade: " + ex); }
        }

        /// <summary>
        /// The toggle is shown only if the card is clickable, UnlockableManager.Instance resolves,
        /// and its toggler level is above zero; any other case hides it.
        /// </summary>
        private static void RefreshAddedToggle(VisualElement card)
        {
            try
            {
                // The manager is read through its static Instance property on every call, and a
                // missing property or type gives null, which hides the toggle.
                object manager = AccessTools.Property(AccessTools.TypeByName("UnlockableManager"), "Instance")?.GetValue(null, null);
                bool canClick = _buttonCanClick.GetValue(card) is bool b && b;
                bool show = canClick && manager != null && Convert.ToInt32(_getTogglerLevel.Invoke(manager, null)) > 0;
                _buttonEnableToggle.Invoke(card, new object[] { show });
            }
            catch (Exception ex) { WarnOnce("toggle", "Could not refresh default toggle: " + ex); }
        }

        /// <summary>
        /// Returns null for a null object, a missing property or a null value; otherwise the
        /// value's ToString, which for enums is the member name.
        /// </summary>
        private static string ReadString(object obj, string propertyName) { return obj == null ? null : AccessTools.Property(obj.GetType(), propertyName)?.GetValue(obj, null)?.ToString(); }
        /// <summary>
        /// The fallback is returned for a null object, a missing property, or a value that is not a
        /// bool.
        /// </summary>
        private static bool ReadBool(object obj, string propertyName, bool fallback) { return obj == null ? fallback : (AccessTools.Property(obj.GetType(), propertyName)?.GetValue(obj, null) is bool b ? b : fallback); }
        private static void WarnOnce(string key, string message) { if (_plugin != null && Warnings.Add(key)) _plugin.Logger.LogWarning(message); }
        /// <summary>
        /// Removes only the patches installed under this plugin's Harmony ID; clearing _plugin
        /// makes any postfix that still runs return at once.
        /// </summary>
        private void OnDestroy() { _harmony?.UnpatchSelf(); _plugin = null; }
    }
}
