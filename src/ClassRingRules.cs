/*
 * Adds per-class allow and deny overrides for ring and tome upgrades on top of the game's global
 * toggle blacklist, using Harmony patches. Initialize resolves reflection handles, loads one rule
 * pair per category and class from config, and patches toggle clicks, toggle refresh, draft-pool
 * creation and the upgrade blacklist check. While a draft pool is being built, thread-static
 * fields hold the category and the local player's class, so the blacklist postfix can override the
 * result. In the shop, AttachSelector inserts a class filter panel above each category grid.
 * Picking a class makes toggle clicks write class rules, which are saved to config, instead of
 * touching the global state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;

namespace StonewardsTogglerPlus;

internal static class ClassRingRules
{
    /// <summary>
    /// Base element name for each category's panel; the category is appended, and that name is used
    /// later to find and remove a leftover copy.
    /// </summary>
    private const string SelectorName = "stonewards-tp-class-selector";
    /// <summary>
    /// Filled in Initialize for Ring and Tome and for every PlayerClass value; later lookups still
    /// go through TryGetValue.
    /// </summary>
    private static readonly Dictionary<UpgradeCategory, Dictionary<PlayerClass, Rules>> PerClass = new();
    /// <summary>
    /// Class chosen in each category's selector; null is ALL mode, in which the click and refresh
    /// patches leave the native toggle behavior alone.
    /// </summary>
    private static readonly Dictionary<UpgradeCategory, PlayerClass?> Selected = new();
    /// <summary>
    /// Panel currently inserted for each category; cleared whenever AttachSelector receives a
    /// different root.
    /// </summary>
    private static readonly Dictionary<UpgradeCategory, SelectorPanel> Panels = new();
    private static BaseUnityPlugin? _plugin;
    private static ManualLogSource _log = null!;
    private static Type? _nativeButtonType;
    private static FieldInfo? _buttonUpgrade;
    private static FieldInfo? _buttonCanClick;
    private static FieldInfo? _buttonManager;
    private static MethodInfo? _isGloballyBlacklisted;
    private static FieldInfo? _toggleCheck;
    private static MethodInfo? _refreshToggle;
    private static MethodInfo? _getTogglerLevel;
    private static MethodInfo? _isClassValid;
    private static bool _warnedClassValidity;

    /// <summary>
    /// Draft context: set by the draft-pool prefixes, read by AfterBlacklistedCheck and restored by
    /// ExitDraft. Outside a draft call both stay null, so the blacklist postfix does nothing.
    /// </summary>
    [ThreadStatic] private static UpgradeCategory? _draftScope;
    [ThreadStatic] private static PlayerClass? _draftPlayerClass;
    private static FieldInfo? _gameManagerInstance;
    private static PropertyInfo? _localPlayerProperty;
    private static FieldInfo? _localPlayerClassField;
    /// <summary>
    /// Root from the last AttachSelector call; it is also the root that selector button clicks
    /// refresh.
    /// </summary>
    private static VisualElement? _shopRoot;

    internal static void Initialize(BaseUnityPlugin plugin, Harmony harmony, Type nativeButtonType,
        FieldInfo buttonUpgrade, MethodInfo getTogglerLevel)
    {
        // Any member lookup below can return null; each later use checks for null or catches the
        // failure instead of stopping initialization.
        _plugin = plugin;
        _log = BepInEx.Logging.Logger.CreateLogSource("StonewardsTogglerPlus.ClassRingRules");
        _nativeButtonType = nativeButtonType;
        _buttonUpgrade = buttonUpgrade;
        _buttonCanClick = AccessTools.Field(nativeButtonType, "canClick");
        _buttonManager = AccessTools.Field(nativeButtonType, "upgradeManager");
        _isGloballyBlacklisted = AccessTools.Method(AccessTools.TypeByName("UpgradeManager"), "IsUpgradeBlacklisted", new[] { typeof(string) });
        _getTogglerLevel = getTogglerLevel;
        _isClassValid = AccessTools.Method(typeof(RogueLikeUpgradeSO), "IsClassValid", new[] { typeof(PlayerClass) });
        var game = AccessTools.TypeByName("GameManager");
        // Instance, LocalPlayer and the controller's playerClass field are all needed for
        // TryGetLocalClass to read the local player's class.
        if (game != null) { _gameManagerInstance = AccessTools.Field(game, "Instance"); _localPlayerProperty = AccessTools.Property(game, "LocalPlayer"); }
        var controller = AccessTools.TypeByName("FirstPersonController");
        if (controller != null) _localPlayerClassField = AccessTools.Field(controller, "playerClass");
        _toggleCheck = AccessTools.Field(nativeButtonType, "toggleCheck");
        _refreshToggle = AccessTools.Method(nativeButtonType, "RefreshToggle");

        foreach (var cat in new[] { UpgradeCategory.Ring, UpgradeCategory.Tome })
        {
            PerClass[cat] = new();
            Selected[cat] = null;
            var noun = cat == UpgradeCategory.Ring ? "ring" : "tome";
            foreach (PlayerClass cls in Enum.GetValues(typeof(PlayerClass)))
            {
                // Each class gets its own key in a section per noun, for example "Per-class ring
                // exclusions"; the empty default means no overrides.
                var deny = plugin.Config.Bind($"Per-class {noun} exclusions", cls.ToString(), "",
                    "IDs disabled specifically for this class.");
                var allow = plugin.Config.Bind($"Per-class {noun} inclusions", cls.ToString(), "",
                    "IDs explicitly enabled despite the global Toggler.");
                var rules = new Rules { DenyEntry = deny, AllowEntry = allow, Denied = Deserialize(deny.Value), Allowed = Deserialize(allow.Value) };
                // Allow wins on load: with allow "a" and deny "a,b", Denied ends up as {b}, so an
                // ID never sits in both sets.
                rules.Denied.ExceptWith(rules.Allowed);
                PerClass[cat][cls] = rules;
            }
        }

        // The click prefix can cancel the native toggle; the refresh postfix corrects the
        // checkmark after the native refresh has drawn it.
        Patch(harmony, AccessTools.Method(nativeButtonType, "OnToggleClick", new[] { typeof(ClickEvent) }), nameof(BeforeToggleClick), true);
        Patch(harmony, _refreshToggle, nameof(AfterRefreshToggle), false);
        var manager = AccessTools.TypeByName("RogueLikeUpgradeManager");
        // The level-up pool is scoped to rings and the pickup pool to tomes; AfterBlacklistedCheck
        // acts only on upgrades of the scoped category.
        PatchDraft(harmony, AccessTools.Method(manager, "CreateValidLevelupDraftPool"), nameof(EnterRingDraft));
        PatchDraft(harmony, AccessTools.Method(manager, "CreateValidPickupDraftPool"), nameof(EnterTomeDraft));
        // The RogueLikeUpgradeSO overload gets the postfix, while the string overload is invoked
        // directly in IsGloballyBlacklisted to read the unmodified global state.
        Patch(harmony, AccessTools.Method(AccessTools.TypeByName("UpgradeManager"), "IsUpgradeBlacklisted", new[] { typeof(RogueLikeUpgradeSO) }), nameof(AfterBlacklistedCheck), false);
        _log.LogInfo("Class ring/tome allow/deny overrides initialized.");
    }

    /// <summary>
    /// A missing target or a failed patch is logged and skipped, so the remaining patches still
    /// install.
    /// </summary>
    private static void Patch(Harmony harmony, MethodInfo? target, string handler, bool prefix)
    {
        if (target == null) { _log.LogWarning($"Class-ring patch target missing: {handler}"); return; }
        try
        {
            var patch = new HarmonyMethod(AccessTools.Method(typeof(ClassRingRules), handler));
            harmony.Patch(target,
                prefix: prefix ? patch : null,
                postfix: prefix ? null : patch);
        }
        catch (Exception e) { _log.LogError($"Could not install {handler}: {e}"); }
    }

    /// <summary>
    /// ExitDraft is installed as a finalizer, so the previous draft context is restored even when
    /// the pool method throws.
    /// </summary>
    private static void PatchDraft(Harmony harmony, MethodInfo? method, string prefixName)
    {
        if (method == null) { _log.LogWarning($"Draft method missing: {prefixName}"); return; }
        try
        { harmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(ClassRingRules), prefixName)), finalizer: new HarmonyMethod(AccessTools.Method(typeof(ClassRingRules), nameof(ExitDraft)))); }
        catch (Exception e) { _log.LogError($"Draft patch failed: {e}"); }
    }

    private static void EnterRingDraft(out DraftState __state) => EnterDraft(UpgradeCategory.Ring, out __state);
    private static void EnterTomeDraft(out DraftState __state) => EnterDraft(UpgradeCategory.Tome, out __state);

    private static void EnterDraft(UpgradeCategory category, out DraftState state)
    {
        // The previous values go into Harmony's __state before being overwritten, so a nested
        // draft call on the same thread unwinds to the outer context.
        state = new DraftState { PreviousScope = _draftScope, PreviousPlayerClass = _draftPlayerClass };
        _draftScope = category;
        // If the class cannot be read it stays null, and the blacklist postfix then keeps the
        // game's result.
        _draftPlayerClass = TryGetLocalClass(out var cls) ? cls : null;
    }

    private static Exception? ExitDraft(Exception? __exception, DraftState __state)
    {
        _draftScope = __state.PreviousScope;
        _draftPlayerClass = __state.PreviousPlayerClass;
        // Returning the received exception leaves the original outcome as it was: rethrown when it
        // threw, none when it completed.
        return __exception;
    }

    /// <summary>
    /// Allow forces the upgrade off the blacklist, deny forces it on, and otherwise the game's
    /// result stands. Example: in a Ring draft where the class's Allowed holds "x", a globally
    /// blacklisted ring "x" becomes eligible.
    /// </summary>
    private static void AfterBlacklistedCheck(RogueLikeUpgradeSO upgradeSO, ref bool __result)
    {
        if (upgradeSO == null || _draftScope == null || _draftPlayerClass == null || upgradeSO.UpgradeCategory != _draftScope.Value)
            return;
        if (!PerClass.TryGetValue(_draftScope.Value, out var byClass) || !byClass.TryGetValue(_draftPlayerClass.Value, out var rules))
            return;
        if (rules.Allowed.Contains(upgradeSO.ID))
            __result = false;
        else if (rules.Denied.Contains(upgradeSO.ID))
            __result = true;
    }

    /// <summary>
    /// Splits on commas, trims and URI-unescapes each item, and ordinally adds non-empty results.
    /// Example: "a%2Cb, c" gives {"a,b", "c"}. Items whose unescaping throws UriFormatException are
    /// skipped.
    /// </summary>
    private static HashSet<string> Deserialize(string serialized)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(serialized))
            return set;
        foreach (var item in serialized.Split(','))
        {
            if (string.IsNullOrWhiteSpace(item))
                continue;
            try
            {
                var id = Uri.UnescapeDataString(item.Trim());
                if (id.Length > 0)
                    set.Add(id);
            }
            catch (UriFormatException) { }
        }
        return set;
    }

    private static bool FindRules(UpgradeCategory cat, PlayerClass cls, out Rules? rules)
    {
        rules = null;
        // True only when both the category and the class have an entry.
        return PerClass.TryGetValue(cat, out var byClass) && byClass.TryGetValue(cls, out rules);
    }

    private static bool EffectiveAllowed(UpgradeCategory cat, PlayerClass cls, string id, bool globalBlacklisted)
    {
        // Precedence is class allow, then class deny, then the global state. Example: an ID that
        // is globally blacklisted but in Allowed returns true.
        if (FindRules(cat, cls, out var rules))
        {
            if (rules!.Allowed.Contains(id)) return true;
            if (rules.Denied.Contains(id)) return false;
        }
        // When no class override exists, return the exact global state.
        return !globalBlacklisted;
    }

    // A class override never becomes a global toggle action or blacklist write.
    private static void SetClassRule(UpgradeCategory cat, PlayerClass cls, string id, bool allowed)
    {
        // An unknown category or class is a no-op.
        if (!FindRules(cat, cls, out var rules)) return;
        if (allowed)
        {
            // Moving the ID between the sets keeps them disjoint, matching the invariant set up at
            // load.
            rules!.Denied.Remove(id);
            rules.Allowed.Add(id);
        }
        else
        {
            rules!.Allowed.Remove(id);
            rules.Denied.Add(id);
        }
        // Both entries are rewritten and the config file is saved on every change.
        rules.AllowEntry.Value = Serialize(rules.Allowed);
        rules.DenyEntry.Value = Serialize(rules.Denied);
        _plugin!.Config.Save();
    }

    /// <summary>
    /// Ordinal sorting gives stable output, and escaping keeps commas inside IDs from splitting
    /// them when Deserialize reads the value back.
    /// </summary>
    private static string Serialize(HashSet<string> ids) => string.Join(",", ids.OrderBy(id => id, StringComparer.Ordinal).Select(Uri.EscapeDataString));

    private static bool IsRingOrTomeButton(object button, out RogueLikeUpgradeSO upgrade)
    {
        // Reads the upgrade through the field passed to Initialize; buttons without a
        // RogueLikeUpgradeSO, or of other categories, give false.
        upgrade = _buttonUpgrade?.GetValue(button) as RogueLikeUpgradeSO;
        return upgrade != null && (upgrade.UpgradeCategory == UpgradeCategory.Ring || upgrade.UpgradeCategory == UpgradeCategory.Tome);
    }

    private static bool BeforeToggleClick(object __instance)
    {
        // Returning true runs the native toggle: for other buttons, without the toggler unlocked,
        // or in ALL mode below.
        if (!IsRingOrTomeButton(__instance, out var item) || !HasPurchasedToggler())
            return true;
        var category = item.UpgradeCategory;
        if (!Selected.TryGetValue(category, out var cls) || cls == null)
            return true;
        var id = item.ID;
        // An empty ID swallows the click without changing anything.
        if (string.IsNullOrEmpty(id))
            return false;
        var allowed = EffectiveAllowed(category, cls.Value, id, IsGloballyBlacklisted(__instance, id));
        // Flips the effective state for the selected class. Example: globally enabled with no rule
        // gives allowed = true, so the ID is added to Denied.
        SetClassRule(category, cls.Value, id, !allowed);
        _refreshToggle?.Invoke(__instance, Array.Empty<object>());
        // Returning false keeps the native handler from changing the global toggle.
        return false;
    }

    /// <summary>
    /// In ALL mode the native display is kept; with a class selected the checkmark shows the
    /// effective state for that class.
    /// </summary>
    private static void AfterRefreshToggle(object __instance)
    {
        if (_toggleCheck == null || !IsRingOrTomeButton(__instance, out var item)) return;
        var category = item.UpgradeCategory;
        if (!Selected.TryGetValue(category, out var cls) || cls == null) return;
        if (_toggleCheck.GetValue(__instance) is not VisualElement box) return;
        var allowed = EffectiveAllowed(category, cls.Value, item.ID, IsGloballyBlacklisted(__instance, item.ID));
        box.style.display = allowed ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private static bool IsGloballyBlacklisted(object button, string id)
    {
        // Any missing handle, a null manager or an exception counts as not blacklisted.
        if (button == null || string.IsNullOrEmpty(id) || _buttonManager == null || _isGloballyBlacklisted == null)
            return false;
        try
        { var manager = _buttonManager.GetValue(button); return manager != null && Convert.ToBoolean(_isGloballyBlacklisted.Invoke(manager, new object[] { id })); }
        catch { return false; }
    }

    private static bool TryGetLocalClass(out PlayerClass cls)
    {
        // Fighter only satisfies the out parameter; callers go by the return value.
        cls = PlayerClass.Fighter;
        if (_gameManagerInstance == null || _localPlayerProperty == null || _localPlayerClassField == null) return false;
        // Any null link in the chain, or a field value that is not a PlayerClass, gives false.
        try { var game = _gameManagerInstance.GetValue(null); if (game == null) return false; var pl = _localPlayerProperty.GetValue(game, null); if (pl == null) return false; if (_localPlayerClassField.GetValue(pl) is not PlayerClass c) return false; cls = c; return true; } catch { return false; }
    }

    private static bool HasPurchasedToggler()
    {
        try
        {
            var instance = AccessTools.Property(AccessTools.TypeByName("UnlockableManager"), "Instance")?.GetValue(null, null);
            // Any failure gives false, which keeps AttachSelector from adding panels and lets
            // clicks fall through to the native toggle.
            return instance != null && Convert.ToInt32(_getTogglerLevel!.Invoke(instance, null)) > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Builds each category's panel, or only refreshes it when the existing one is still in place.
    /// The menu object supplies the archetype database used for class icons.
    /// </summary>
    internal static void AttachSelector(object menu, VisualElement root)
    {
        if (root == null || !HasPurchasedToggler()) return;
        // A new root means old panels belong to a discarded tree, so panels are dropped and both
        // categories go back to ALL.
        if (!ReferenceEquals(_shopRoot, root))
        {
            _shopRoot = root;
            Panels.Clear();
            Selected[UpgradeCategory.Ring] = null;
            Selected[UpgradeCategory.Tome] = null;
        }
        foreach (var category in new[] { UpgradeCategory.Ring, UpgradeCategory.Tome })
        {
            var grid = FindCategoryGrid(root, category);
            if (grid == null || grid.parent == null) continue;
            // The existing panel is still valid if it sits under the grid's parent and tracks the
            // same grid; then only the toggles are refreshed.
            if (Panels.TryGetValue(category, out var existingPanel) &&
                ReferenceEquals(existingPanel.Root!.parent, grid.parent) && ReferenceEquals(existingPanel.Grid, grid))
            { RefreshCategoryChecks(root, category); continue; }
            // Otherwise the old panel and any element left with the same name are detached, so
            // each category has one panel.
            if (existingPanel?.Root!.parent != null) existingPanel.Root.RemoveFromHierarchy();
            var stale = root.Q<VisualElement>(SelectorName + "-" + category);
            if (stale != null) stale.RemoveFromHierarchy();

            var panel = new SelectorPanel { Grid = grid };

            var wrap = new VisualElement { name = SelectorName + "-" + category };
            panel.Root = wrap;
            var s = wrap.style;
            s.flexDirection = FlexDirection.Column;
            s.marginTop = 9; s.marginBottom = 13; s.paddingTop = 8; s.paddingBottom = 11;
            s.paddingLeft = 3; s.paddingRight = 3; s.backgroundColor = Color.clear;
            s.borderBottomWidth = 2; s.borderBottomColor = new Color(0.55f, 0.48f, 0.34f, 1f);

            var label = new Label(category == UpgradeCategory.Ring ? "RINGS - CLASS FILTER" : "TOMES - CLASS FILTER");
            label.style.color = new Color(0.99f, 0.84f, 0.55f, 1f); label.style.fontSize = 23; label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.marginBottom = 10; wrap.Add(label);

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row; row.style.flexWrap = Wrap.Wrap; row.style.alignItems = Align.Center;
            row.style.marginBottom = 4; wrap.Add(row);
            AddModeButton(panel, row, category, "ALL", null);
            // Read by field name; if it is missing, every class gets a button without an icon.
            var db = AccessTools.Field(menu.GetType(), "archetypeDatabaseSo")?.GetValue(menu) as PlayerArchetypeDatabaseSO;
            foreach (PlayerClass cls in Enum.GetValues(typeof(PlayerClass)))
            {
                Sprite? icon = null;
                if (db != null)
                {
                    // With a database, classes whose archetype is null or whose lookup throws get
                    // no button.
                    try { var arch = db.GetPlayerArchetype(cls); if (arch == null) continue; icon = arch.Icon; }
                    catch { continue; }
                }
                AddModeButton(panel, row, category, cls.ToString(), cls, icon);
            }

            var hint = new Label("ALL: default  |  Class: override");
            hint.style.fontSize = 15; hint.style.color = new Color(0.85f, 0.85f, 0.85f, 1f); hint.style.marginTop = 6;
            wrap.Add(hint);

            var parent = grid.parent!;
            // Inserted at the grid's index, so the panel appears directly above the grid.
            parent.Insert(parent.IndexOf(grid), wrap);
            Panels[category] = panel;
            RefreshModeButtons(category);
            RefreshCategoryChecks(root, category);
        }
    }

    /// <summary>
    /// The grid is the parent of the first button in the category whose canClick is not false; a
    /// missing canClick field counts as clickable.
    /// </summary>
    private static VisualElement? FindCategoryGrid(VisualElement root, UpgradeCategory category)
    {
        foreach (var visual in root.Query<VisualElement>().ToList())
        {
            if (_nativeButtonType == null || !_nativeButtonType.IsInstanceOfType(visual) || visual.parent == null || !IsRingOrTomeButton(visual, out var item) || item.UpgradeCategory != category) continue;
            if (_buttonCanClick != null && _buttonCanClick.GetValue(visual) is bool canClick && !canClick) continue;
            return visual.parent;
        }
        return null;
    }

    private static void AddModeButton(SelectorPanel panel, VisualElement row, UpgradeCategory category, string text, PlayerClass? cls, Sprite? icon = null)
    {
        // Clicking sets the selection (null for ALL), repaints the tabs and reruns the toggle
        // refresh.
        var button = new Button(() => { Selected[category] = cls; RefreshModeButtons(category); RefreshCategoryChecks(_shopRoot, category); });
        button.text = string.Empty;
        // Remove the built-in button skin.
        button.RemoveFromClassList("unity-button");
        button.style.position = Position.Relative;
        button.style.height = 46;
        // ALL is 86 wide; a class button is max(104, length * 11 + 49 with an icon or 26 without).
        // Example: "Fighter" with an icon is 7 * 11 + 49 = 126.
        button.style.width = cls == null ? 86 : Math.Max(104, text.Length * 11 + (icon != null ? 49 : 26));
        button.style.marginRight = 6; button.style.marginBottom = 6;
        button.style.paddingLeft = 0; button.style.paddingRight = 0; button.style.paddingTop = 0; button.style.paddingBottom = 0;
        button.style.backgroundColor = Color.clear;
        button.style.borderTopWidth = 0; button.style.borderBottomWidth = 0; button.style.borderLeftWidth = 0; button.style.borderRightWidth = 0;

        var tab = new PixelTab { Control = button };
        // A hard-cornered pixel border, with separately tinted surface slices.
        tab.Frame.Add(Slice(button, 12, 12, 0, -1, 4)); tab.Frame.Add(Slice(button, 6, 6, 4, -1, 5)); tab.Frame.Add(Slice(button, 0, 0, 9, 9, -1));
        tab.Frame.Add(Slice(button, 6, 6, -1, 4, 5)); tab.Frame.Add(Slice(button, 12, 12, -1, 0, 4));
        // Surface slices are added after the frame and inset 1 to 2 px, so they paint over it and
        // leave only a gold stepped edge.
        tab.Surface.Add(Slice(button, 13, 13, 2, -1, 4)); tab.Surface.Add(Slice(button, 8, 8, 6, -1, 5)); tab.Surface.Add(Slice(button, 2, 2, 11, 11, -1));
        tab.Surface.Add(Slice(button, 8, 8, -1, 6, 5)); tab.Surface.Add(Slice(button, 13, 13, -1, 2, 4));

        // Content, icon and caption ignore picking so clicks land on the button itself.
        var content = new VisualElement { pickingMode = PickingMode.Ignore };
        content.style.position = Position.Absolute; content.style.left = 7; content.style.right = 7; content.style.top = 0; content.style.bottom = 0;
        content.style.flexDirection = FlexDirection.Row; content.style.alignItems = Align.Center; content.style.justifyContent = Justify.Center;
        button.Add(content);
        if (cls != null && icon != null)
        {
            var face = new VisualElement { pickingMode = PickingMode.Ignore };
            face.style.width = 26; face.style.height = 26; face.style.flexShrink = 0; face.style.marginRight = 5;
            face.style.backgroundImage = new StyleBackground(icon); content.Add(face);
        }
        var caption = new Label(text);
        caption.pickingMode = PickingMode.Ignore;
        caption.style.fontSize = 19; caption.style.unityFontStyleAndWeight = FontStyle.Bold; caption.style.unityTextAlign = TextAnchor.MiddleCenter; caption.style.flexShrink = 0;
        content.Add(caption);
        tab.Caption = caption;

        row.Add(button);
        // Tabs are keyed by text, which RefreshModeButtons compares with "ALL" or the class name.
        panel.Tabs[text] = tab;
    }

    /// <summary>
    /// A negative top, bottom or height leaves that side unset, so a slice can be anchored to one
    /// edge with a fixed height or stretched between both.
    /// </summary>
    private static VisualElement Slice(VisualElement parent, float left, float right, float top, float bottom, float height)
    {
        var item = new VisualElement { pickingMode = PickingMode.Ignore };
        item.style.position = Position.Absolute; item.style.left = left; item.style.right = right;
        if (top >= 0) item.style.top = top; if (bottom >= 0) item.style.bottom = bottom; if (height >= 0) item.style.height = height;
        parent.Add(item); return item;
    }

    private static void RefreshModeButtons(UpgradeCategory category)
    {
        if (!Panels.TryGetValue(category, out var panel)) return;
        Selected.TryGetValue(category, out var selected);
        foreach (var pair in panel.Tabs)
        {
            // With no selection only the ALL tab is chosen; otherwise the tab whose key equals the
            // class name is chosen.
            bool chosen = selected == null ? pair.Key == "ALL" : pair.Key == selected.Value.ToString();
            var tab = pair.Value;
            var gold = chosen ? new Color(0.95f, 0.73f, 0.36f, 1f) : new Color(0.54f, 0.47f, 0.34f, 1f);
            var surface = chosen ? new Color(0.13f, 0.17f, 0.22f, 1f) : new Color(0.28f, 0.32f, 0.37f, 1f);
            foreach (var piece in tab.Frame) piece.style.backgroundColor = gold;
            foreach (var piece in tab.Surface) piece.style.backgroundColor = surface;
            tab.Caption!.style.color = chosen ? new Color(1f, 0.87f, 0.59f, 1f) : new Color(0.96f, 0.96f, 0.93f, 1f);
        }
    }

    private static bool IsAvailableToClass(RogueLikeUpgradeSO upgrade, PlayerClass cls)
    {
        // A missing method or a throwing check counts as available; the single shared flag means
        // only the first of these is logged.
        if (_isClassValid == null)
        {
            if (!_warnedClassValidity) { _log.LogWarning("RogueLikeUpgradeSO.IsClassValid missing; class ring visibility unchanged."); _warnedClassValidity = true; }
            return true;
        }
        try { return Convert.ToBoolean(_isClassValid.Invoke(upgrade, new object[] { cls })); }
        catch (Exception e)
        {
            if (!_warnedClassValidity) { _log.LogWarning("Could not check class ring eligibility: " + e); _warnedClassValidity = true; }
            return true;
        }
    }

    private static void RefreshCategoryChecks(VisualElement root, UpgradeCategory category)
    {
        if (root == null || _nativeButtonType == null || _refreshToggle == null) return;
        // Only rings are filtered by class: ring buttons in the tracked grid that the selected
        // class cannot use are hidden, and ALL shows them all.
        if (category == UpgradeCategory.Ring && Panels.TryGetValue(category, out var panel) && panel.Grid != null)
        {
            Selected.TryGetValue(category, out var cls);
            foreach (var child in panel.Grid.Children())
                if (_nativeButtonType.IsInstanceOfType(child) && IsRingOrTomeButton(child, out var ring) && ring.UpgradeCategory == UpgradeCategory.Ring)
                    child.style.display = !cls.HasValue || IsAvailableToClass(ring, cls.Value) ? DisplayStyle.Flex : DisplayStyle.None;
        }
        // Reruns RefreshToggle on every button of the category under the root, so
        // AfterRefreshToggle reapplies the effective state; a failure on one button is ignored.
        foreach (var visual in root.Query<VisualElement>().ToList())
        {
            if (_nativeButtonType.IsInstanceOfType(visual) && IsRingOrTomeButton(visual, out var item) && item.UpgradeCategory == category)
                try { _refreshToggle.Invoke(visual, null); } catch { }
        }
    }

    /// <summary>
    /// The sets are what the patches read; the entries are rewritten from them in SetClassRule.
    /// </summary>
    private sealed class Rules
    {
        internal ConfigEntry<string>? AllowEntry;
        internal ConfigEntry<string>? DenyEntry;
        internal HashSet<string>? Allowed;
        internal HashSet<string>? Denied;
    }

    /// <summary>
    /// Carried by Harmony's __state from a draft prefix to ExitDraft.
    /// </summary>
    private struct DraftState
    {
        internal UpgradeCategory? PreviousScope;
        internal PlayerClass? PreviousPlayerClass;
    }

    /// <summary>
    /// Frame and Surface hold the slices that RefreshModeButtons recolors for the chosen and other
    /// tabs.
    /// </summary>
    private sealed class PixelTab
    {
        internal Button? Control;
        internal Label? Caption;
        internal readonly List<VisualElement> Frame = new();
        internal readonly List<VisualElement> Surface = new();
    }

    /// <summary>
    /// Holds the inserted wrapper, the grid it sits above, and the tabs keyed by caption text.
    /// </summary>
    private sealed class SelectorPanel
    {
        internal VisualElement? Root;
        internal VisualElement? Grid;
        internal readonly Dictionary<string, PixelTab> Tabs = new(StringComparer.Ordinal);
    }
}
