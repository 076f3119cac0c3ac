/*
 * Adds one extra physics cart to the shop that prices the shop items placed in it and shows the
 * running total against the run's currency. ShopCartPlugin clones the best-scoring vanilla cart
 * into a network prefab, registers it through REPOLib, and on the host spawns a copy on clear
 * floor near the extraction point a few seconds after the shop loads. ShopCartMarker on that copy
 * rebuilds the cart's contents whenever the game's ObjectsInCart runs, sums the values of shop
 * items, and redraws its text on frames where totals or currency change. Harmony patches bind the
 * cart to its model colliders, keep it off the shopping list and hover price, and freeze unheld
 * melee items inside it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace ShopCartMod;

/// <summary>
/// Lives on the spawned shop cart. Its contents set and _instance are static, so callers of
/// Contains see only the most recently started marker.
/// </summary>
internal sealed class ShopCartMarker : MonoBehaviour
{
    /// <summary>
    /// Items priced by the last RefreshFromCart; Contains checks this set before falling back to a
    /// geometry test.
    /// </summary>
    private static readonly HashSet<PhysGrabObject> ContainedItems = new();
    /// <summary>
    /// Reused buffer for the basket overlap query; a query touching more than 256 colliders reports
    /// only the first 256.
    /// </summary>
    private static readonly Collider[] BasketOverlaps = new Collider[256];
    /// <summary>
    /// Private game fields reached by reflection; each use goes through ?. or a null check, so a
    /// missing field skips that step instead of throwing.
    /// </summary>
    private static readonly FieldInfo ShopItemField = AccessTools.Field(typeof(ItemAttributes), "shopItem");
    private static readonly FieldInfo InStartRoomField = AccessTools.Field(typeof(ItemAttributes), "inStartRoom");
    private static readonly FieldInfo ItemValueField = AccessTools.Field(typeof(ItemAttributes), "value");
    private static readonly FieldInfo ItemsInCartField = AccessTools.Field(typeof(PhysGrabCart), "itemsInCart");
    private static readonly FieldInfo CartPhysicalField = AccessTools.Field(typeof(PhysGrabCart), "physGrabObject");
    private static readonly FieldInfo ItemsInCartCountField = AccessTools.Field(typeof(PhysGrabCart), "itemsInCartCount");
    private static readonly FieldInfo HaulCurrentField = AccessTools.Field(typeof(PhysGrabCart), "haulCurrent");
    /// <summary>
    /// Text colors for the three display states: total within currency, total above it, and no
    /// priced items.
    /// </summary>
    private static readonly Color Affordable = new(0.35f, 1f, 0.48f);
    private static readonly Color TooExpensive = new(1f, 0.24f, 0.18f);
    private static readonly Color Empty = new(0.55f, 0.86f, 1f);
    private ValueScreen _screen;
    private TextMeshPro _display;
    private TextMeshPro[] _displays;
    private int _total;
    private int _count;
    /// <summary>
    /// _total and _count are never negative, so these sentinels force LateUpdate to build the text
    /// on its first shop frame.
    /// </summary>
    private int _lastRenderedCurrency = int.MinValue;
    private int _lastRenderedTotal = int.MinValue;
    private int _lastRenderedCount = int.MinValue;
    /// <summary>
    /// Cached rich text and color, reused by LateUpdate until currency, total or count changes.
    /// </summary>
    private string _renderedText;
    private Color _renderedColor;
    private Transform _model;
    private static ShopCartMarker _instance;

    /// <summary>
    /// Resolves the screen and text targets, then clears the cart's own shop and start-room flags;
    /// RefreshFromCart skips objects whose shop flag is false, so the cart never prices itself.
    /// </summary>
    private void Start()
    {
        PhysGrabCart cart = GetComponent<PhysGrabCart>();
        // Falls back to child components, inactive ones included, when the object has no
        // PhysGrabCart.
        _screen = cart != null ? cart.valueScreen : GetComponentInChildren<ValueScreen>(true);
        _display = _screen != null ? _screen.displayText : GetComponentInChildren<TextMeshPro>(true);
        _model = transform.Find(ShopCartPlugin.DisplayName + " Model");
        // Without the custom model only the single screen text is drawn; that entry may be null,
        // which LateUpdate skips.
        _displays = _model != null ? _model.GetComponentsInChildren<TextMeshPro>(true) : new[] { _display };
        _instance = this;
        // Registering this instance and clearing the static set drops any state left by an earlier
        // cart.
        ContainedItems.Clear();
        ItemAttributes attributes = GetComponent<ItemAttributes>();
        if (attributes != null)
        {
            ShopItemField?.SetValue(attributes, false);
            InStartRoomField?.SetValue(attributes, false);
            attributes.DisableUI(false);
        }
    }

    /// <summary>
    /// Called by ShopCartPricePatch after the game's ObjectsInCart. Gathers candidates from the
    /// cart's own list plus a box overlap over the basket, keeps those passing IsInsideBasket,
    /// rewrites the cart's list with them, then sums the non-negative values of items flagged as
    /// shop items. Count and total are written back into the cart's fields, and the value screen is
    /// told only when the total changed.
    /// </summary>
    internal void RefreshFromCart(PhysGrabCart cart)
    {
        if (cart == null)
        {
            return;
        }
        int total = 0;
        int count = 0;
        HashSet<PhysGrabObject> candidates = new();
        HashSet<PhysGrabObject> counted = new();
        // If the cart's list field is missing or not a List<PhysGrabObject>, nothing is updated
        // and the previous totals stay.
        if (ItemsInCartField?.GetValue(cart) is not List<PhysGrabObject> storedContents)
        {
            return;
        }
        PhysGrabObject cartPhysical = CartPhysicalField?.GetValue(cart) as PhysGrabObject;
        foreach (PhysGrabObject item in storedContents)
        {
            if (item != null)
            {
                candidates.Add(item);
            }
        }
        // The overlap box is the basket in model space: centred at local (0, 0.94, 0.02) with half
        // extents 0.7, 0.48, 0.76 scaled by the model's world scale, so at unit scale it spans
        // local y 0.46 to 1.42, just around IsInsideBasket's 0.48 to 1.4 band.
        if (_model != null)
        {
            Vector3 scale = _model.lossyScale;
            Vector3 halfExtents = new(
                0.7f * Mathf.Abs(scale.x),
                0.48f * Mathf.Abs(scale.y),
                0.76f * Mathf.Abs(scale.z));
            int overlapCount = Physics.OverlapBoxNonAlloc(
                _model.TransformPoint(new Vector3(0f, 0.94f, 0.02f)),
                halfExtents,
                BasketOverlaps,
                _model.rotation,
                ~0,
                QueryTriggerInteraction.Ignore);
            for (int index = 0; index < overlapCount; index++)
            {
                Collider collider = BasketOverlaps[index];
                // Clearing each slot after reading it stops the static buffer from holding
                // collider references between calls.
                BasketOverlaps[index] = null;
                PhysGrabObject item = collider != null ? collider.GetComponentInParent<PhysGrabObject>() : null;
                if (item != null)
                {
                    candidates.Add(item);
                }
            }
        }
        // The cart's own list is rebuilt in place from the set, so each object appears at most
        // once and the cart itself is left out.
        storedContents.Clear();
        foreach (PhysGrabObject item in candidates)
        {
            if (item != null && item != cartPhysical && IsInsideBasket(item))
            {
                storedContents.Add(item);
            }
        }
        // ContainedItems is rebuilt from scratch; an item that left the basket drops out of the
        // set, though Contains may still find it by geometry.
        ContainedItems.Clear();
        foreach (PhysGrabObject item in storedContents)
        {
            // counted guards against double counting; the cart itself and destroyed entries are
            // skipped.
            if (item == null || item == cartPhysical || !counted.Add(item))
            {
                continue;
            }
            ItemAttributes attributes = item.GetComponent<ItemAttributes>();
            if (attributes == null)
            {
                attributes = item.GetComponentInChildren<ItemAttributes>(true);
            }
            // Items without ItemAttributes, or whose shop flag is false, stay in the cart's list
            // but add nothing to total or count; the lookup falls back to children when the
            // attributes sit below the grab object.
            if (attributes == null || ShopItemField == null || !(bool)ShopItemField.GetValue(attributes))
            {
                continue;
            }
            // Negative values are clamped to 0, and a missing value field adds 0 while still
            // counting the item. Example: items worth 12 and 30 give total 42 and count 2.
            total += Mathf.Max(0, ItemValueField != null ? (int)ItemValueField.GetValue(attributes) : 0);
            count++;
            ContainedItems.Add(item);
        }
        // Compared before _total is overwritten; a change in count alone does not refresh the
        // value screen.
        bool valueChanged = total != _total;
        _total = total;
        _count = count;
        // Writes the mod's count and total into the cart's own fields, overwriting whatever they
        // held.
        ItemsInCartCountField?.SetValue(cart, count);
        HaulCurrentField?.SetValue(cart, total);
        if (valueChanged)
        {
            _screen?.UpdateValue(total);
        }
    }

    /// <summary>
    /// True when any enabled, non-trigger collider of the object reaches the basket volume. The
    /// collider's bounds centre, in model space, is clamped into the basket box, and the collider's
    /// closest point to that clamped point is tested against the tapered basket shape. Without the
    /// model this always returns false.
    /// </summary>
    private bool IsInsideBasket(PhysGrabObject physical)
    {
        if (_model == null || physical == null)
        {
            return false;
        }
        foreach (Collider collider in physical.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || !collider.enabled || collider.isTrigger)
            {
                continue;
            }
            // Measure where the item actually rests instead of trusting its center. A large object whose
            // origin is outside the basket still counts when part of its collider bed is inside the box.
            Vector3 supportPoint = _model.InverseTransformPoint(collider.bounds.center);
            supportPoint = new Vector3(
                Mathf.Clamp(supportPoint.x, -0.6f, 0.6f),
                Mathf.Clamp(supportPoint.y, 0.5f, 1.36f),
                Mathf.Clamp(supportPoint.z, -0.63f, 0.67f));
            Vector3 localPoint = _model.InverseTransformPoint(collider.ClosestPoint(_model.TransformPoint(supportPoint)));
            // A closest point below the basket floor at 0.48 or above 1.4 in model space rejects
            // this collider, and the next one is tried.
            if (localPoint.y < 0.48f || localPoint.y > 1.4f)
            {
                continue;
            }
            // The basket widens upward: blend runs from 0 at y 0.46 to 1 at y 1.16, and each limit
            // gets 0.05 of slack. At y 0.81 blend is 0.5, giving half width 0.635 and z from -0.67
            // to 0.655.
            float blend = Mathf.Clamp01((localPoint.y - 0.46f) / 0.7f);
            float halfWidth = Mathf.Lerp(0.53f, 0.64f, blend) + 0.05f;
            float minZ = Mathf.Lerp(-0.57f, -0.67f, blend) - 0.05f;
            float maxZ = Mathf.Lerp(0.5f, 0.71f, blend) + 0.05f;
            if (Mathf.Abs(localPoint.x) <= halfWidth && localPoint.z >= minZ && localPoint.z <= maxZ)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Used by ShopCartMeleeGuard. Checks the last refreshed set first, then runs the live geometry
    /// test on the current instance, so an item dropped in since the last refresh still counts.
    /// </summary>
    internal static bool Contains(PhysGrabObject physical)
    {
        return physical != null &&
            (ContainedItems.Contains(physical) ||
                (_instance != null && _instance.IsInsideBasket(physical)));
    }

    /// <summary>
    /// Clears the shared set whenever any marker is destroyed, but resets _instance only when it
    /// still points here, so a newer marker stays registered.
    /// </summary>
    private void OnDestroy()
    {
        ContainedItems.Clear();
        if (_instance == this)
        {
            _instance = null;
        }
    }

    /// <summary>
    /// Runs only in the shop. Rebuilds text and color when currency, total or count changes, then
    /// pushes them to every display, assigning only values that differ.
    /// </summary>
    private void LateUpdate()
    {
        if (_display == null || !SemiFunc.RunIsShop())
        {
            return;
        }
        int currency = SemiFunc.StatGetRunCurrency();
        if (currency != _lastRenderedCurrency || _total != _lastRenderedTotal || _count != _lastRenderedCount)
        {
            _lastRenderedCurrency = currency;
            _lastRenderedTotal = _total;
            _lastRenderedCount = _count;
            // The subtraction is done in long, and the shown amount is capped at int.MaxValue
            // before the cast. Example: currency 20 and total 35 give remaining -15, the red color
            // and "OVER $" with DollarGetString of 15 and "K"; currency 50 and total 35 show
            // "LEFT" with 15.
            long remaining = (long)currency - _total;
            bool affordable = remaining >= 0;
            _renderedColor = _count == 0 ? Empty : (affordable ? Affordable : TooExpensive);
            // The hex in the rich-text tag follows the same three-way choice as _renderedColor; a
            // zero count shows EMPTY whatever the currency.
            string colorHex = _count == 0 ? "#8CD9FF" : (affordable ? "#59FF7A" : "#FF3D2E");
            string status = _count == 0
                ? "EMPTY"
                : (affordable ? "LEFT $" + SemiFunc.DollarGetString((int)Math.Min(int.MaxValue, remaining)) + "K"
                    : "OVER $" + SemiFunc.DollarGetString((int)Math.Min(int.MaxValue, -remaining)) + "K");
            _renderedText = "<color=" + colorHex + ">$" + SemiFunc.DollarGetString(_total) + "K\n<size=62%>" +
                _count + " ITEMS  |  " + status + "</size></color>";
        }
        if (string.IsNullOrEmpty(_renderedText))
        {
            return;
        }
        foreach (TextMeshPro display in _displays)
        {
            if (display == null)
            {
                continue;
            }
            if (display.color != _renderedColor)
            {
                display.color = _renderedColor;
            }
            if (display.text != _renderedText)
            {
                display.text = _renderedText;
            }
        }
    }
}

/// <summary>
/// BepInEx entry point. Prepares the cart prefab whenever it is missing and, in the shop, spawns a
/// cart when no object with a marker exists.
/// </summary>
[BepInPlugin("uz.telberel.repo.shopcart", "Shop Cart", "1.4.16")]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public sealed class ShopCartPlugin : BaseUnityPlugin
{
    private static readonly FieldInfo ShopItemField = AccessTools.Field(typeof(ItemAttributes), "shopItem");
    private static readonly FieldInfo InStartRoomField = AccessTools.Field(typeof(ItemAttributes), "inStartRoom");
    internal static BepInEx.Logging.ManualLogSource Log;
    private const string NetworkPrefabName = "NorsaNo Shop Cart";
    internal const string DisplayName = "SHOPPING C.A.R.T.";
    /// <summary>
    /// REPOLib reference to the registered network prefab; null or invalid until preparation
    /// succeeds.
    /// </summary>
    private PrefabRef _cartPrefab;
    /// <summary>
    /// Unscaled-time gates: the preparation retry, the delay after entering the shop, and the spawn
    /// retry after no floor slot was found.
    /// </summary>
    private float _nextPrepareAttempt;
    private float _shopSpawnAt;
    private float _nextSpawnAttempt;
    private bool _wasInShop;
    /// <summary>
    /// Holds the spawned cart; once Unity destroys it, the null comparison passes again and a new
    /// cart may be spawned.
    /// </summary>
    private GameObject _spawnedCart;

    /// <summary>
    /// PatchAll applies every HarmonyPatch class in this assembly, including the ones below.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        new Harmony("uz.telberel.repo.shopcart").PatchAll();
        Logger.LogInfo("Shop Cart 1.4.16 loaded");
    }

    /// <summary>
    /// On the frame the shop becomes active, spawning is pushed 2.5 seconds out. Prefab preparation
    /// is retried every 2 seconds until it yields a valid reference, in or out of the shop.
    /// </summary>
    private void Update()
    {
        bool inShop = SemiFunc.RunIsShop();
        if (inShop && !_wasInShop)
        {
            _shopSpawnAt = Time.unscaledTime + 2.5f;
        }
        _wasInShop = inShop;

        if (_cartPrefab == null || !_cartPrefab.IsValid())
        {
            if (Time.unscaledTime >= _nextPrepareAttempt)
            {
                _nextPrepareAttempt = Time.unscaledTime + 2f;
                TryPrepareCartPrefab();
            }
        }

        // Spawning needs all of: in the shop, the delay elapsed, a valid prefab, host or
        // single-player authority, no cart held by this plugin, the retry gate passed, and no
        // marker in the scene. The scene search comes last so it runs only when everything else
        // passes.
        if (!inShop || Time.unscaledTime < _shopSpawnAt || _cartPrefab == null || !_cartPrefab.IsValid() ||
            !SemiFunc.IsMasterClientOrSingleplayer() || _spawnedCart != null || Time.unscaledTime < _nextSpawnAttempt ||
            FindObjectOfType<ShopCartMarker>() != null)
        {
            return;
        }
        SpawnCart();
    }

    /// <summary>
    /// First asks REPOLib for a prefab already registered under this name; otherwise clones the
    /// best vanilla cart into an inactive, persistent template, clears its shop flags, builds the
    /// visuals, adds the marker and registers it. If registration yields no valid reference, Update
    /// tries again later.
    /// </summary>
    private void TryPrepareCartPrefab()
    {
        if (NetworkPrefabs.TryGetNetworkPrefabRef(NetworkPrefabName, out _cartPrefab))
        {
            return;
        }
        PhysGrabCart source = FindBestCartSource();
        if (source == null)
        {
            return;
        }
        GameObject prefab = UnityEngine.Object.Instantiate(source.gameObject);
        prefab.name = NetworkPrefabName;
        // The template is kept inactive and across scene loads; spawned copies are switched on in
        // SpawnCart.
        prefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefab);
        ItemAttributes attributes = prefab.GetComponent<ItemAttributes>();
        if (attributes != null)
        {
            // Clone the display item so renaming the cart never renames an unrelated vanilla item.
            ShopItemField?.SetValue(attributes, false);
            InStartRoomField?.SetValue(attributes, false);
            attributes.DisableUI(false);
            if (attributes.item != null)
            {
                Item displayItem = UnityEngine.Object.Instantiate(attributes.item);
                displayItem.name = DisplayName;
                displayItem.itemName = DisplayName;
                displayItem.itemNameLocalized = null;
                attributes.item = displayItem;
            }
        }
        // Visuals and the marker are added before registration so they are part of the registered
        // prefab.
        ShoppingCartVisuals.Build(prefab, prefab.GetComponent<PhysGrabCart>());
        if (prefab.GetComponent<ShopCartMarker>() == null)
        {
            prefab.AddComponent<ShopCartMarker>();
        }
        _cartPrefab = NetworkPrefabs.RegisterNetworkPrefab(NetworkPrefabName, prefab);
        if (_cartPrefab != null && _cartPrefab.IsValid())
        {
            Log.LogInfo("Prepared the permanent shop cart from " + source.gameObject.name + ".");
        }
    }

    /// <summary>
    /// Collects cart components from the medium cart resource, Items.AllItems, item
    /// ScriptableObjects, the stats manager's item dictionary and finally all loaded cart objects,
    /// then picks the highest score. A tie keeps the earlier candidate, so this order matters.
    /// </summary>
    private static PhysGrabCart FindBestCartSource()
    {
        List<PhysGrabCart> candidates = new();
        AddItemCart(Resources.Load<Item>("Items/Item Cart Medium"), candidates);
        foreach (Item item in Items.AllItems.Where(item => item != null))
        {
            AddItemCart(item, candidates);
        }
        foreach (Item item in Resources.LoadAll<Item>("ScriptableObjects"))
        {
            AddItemCart(item, candidates);
        }
        if (StatsManager.instance != null && StatsManager.instance.itemDictionary != null)
        {
            foreach (Item item in StatsManager.instance.itemDictionary.Values)
            {
                AddItemCart(item, candidates);
            }
        }
        // Include scene or resident cart objects as a final fallback.
        foreach (PhysGrabCart cart in Resources.FindObjectsOfTypeAll<PhysGrabCart>())
        {
            if (cart != null && !candidates.Contains(cart))
            {
                candidates.Add(cart);
            }
        }

        PhysGrabCart best = null;
        int bestScore = int.MinValue;
        foreach (PhysGrabCart cart in candidates)
        {
            // Carts already marked are skipped so the mod's own cart is never cloned as a source.
            if (cart == null || cart.GetComponent<ShopCartMarker>() != null)
            {
                continue;
            }
            string label = cart.gameObject.name ?? string.Empty;
            int score = 0;
            // Example: a non-small prefab whose name holds "Medium" and "Cart", with a value
            // screen and a PhysGrabObject, scores 100+20+250+30+20 = 420; the same cart living in
            // a scene loses 5 and scores 415, so loaded assets win. A cannon variant of it falls
            // to -80.
            if (!cart.isSmallCart)
            {
                score += 100;
            }
            if (label.IndexOf("cart", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 20;
            }
            if (label.IndexOf("medium", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 250;
            }
            if (label.IndexOf("big", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 100;
            }
            if (label.IndexOf("small", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 150;
            }
            // Specialized variants share the cart component but inherit incompatible turret/laser
            // behavior. The vanilla medium cart must remain the basis for the shop variant.
            if (label.IndexOf("cannon", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 500;
            }
            if (label.IndexOf("laser", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 500;
            }
            if (cart.valueScreen != null)
            {
                score += 30;
            }
            if (cart.GetComponent<PhysGrabObject>() != null)
            {
                score += 20;
            }
            if (cart.gameObject.scene.IsValid())
            {
                score -= 5;
            }
            if (score > bestScore)
            {
                best = cart;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// Adds the PhysGrabCart on an item's prefab when the item's display or asset name contains
    /// "cart" in any case; duplicates and items without a prefab are ignored.
    /// </summary>
    private static void AddItemCart(Item item, List<PhysGrabCart> candidates)
    {
        if (item == null || item.prefab == null || item.prefab.Prefab == null)
        {
            return;
        }
        string label = (item.itemName ?? string.Empty) + " " + (item.name ?? string.Empty);
        if (label.IndexOf("cart", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return;
        }
        PhysGrabCart cart = item.prefab.Prefab.GetComponent<PhysGrabCart>();
        if (cart != null && !candidates.Contains(cart))
        {
            candidates.Add(cart);
        }
    }

    /// <summary>
    /// Tries six slots around the extraction point, behind it first and then in front; failing
    /// those, four slots around the player in the player's heading. The first slot with floor and
    /// clearance wins; with none it logs and waits 1.5 seconds before Update calls again.
    /// </summary>
    private void SpawnCart()
    {
        Transform point = ShopManager.instance != null ? ShopManager.instance.extractionPoint : null;
        Vector3 position = Vector3.zero;
        Quaternion rotation = Quaternion.identity;
        bool found = false;
        float floorY = 0f;
        if (point != null)
        {
            // Turn the cart 180 degrees so its loading side faces the extraction point for every orbit slot.
            rotation = Quaternion.Euler(0f, point.eulerAngles.y + 180f, 0f);
            // Slots lie 3.2 back and 2.4 to each side, then 4.4 back and 1.4 to each side, then
            // 2.8 ahead and 2.3 to each side, along the extraction point's axes.
            Vector3[] pointOffsets =
            {
                -point.forward * 3.2f + point.right * 2.4f,
                -point.forward * 3.2f - point.right * 2.4f,
                -point.forward * 4.4f + point.right * 1.4f,
                -point.forward * 4.4f - point.right * 1.4f,
                point.forward * 2.8f + point.right * 2.3f,
                point.forward * 2.8f - point.right * 2.3f
            };
            foreach (Vector3 offset in pointOffsets)
            {
                Vector3 candidate = point.position + offset;
                // floorY is overwritten by every probe; because the loop stops on success, it
                // keeps the floor of the chosen slot.
                if (TryFindShopFloor(candidate, point.position.y, out floorY) &&
                    HasCartClearance(candidate, floorY, rotation))
                {
                    position = candidate;
                    found = true;
                    break;
                }
            }
        }
        if (!found && PlayerAvatar.instance != null)
        {
            Transform player = PlayerAvatar.instance.transform;
            rotation = Quaternion.Euler(0f, player.eulerAngles.y, 0f);
            Vector3[] fallbackOffsets =
            {
                player.forward * 2.6f + player.right * 1.8f,
                player.forward * 2.6f - player.right * 1.8f,
                -player.forward * 2.4f + player.right * 1.8f,
                -player.forward * 2.4f - player.right * 1.8f
            };
            foreach (Vector3 offset in fallbackOffsets)
            {
                Vector3 candidate = player.position + offset;
                if (TryFindShopFloor(candidate, player.position.y, out floorY) &&
                    HasCartClearance(candidate, floorY, rotation))
                {
                    position = candidate;
                    found = true;
                    break;
                }
            }
        }
        if (!found)
        {
            _nextSpawnAttempt = Time.unscaledTime + 1.5f;
            Log.LogWarning("No clear shop-floor position is currently available for the shop cart; retrying.");
            return;
        }
        // The candidate's own height is discarded; the cart is placed 0.65 above the probed floor.
        position.y = floorY + 0.65f;
        GameObject spawned = NetworkPrefabs.SpawnNetworkPrefab(_cartPrefab, position, rotation, 0, null);
        if (spawned != null)
        {
            // The prefab was stored inactive, so a copy may arrive inactive and is switched on
            // here; the marker is added if the copy lacks it.
            if (!spawned.activeSelf)
            {
                spawned.SetActive(true);
            }
            if (spawned.GetComponent<ShopCartMarker>() == null)
            {
                spawned.AddComponent<ShopCartMarker>();
            }
            _spawnedCart = spawned;
            Log.LogInfo("Spawned the shop cart in a clear space on verified floor Y=" + floorY.ToString("F2") + ".");
        }
    }

    /// <summary>
    /// The test box spans 0.14 to 1.5 above the floor (centre 0.82, half height 0.68), 0.82 to each
    /// side and 0.94 forward and back, rotated like the cart. Any enabled, non-trigger collider
    /// whose top rises more than 0.14 above the floor blocks the slot; lower ones count as floor.
    /// </summary>
    private static bool HasCartClearance(Vector3 position, float groundY, Quaternion rotation)
    {
        Collider[] overlaps = Physics.OverlapBox(
            new Vector3(position.x, groundY + 0.82f, position.z),
            new Vector3(0.82f, 0.68f, 0.94f),
            rotation,
            ~0,
            QueryTriggerInteraction.Ignore);
        foreach (Collider collider in overlaps)
        {
            if (collider == null || !collider.enabled)
            {
                continue;
            }
            // Ignore the floor; reject anything that rises above the basket-bed plane
            // and would visibly intersect a large cart.
            if (collider.bounds.max.y <= groundY + 0.14f)
            {
                continue;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Casts down from 4 above the reference height over 8 units. Accepts non-trigger hits with an
    /// upward normal of at least 0.65, slopes up to about 49 degrees, lying from 2.5 below to 0.45
    /// above the reference, and returns the lowest one. Example: reference 0 with hits at 0.3 and
    /// 0.0 yields 0.0; with only a hit at 1.0 it returns false.
    /// </summary>
    private static bool TryFindShopFloor(Vector3 position, float referenceY, out float groundY)
    {
        groundY = 0f;
        RaycastHit[] hits = Physics.RaycastAll(
            new Vector3(position.x, referenceY + 4f, position.z),
            Vector3.down,
            8f,
            ~0,
            QueryTriggerInteraction.Ignore);
        bool found = false;
        float highestFloorY = float.MaxValue;
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.collider.isTrigger || hit.normal.y < 0.65f)
            {
                continue;
            }
            // Reject surfaces far above or below the reference height.
            if (hit.point.y < referenceY - 2.5f || hit.point.y > referenceY + 0.45f)
            {
                continue;
            }
            // Only a strictly lower hit replaces the kept one, so the result is the lowest
            // qualifying surface in the band.
            if (hit.point.y >= highestFloorY)
            {
                continue;
            }
            highestFloorY = hit.point.y;
            found = true;
        }
        if (found)
        {
            groundY = highestFloorY;
        }
        return found;
    }
}

/// <summary>
/// Skips ShopInTruckLogic when the instance carries ShopCartMarker; every other item runs it
/// normally.
/// </summary>
[HarmonyPatch(typeof(ItemAttributes), "ShopInTruckLogic")]
internal static class KeepCartOutOfShoppingListPatch
{
    private static bool Prefix(ItemAttributes __instance)
    {
        return __instance == null || __instance.GetComponent<ShopCartMarker>() == null;
    }
}

/// <summary>
/// Postfix on the game's contents scan: the marked cart immediately replaces its contents, count
/// and total with RefreshFromCart's results, and other carts are untouched.
/// </summary>
[HarmonyPatch(typeof(PhysGrabCart), "ObjectsInCart")]
internal static class ShopCartPricePatch
{
    private static void Postfix(PhysGrabCart __instance)
    {
        ShopCartMarker marker = __instance != null ? __instance.GetComponent<ShopCartMarker>() : null;
        if (marker != null)
        {
            marker.RefreshFromCart(__instance);
        }
    }
}

/// <summary>
/// After the cart's Start, points its support and basket collider lists at named colliders of the
/// custom model and its contents field at the model's trigger transform. Carts without the marker
/// or the model keep their existing bindings.
/// </summary>
[HarmonyPatch(typeof(PhysGrabCart), "Start")]
internal static class ShopCartNativePhysicsBindingPatch
{
    private static readonly FieldInfo SupportsField = AccessTools.Field(typeof(PhysGrabCart), "capsuleColliders");
    private static readonly FieldInfo BasketField = AccessTools.Field(typeof(PhysGrabCart), "cartInside");
    private static readonly FieldInfo ContentsField = AccessTools.Field(typeof(PhysGrabCart), "inCart");

    private static void Postfix(PhysGrabCart __instance)
    {
        if (__instance == null || __instance.GetComponent<ShopCartMarker>() == null)
        {
            return;
        }
        Transform model = __instance.transform.Find(ShopCartPlugin.DisplayName + " Model");
        if (model == null)
        {
            return;
        }
        List<Collider> supports = SupportsField?.GetValue(__instance) as List<Collider>;
        List<Collider> basket = BasketField?.GetValue(__instance) as List<Collider>;
        // Both lists are cleared even when the model has no matching colliders, so colliders from
        // the source cart are not left in them.
        supports?.Clear();
        basket?.Clear();
        foreach (Collider collider in model.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || collider.isTrigger || !collider.enabled)
            {
                continue;
            }
            if (collider.gameObject.name == "Smooth Caster Hover Collider")
            {
                supports?.Add(collider);
            }
            else if (collider.gameObject.name.StartsWith("Basket ", StringComparison.Ordinal))
            {
                basket?.Add(collider);
            }
        }
        // Assigned only when the child exists; otherwise the field keeps its existing value.
        Transform contents = model.Find("Shopping Cart Exact Contents Trigger");
        if (contents != null)
        {
            ContentsField?.SetValue(__instance, contents);
        }
        ShopCartPlugin.Log?.LogInfo("Native cart physics bound to " + (supports != null ? supports.Count : 0) +
            " real supports and " + (basket != null ? basket.Count : 0) + " basket colliders.");
    }
}

/// <summary>
/// Shared prefix body for the melee patches below. An unheld melee item resting in the shop cart
/// has its hurt collider disabled, hit timer zeroed, swing flag cleared and swing particles
/// stopped, and the original method is skipped; otherwise the original runs.
/// </summary>
internal static class ShopCartMeleeGuard
{
    private static readonly FieldInfo PhysicalField = AccessTools.Field(typeof(ItemMelee), "physGrabObject");
    private static readonly FieldInfo HurtTransformField = AccessTools.Field(typeof(ItemMelee), "hurtColliderTransform");
    private static readonly FieldInfo HitBoxTimerField = AccessTools.Field(typeof(ItemMelee), "hitBoxTimer");
    private static readonly FieldInfo NewSwingField = AccessTools.Field(typeof(ItemMelee), "newSwing");
    private static readonly FieldInfo SwingParticlesField = AccessTools.Field(typeof(ItemMelee), "particleSystemSwing");

    internal static bool Allow(ItemMelee melee)
    {
        if (melee == null)
        {
            return true;
        }
        PhysGrabObject physical = PhysicalField?.GetValue(melee) as PhysGrabObject;
        // A held weapon runs normally even inside the basket, and so does one whose grab object
        // cannot be read.
        if (physical == null || physical.grabbed || !ShopCartMarker.Contains(physical))
        {
            return true;
        }

        // A cart's motion and collisions are authoritative while the weapon is merely inside.
        Transform hurtTransform = HurtTransformField?.GetValue(melee) as Transform;
        if (hurtTransform != null && hurtTransform.gameObject.activeSelf)
        {
            hurtTransform.gameObject.SetActive(false);
        }
        HitBoxTimerField?.SetValue(melee, 0f);
        NewSwingField?.SetValue(melee, false);
        ParticleSystem swingParticles = SwingParticlesField?.GetValue(melee) as ParticleSystem;
        if (swingParticles != null && swingParticles.isPlaying)
        {
            swingParticles.Stop();
        }
        // Returning false tells Harmony to skip the patched ItemMelee method for this call.
        return false;
    }
}

/// <summary>
/// Update, FixedUpdate, SwingDetectionLogic and ActivateHitbox all share this guard, so all four
/// are skipped while it returns false.
/// </summary>
[HarmonyPatch(typeof(ItemMelee), "Update")]
internal static class FreezeContainedMeleeUpdatePatch
{
    private static bool Prefix(ItemMelee __instance)
    {
        return ShopCartMeleeGuard.Allow(__instance);
    }
}

[HarmonyPatch(typeof(ItemMelee), "FixedUpdate")]
internal static class FreezeContainedMeleeFixedUpdatePatch
{
    private static bool Prefix(ItemMelee __instance)
    {
        return ShopCartMeleeGuard.Allow(__instance);
    }
}

[HarmonyPatch(typeof(ItemMelee), "SwingDetectionLogic")]
internal static class PreventCartMotionMeleeSwingPatch
{
    private static bool Prefix(ItemMelee __instance)
    {
        return ShopCartMeleeGuard.Allow(__instance);
    }
}

[HarmonyPatch(typeof(ItemMelee), "ActivateHitbox")]
internal static class PreventCartMotionMeleeHitboxPatch
{
    private static bool Prefix(ItemMelee __instance)
    {
        return ShopCartMeleeGuard.Allow(__instance);
    }
}

/// <summary>
/// Targets the Show overload taking these four parameter types; __0 is Harmony's name for its first
/// argument, the object being priced, and Show is skipped for the marked cart.
/// </summary>
[HarmonyPatch(typeof(WorldSpaceUIValue), "Show", new[] { typeof(PhysGrabObject), typeof(int), typeof(bool), typeof(Vector3) })]
internal static class HideShopCartHoverPricePatch
{
    private static bool Prefix(PhysGrabObject __0)
    {
        return __0 == null || __0.GetComponent<ShopCartMarker>() == null;
    }
}
