/*
 * Each test gets a freshly loaded shop and the plug-in's spawned cart from Host, places shop items
 * at points in the cart model's space, and advances whole frames with PlayerLoop. It then checks
 * the cart's counting, its two displays, the shopping list, its physics, and its handling of melee
 * items and collisions. ShopLevel's static flags carry over between tests, so the tests rely on
 * Host.EnterShop resetting them.
 */
using System.Linq;
using ShopCartMod;
using TMPro;
using UnityEngine;
using Xunit;

namespace ShopCart.Tests;

public class CartTests
{
    [Fact]
    public void PricesTheShopItemsInsideTheBasket()
    {
        PhysGrabCart cart = Host.SpawnedCart();
        // Clearing the shop flag after the spawn expects counting to work outside the shop too; x
        // 1.5 puts one item beside the cart and y 1.8 puts one above it.
        ShopLevel.InShop = false;
        ItemAttributes[] inside = { Host.ItemAt(cart, 30, -0.3f, 0.62f, 0f), Host.ItemAt(cart, 45, 0f, 0.62f, 0f), Host.ItemAt(cart, -5, 0.3f, 0.62f, 0f) };
        ItemAttributes notForSale = Host.ItemAt(cart, 20, 0f, 0.62f, 0.3f);
        notForSale.shopItem = false;
        Host.ItemAt(cart, 50, 1.5f, 0.62f, 0f);
        Host.ItemAt(cart, 60, 0f, 1.8f, 0f);
        PlayerLoop.Tick();

        // All four bodies in the basket are listed, but count and haul take only shop items, and
        // the -5 item counts without lowering the haul: 30 + 45 = 75, not 70.
        Assert.Equal(3, cart.itemsInCartCount);
        Assert.Equal(75, cart.haulCurrent);
        Assert.Equal(inside.Append(notForSale).Select(item => item.GetComponent<PhysGrabObject>()).OrderBy(p => p.GetInstanceID()),
            cart.itemsInCart.OrderBy(p => p.GetInstanceID()));
        Assert.Equal("$75K", cart.valueScreen.displayText.text);

        // Moving the 45 item 3 m away leaves 30 and -5, so 2 items and a 30 haul.
        inside[1].transform.position = cart.transform.position + new Vector3(3f, 0f, 0f);
        PlayerLoop.Tick();
        Assert.Equal((2, 30), (cart.itemsInCartCount, cart.haulCurrent));
        Assert.Equal("$30K", cart.valueScreen.displayText.text);
    }

    [Fact]
    public void ShowsTheTotalOnBothDisplaysInTheShop()
    {
        PhysGrabCart cart = Host.SpawnedCart(75);
        TextMeshPro[] displays = Host.Model(cart).GetComponentsInChildren<TextMeshPro>(true);
        Assert.Equal(2, displays.Length);
        AssertShown(displays, "EMPTY", new Color(0.55f, 0.86f, 1f));

        Host.ItemAt(cart, 30, -0.3f, 0.62f, 0f);
        Host.ItemAt(cart, 45, 0.3f, 0.62f, 0f);
        PlayerLoop.Tick();
        // A 75 haul against 75 in currency leaves $0K, shown in green; against 50 it is $25K over,
        // shown in red.
        AssertShown(displays, "$75K\n<size=62%>2 ITEMS  |  LEFT $0K", new Color(0.35f, 1f, 0.48f));

        ShopLevel.Currency = 50;
        PlayerLoop.Tick();
        AssertShown(displays, "2 ITEMS  |  OVER $25K", new Color(1f, 0.24f, 0.18f));

        // Outside the shop the expected text stays OVER $25K, even with 100 in currency.
        ShopLevel.InShop = false;
        ShopLevel.Currency = 100;
        PlayerLoop.Tick();
        AssertShown(displays, "OVER $25K", new Color(1f, 0.24f, 0.18f));
    }

    /// <summary>
    /// Contains checks one line of a display's text at a time, while the colour must match exactly
    /// on every display.
    /// </summary>
    private static void AssertShown(TextMeshPro[] displays, string text, Color color)
    {
        foreach (TextMeshPro display in displays)
        {
            Assert.Contains(text, display.text);
            Assert.Equal(color, display.color);
        }
    }

    [Fact]
    public void KeepsTheCartOffTheShoppingList()
    {
        // ShopInTruckLogic as defined here adds every ItemAttributes inside the truck, and the
        // cart carries one, so a list holding only the item relies on the plug-in's patch.
        PhysGrabCart cart = Host.SpawnedCart();
        Vector3 truck = ShopManager.instance.truck.transform.position;
        cart.transform.position = truck;
        ItemAttributes item = ShopLevel.ShopItem("Item", 10, truck);
        PlayerLoop.Tick();
        Assert.Equal(new[] { item }, ShopManager.instance.shoppingList);
    }

