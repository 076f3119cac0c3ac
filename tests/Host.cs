using System;
using System.IO;
using ShopCartMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShopCart.Tests;

// Plays BepInEx's part once per process, as BepInEx loads a plug-in once, and the game's part for each test.
internal static class Host
{
    private static readonly StringWriter Console = new();
    internal static readonly ShopCartPlugin Plugin;

    static Host()
    {
        // Captures all log output for assertions on Host.Log.
        System.Console.SetOut(Console);
        ShopLevel.Load();
        // The manager is made after this first load and kept with DontDestroyOnLoad, so later
        // loads leave the plug-in in place.
        GameObject manager = new("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        Plugin = manager.AddComponent<ShopCartPlugin>();
    }

    internal static string Log => Console.ToString();

    // Loads the shop level anew and enters it with the run's currency; the caller runs the loop.
    internal static void EnterShop(int currency)
    {
        // The level is loaded and ticked outside the shop. The currency is set before InShop turns
        // on.
        ShopLevel.InShop = false;
        ShopLevel.IsMasterOrSingleplayer = true;
        ShopLevel.Load();
        PlayerLoop.Tick();
        ShopLevel.Currency = currency;
        ShopLevel.InShop = true;
    }

    // The plug-in's own cart, spawned in a fresh shop.
    internal static PhysGrabCart SpawnedCart(int currency = 100)
    {
        EnterShop(currency);
        // 3 s is past the spawn delay, which falls between 2.4 and 2.6 s.
        PlayerLoop.Run(3f);
        return Object.FindObjectOfType<ShopCartMarker>().GetComponent<PhysGrabCart>();
    }

    internal static Transform Model(Component cart) => cart.transform.Find(ShopCartPlugin.DisplayName + " Model");

    // A shop item at a point given in the cart model's space.
    internal static ItemAttributes ItemAt(PhysGrabCart cart, int value, float x, float y, float z) =>
        ShopLevel.ShopItem("Item " + value, value, Model(cart).TransformPoint(new Vector3(x, y, z)));

    internal static void AssertNear(Vector3 expected, Vector3 actual)
    {
        Assert.True((expected - actual).magnitude < 0.01f, $"expected {expected}, was {actual}");
    }
}
