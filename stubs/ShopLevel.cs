// Stand-in for R.E.P.O.'s shop level and run: the floor, extraction point, truck, player and managers, the vanilla
// medium cart asset, and what the host sets (whether the level is the shop, the run's currency, master or single player).
using System.Linq;
using TMPro;
using UnityEngine;

public static class ShopLevel
{
    public const string MediumCart = "Items/Item Cart Medium";
    public static bool InShop;
    public static int Currency;
    public static bool IsMasterOrSingleplayer = true;

    // Loads the shop level: every object not kept by DontDestroyOnLoad is destroyed first.
    public static void Load()
    {
        if (Resources.Load<Item>(MediumCart) == null)
        {
            PlaceMediumCart();
        }
        foreach (GameObject gameObject in GameObject.All.Where(g => g.transform.parent is null && !g.kept && !g.asset).ToArray())
        {
            Object.DestroyImmediate(gameObject);
        }
        Box("Floor", null, new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        GameObject managers = new("Level Managers");
        managers.AddComponent<StatsManager>().itemDictionary["Item Cart Medium"] = Resources.Load<Item>(MediumCart);
        ShopManager shop = managers.AddComponent<ShopManager>();
        shop.truck = Box("Truck", null, new Vector3(0f, 1.5f, -14f), new Vector3(4f, 3f, 6f));
        shop.truck.isTrigger = true;
        shop.extractionPoint = new GameObject("Extraction Point").transform;
        shop.extractionPoint.position = new Vector3(0f, 0f, 5f);
        shop.extractionPoint.rotation = Quaternion.Euler(0f, 90f, 0f);
        managers.AddComponent<WorldSpaceUIValue>();
        GameObject player = new("Player");
        player.transform.position = new Vector3(0f, 0f, -5f);
        player.AddComponent<PlayerAvatar>();
        CapsuleCollider body = player.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.radius = 0.3f;
        body.height = 1.8f;
    }

    // A box with a solid collider: a crate, a wall or the floor.
    public static BoxCollider Box(string name, Transform parent, Vector3 position, Vector3 size)
    {
        GameObject box = new(name);
        box.transform.SetParent(parent, false);
        box.transform.localPosition = position;
        BoxCollider collider = box.AddComponent<BoxCollider>();
        collider.size = size;
        return collider;
    }

    // A shop item the player can carry: value in thousands, a 0.25 m box on the PhysGrabObject layer.
    public static ItemAttributes ShopItem(string name, int value, Vector3 position)
    {
        BoxCollider collider = Box(name, null, position, Vector3.one * 0.25f);
        collider.gameObject.layer = LayerMask.NameToLayer("PhysGrabObject");
        collider.gameObject.AddComponent<PhysGrabObject>();
        collider.gameObject.AddComponent<Rigidbody>();
        ItemAttributes attributes = collider.gameObject.AddComponent<ItemAttributes>();
        attributes.value = value;
        attributes.shopItem = true;
        return attributes;
    }

    private static void PlaceMediumCart()
    {
        GameObject cart = new("Item Cart Medium");
        Resources.Place("Items/Prefabs/Item Cart Medium", cart);
        Item item = new() { name = "Item Cart Medium", itemName = "Cart Medium", prefab = new PrefabRef { Prefab = cart } };
        Resources.Place(MediumCart, item);
        cart.layer = LayerMask.NameToLayer("PhysGrabObject");
        cart.AddComponent<PhysGrabObject>();
        cart.AddComponent<Rigidbody>();
        ItemAttributes attributes = cart.AddComponent<ItemAttributes>();
        attributes.item = item;
        attributes.value = 10;
        attributes.shopItem = true;
        attributes.inStartRoom = true;
        PhysGrabCart physGrabCart = cart.AddComponent<PhysGrabCart>();
        BoxCollider body = Box("Cart Body", cart.transform, new Vector3(0f, -0.2f, 0f), new Vector3(1.1f, 0.9f, 1.5f));
        body.gameObject.AddComponent<MeshRenderer>();
        physGrabCart.cartInside.Add(body);
        BoxCollider inside = Box("In Cart", cart.transform, new Vector3(0f, 0.1f, 0f), new Vector3(1f, 0.6f, 1.4f));
        inside.isTrigger = true;
        inside.gameObject.tag = "Cart";
        physGrabCart.inCart = inside.transform;
        GameObject screen = new("Value Screen");
        screen.transform.SetParent(cart.transform, false);
        physGrabCart.valueScreen = screen.AddComponent<ValueScreen>();
        GameObject text = new("Value Text", typeof(RectTransform));
        text.transform.SetParent(screen.transform, false);
        physGrabCart.valueScreen.displayText = text.AddComponent<TextMeshPro>();
        GameObject grab = new("Grab Area");
        grab.transform.SetParent(cart.transform, false);
        cart.AddComponent<PhysGrabObjectGrabArea>().grabAreas.Add(new PhysGrabObjectGrabArea.GrabArea { grabAreaTransform = grab.transform });
    }
}