    [Fact]
    public void BindsTheCartPhysicsAtStart()
    {
        PhysGrabCart cart = Host.SpawnedCart();
        Assert.Equal(4, cart.capsuleColliders.Count(c => c.gameObject.name == "Smooth Caster Hover Collider"));
        // The totals equal the named counts, so the medium cart's own Cart Body collider no longer
        // sits in cartInside.
        Assert.Equal(4, cart.capsuleColliders.Count);
        Assert.Equal(9, cart.cartInside.Count(c => c.gameObject.name.StartsWith("Basket ")));
        Assert.Equal(9, cart.cartInside.Count);
        Assert.Same(Host.Model(cart).Find("Shopping Cart Exact Contents Trigger"), cart.inCart);
        Assert.Contains("Native cart physics bound to 4 real supports and 9 basket colliders.", Host.Log);
    }

    [Fact]
    public void FreezesAMeleeWeaponLyingUnheldInTheCart()
    {
        PhysGrabCart cart = Host.SpawnedCart();
        ItemMelee inCart = Melee(Host.ItemAt(cart, 10, 0f, 0.62f, 0f));
        ItemMelee outside = Melee(Host.ItemAt(cart, 10, 3f, 0.62f, 0f));
        // This first tick runs Start before any swing is requested.
        PlayerLoop.Tick();
        inCart.newSwing = outside.newSwing = true;
        PlayerLoop.Tick();
        // A swing by an unheld weapon in the cart leaves the hurt collider, particles and timer
        // untouched and clears newSwing, while the weapon outside the cart swings.
        Assert.False(inCart.hurtColliderTransform.gameObject.activeSelf);
        Assert.False(inCart.particleSystemSwing.isPlaying);
        Assert.Equal((0f, false), (inCart.hitBoxTimer, inCart.newSwing));
        Assert.True(outside.hurtColliderTransform.gameObject.activeSelf);
        Assert.True(outside.particleSystemSwing.isPlaying);

        inCart.GetComponent<PhysGrabObject>().grabbed = true;
        inCart.newSwing = true;
        PlayerLoop.Tick();
        Assert.True(inCart.hurtColliderTransform.gameObject.activeSelf);
        Assert.True(inCart.particleSystemSwing.isPlaying);
    }

    private static ItemMelee Melee(ItemAttributes item)
    {
        ItemMelee melee = item.gameObject.AddComponent<ItemMelee>();
        GameObject hurt = new("Hurt Collider");
        hurt.transform.SetParent(item.transform, false);
        // Starting inactive lets activeSelf show whether ActivateHitbox ran.
        hurt.SetActive(false);
        melee.hurtColliderTransform = hurt.transform;
        melee.particleSystemSwing = item.gameObject.AddComponent<ParticleSystem>();
        return melee;
    }

    [Fact]
    public void HidesOnlyTheCartsHoverPrice()
    {
        PhysGrabCart cart = Host.SpawnedCart();
        // Show for the cart leaves currentPhysGrabObject null, while a shop item is still
        // recorded.
        WorldSpaceUIValue.instance.Show(cart.GetComponent<PhysGrabObject>(), 10, false, Vector3.zero);
        Assert.Null(WorldSpaceUIValue.instance.currentPhysGrabObject);
        PhysGrabObject item = ShopLevel.ShopItem("Item", 10, Vector3.zero).GetComponent<PhysGrabObject>();
        WorldSpaceUIValue.instance.Show(item, 10, false, Vector3.zero);
        Assert.Same(item, WorldSpaceUIValue.instance.currentPhysGrabObject);
    }

    [Fact]
    public void LetsItemsPassUnderTheBasket()
    {
        PhysGrabCart cart = Host.SpawnedCart();
        Transform model = Host.Model(cart);
        Collider basket = model.Find("Basket Floor Ray Pass").GetComponent<Collider>();
        Collider caster = model.Find("Smooth Caster Hover Collider").GetComponent<Collider>();
        Collider rim = model.Find("Lower Front Rim Grab").GetComponent<Collider>();
        // At y 0.25 the item is under the basket floor; once it is lifted to 0.62, only the basket
        // floor collides with it again.
        Collider item = Host.ItemAt(cart, 10, 0f, 0.25f, 0f).GetComponent<Collider>();
        PlayerLoop.Run(0.1f);
        Assert.True(Physics.GetIgnoreCollision(basket, item));
        Assert.True(Physics.GetIgnoreCollision(caster, item));

        item.transform.position = model.TransformPoint(new Vector3(0f, 0.62f, 0f));
        PlayerLoop.Run(0.3f);
        Assert.False(Physics.GetIgnoreCollision(basket, item));
        Assert.True(Physics.GetIgnoreCollision(caster, item));
        Assert.True(Physics.GetIgnoreCollision(rim, item));
    }
}
