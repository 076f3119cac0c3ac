/*
 * The tests check the plug-in from load to spawn. They confirm its Harmony patches are in place
 * and that it builds one permanent, inactive cart prefab from the medium cart and keeps it across
 * level loads. They also check when and where that cart appears in the shop. Private members are
 * reached through AccessTools, and the plug-in's decisions are read back from Host.Log, which
 * accumulates over the whole run.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using REPOLib.Modules;
using ShopCartMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShopCart.Tests;

public class SpawnTests
{
    [Fact]
    public void LoadsAndPatchesAllEightTargets()
    {
        Assert.NotNull(Host.Plugin);
        Assert.Contains("[Info   :Shop Cart] Shop Cart 1.4.16 loaded", Host.Log);
        MethodBase[] targets =
        {
            AccessTools.Method(typeof(ItemAttributes), "ShopInTruckLogic"),
            AccessTools.Method(typeof(PhysGrabCart), "ObjectsInCart"),
            AccessTools.Method(typeof(PhysGrabCart), "Start"),
            AccessTools.Method(typeof(ItemMelee), "Update"),
            AccessTools.Method(typeof(ItemMelee), "FixedUpdate"),
            AccessTools.Method(typeof(ItemMelee), "SwingDetectionLogic"),
            AccessTools.Method(typeof(ItemMelee), "ActivateHitbox"),
            AccessTools.Method(typeof(WorldSpaceUIValue), "Show")
        };
        foreach (MethodBase target in targets)
        {
            // Each target must list the plug-in's Harmony id among its patch owners; an unpatched
            // method gives null patch info and fails the test.
            Assert.Single(Harmony.GetPatchInfo(target).Owners, "uz.telberel.repo.shopcart");
        }
    }

    [Fact]
    public void PreparesThePermanentShopCartOnce()
    {
        Host.SpawnedCart();
        Assert.True(NetworkPrefabs.TryGetNetworkPrefabRef("NorsaNo Shop Cart", out PrefabRef prefabRef));
        GameObject prefab = prefabRef.Prefab;
        // The template is inactive, so its components do not run while it waits to be copied.
        Assert.False(prefab.activeSelf);
        Assert.NotNull(prefab.GetComponent<ShopCartMarker>());
        Assert.NotNull(Host.Model(prefab.transform));
        ItemAttributes attributes = prefab.GetComponent<ItemAttributes>();
        Assert.False(attributes.shopItem);
        // The prefab carries its own renamed Item, while the shared medium-cart asset keeps its
        // names.
        Assert.Equal("SHOPPING C.A.R.T.", attributes.item.name);
        Assert.Equal("SHOPPING C.A.R.T.", attributes.item.itemName);
        Item vanilla = Resources.Load<Item>(ShopLevel.MediumCart);
        Assert.Equal(("Item Cart Medium", "Cart Medium"), (vanilla.name, vanilla.itemName));
        Assert.Contains("Prepared the permanent shop cart from Item Cart Medium.", Host.Log);

        // Kept across levels, and reused rather than prepared again.
        ShopLevel.Load();
        // Load destroys every root that is not kept, and Unity's == treats a destroyed object as
        // null; the spawned cart goes, leaving the prefab's marker as the only one.
        Assert.True(prefab != null);
        // A second preparation call must reuse the registered prefab rather than build another.
        AccessTools.Method(typeof(ShopCartPlugin), "TryPrepareCartPrefab").Invoke(Host.Plugin, null);
        Assert.Single(Resources.FindObjectsOfTypeAll<ShopCartMarker>());
        Assert.Same(prefabRef, AccessTools.Field(typeof(ShopCartPlugin), "_cartPrefab").GetValue(Host.Plugin));
    }

    [Fact]
    public void ChoosesTheMediumCartOverSmallCannonAndLaserCarts()
    {
        ShopLevel.Load();
        foreach (string name in new[] { "Item Cart Small", "Item Cart Cannon", "Item Cart Laser" })
        {
            GameObject prefab = new(name);
            prefab.AddComponent<PhysGrabObject>();
            // Each decoy is a full cart source with a PhysGrabCart and a ValueScreen, and only the
            // small one sets isSmallCart.
            PhysGrabCart cart = prefab.AddComponent<PhysGrabCart>();
            cart.isSmallCart = name.Contains("Small");
            cart.valueScreen = prefab.AddComponent<ValueScreen>();
            Item item = new() { name = name, prefab = new PrefabRef { Prefab = prefab } };
            StatsManager.instance.itemDictionary[name] = item;
        }
        PhysGrabCart best = (PhysGrabCart)AccessTools.Method(typeof(ShopCartPlugin), "FindBestCartSource").Invoke(null, null);
        Assert.Equal("Item Cart Medium", best.gameObject.name);
    }

    [Fact]
    public void BuildsTheModel()
    {
        Host.SpawnedCart();
        NetworkPrefabs.TryGetNetworkPrefabRef("NorsaNo Shop Cart", out PrefabRef prefabRef);
        GameObject prefab = prefabRef.Prefab;
        PhysGrabCart cart = prefab.GetComponent<PhysGrabCart>();
        Transform model = Host.Model(cart);
        Transform body = prefab.transform.Find("Cart Body");
        // The medium cart's own body and In Cart trigger stay on the prefab but are switched off.
        Assert.False(body.GetComponent<MeshRenderer>().enabled);
        Assert.False(body.GetComponent<Collider>().enabled);
        Assert.False(prefab.transform.Find("In Cart").GetComponent<Collider>().enabled);
        foreach (string part in new[] { "Floor Long 0", "Left Upper Frame", "Caster Rubber Tire", "Rear Dashboard Face", "Front Dashboard Face" })
        {
            Assert.NotNull(model.Find(part));
        }
        Transform rear = cart.valueScreen.displayText.transform;
        Assert.Same(model.Find("Cart Total Display"), rear);
        // The front display faces the opposite way to the rear one, within 0.01.
        Host.AssertNear(-rear.forward, model.Find("Front Cart Total Display").forward);
        Assert.Same(model.Find("Shopping Cart Exact Contents Trigger"), cart.inCart);
        Transform handle = model.Find("Shopping Cart Handle Grab Point");
        Assert.Same(handle, cart.cartGrabPoint);
        Assert.Same(handle, cart.handlePoint);
        PhysGrabObjectGrabArea.GrabArea area = Assert.Single(prefab.GetComponent<PhysGrabObjectGrabArea>().grabAreas);
        Assert.Same(model.Find("Red Handle Steering Area"), area.grabAreaTransform);
        Assert.NotNull(area.grabAreaEventOnStart);
    }

    [Fact]
    public void SpawnsOneCartBesideTheExtractionPointAfterTheDelay()
    {
        Host.EnterShop(100);
        // Nothing exists at 2.4 s, and the cart exists by 2.6 s.
        PlayerLoop.Run(2.4f);
        Assert.Null(Object.FindObjectOfType<ShopCartMarker>());
        PlayerLoop.Run(0.2f);
        PhysGrabCart cart = Object.FindObjectOfType<ShopCartMarker>().GetComponent<PhysGrabCart>();
        // From the extraction point at (0, 0, 5), the spot lies 3.2 m in -x and 2.4 m in -z; the
        // floor's top is y 0, since its box is centred at -0.5 with height 1.
        Host.AssertNear(new Vector3(-3.2f, 0.65f, 2.6f), cart.transform.position);
        Assert.Equal(270f, cart.transform.eulerAngles.y, 2);
        Assert.Contains("Spawned the shop cart in a clear space on verified floor Y=0.00.", Host.Log);
        Assert.Contains("Native cart physics bound", Host.Log);
        PlayerLoop.Run(3f);
        // FindObjectsOfTypeAll also returns the inactive prefab's marker, hence the filter; 3 s
        // more must not add a second cart.
        Assert.Single(Resources.FindObjectsOfTypeAll<ShopCartMarker>(), marker => marker.gameObject.activeInHierarchy);
    }

    [Fact]
    public void PassesOverABlockedSpot()
    {
        Host.EnterShop(100);
        // The 1 m crate spans y 0 to 1 over the first spot, so the cart goes to z 7.4, which is
        // 2.4 m past the extraction point in +z instead of -z.
        ShopLevel.Box("Crate", null, new Vector3(-3.2f, 0.5f, 2.6f), Vector3.one);
        PlayerLoop.Run(3f);
        Host.AssertNear(new Vector3(-3.2f, 0.65f, 7.4f), Object.FindObjectOfType<ShopCartMarker>().transform.position);
    }

    [Fact]
    public void FallsBackToThePlayerAndRetriesWhenNothingIsClear()
    {
        Host.EnterShop(100);
        // With the extraction point and the player far beyond the 40 m floor, the first attempt
        // logs one warning and spawns nothing.
        ShopManager.instance.extractionPoint.position = new Vector3(100f, 0f, 100f);
        Transform player = PlayerAvatar.instance.transform;
        player.position = new Vector3(-100f, 0f, -100f);
        int warnings = WarningCount();
        PlayerLoop.Run(3f);
        Assert.Null(Object.FindObjectOfType<ShopCartMarker>());
        Assert.Equal(warnings + 1, WarningCount());

        // With the player back at (0, 0, -5), the retry falls after 0.8 s but within 1.6 s and
        // places the cart 1.8 m in +x and 2.6 m in +z from the player.
        player.position = new Vector3(0f, 0f, -5f);
        PlayerLoop.Run(0.8f);
        Assert.Null(Object.FindObjectOfType<ShopCartMarker>());
        PlayerLoop.Run(0.8f);
        Host.AssertNear(new Vector3(1.8f, 0.65f, -2.4f), Object.FindObjectOfType<ShopCartMarker>().transform.position);
    }

    /// <summary>
    /// Log accumulates across tests, so the count is compared with the one taken before the run.
    /// </summary>
    private static int WarningCount() =>
        Host.Log.Split('\n').Count(line => line.Contains("[Warning:Shop Cart] No clear shop-floor position is currently available"));

    [Fact]
    public void SpawnsNothingOnAClientThatIsNotMaster()
    {
        Host.EnterShop(100);
        // This is set after EnterShop, which resets it to true for later tests.
        ShopLevel.IsMasterOrSingleplayer = false;
        PlayerLoop.Run(3f);
        Assert.Null(Object.FindObjectOfType<ShopCartMarker>());
    }
}
