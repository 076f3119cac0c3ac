// Stand-in for R.E.P.O.'s own classes (Assembly-CSharp): the fields the plug-in reads by name, and the methods it patches.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class PrefabRef
{
    public GameObject Prefab;
    public bool IsValid() => Prefab != null;
}

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public PrefabRef prefab;
}

/// <summary>
/// RunIsShop, IsMasterClientOrSingleplayer and StatGetRunCurrency return values the host sets on
/// ShopLevel, whereas the game reads its current level, network session and run stats.
/// </summary>
public static class SemiFunc
{
    public static bool RunIsShop() => ShopLevel.InShop;
    public static bool IsMasterClientOrSingleplayer() => ShopLevel.IsMasterOrSingleplayer;
    public static int StatGetRunCurrency() => ShopLevel.Currency;
    public static string DollarGetString(int value) => value.ToString("#,0", CultureInfo.InvariantCulture);
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new();
    private void Awake() => instance = this;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public Transform extractionPoint;
    public Collider truck;
    public List<ItemAttributes> shoppingList = new();
    private void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    private void Awake() => instance = this;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public int value;
    public bool shopItem;
    public bool inStartRoom;
    public bool uiDisabled;

    public void DisableUI(bool disable) => uiDisabled = disable;

    private void Update() => ShopInTruckLogic();

    // An item standing in the truck goes onto the shopping list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShopInTruckLogic()
    {
        ShopManager shop = ShopManager.instance;
        if (!SemiFunc.RunIsShop() || shop == null)
        {
            return;
        }
        bool inTruck = shop.truck.bounds.Contains(transform.position);
        if (inTruck && !shop.shoppingList.Contains(this))
        {
            shop.shoppingList.Add(this);
        }
        else if (!inTruck)
        {
            shop.shoppingList.Remove(this);
        }
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
}

public class PhysGrabObjectCollider : MonoBehaviour
{
}

public class PhysGrabObjectGrabArea : MonoBehaviour
{
    public List<GrabArea> grabAreas = new();

    [Serializable]
    public class GrabArea
    {
        public Transform grabAreaTransform;
        public UnityEvent grabAreaEventOnStart = new();
        public UnityEvent grabAreaEventOnRelease = new();
        public UnityEvent grabAreaEventOnHolding = new();
    }
}

public class ValueScreen : MonoBehaviour
{
    public TextMeshPro displayText;
    public void UpdateValue(int value) => displayText.text = "$" + SemiFunc.DollarGetString(value) + "K";
}

public class PhysGrabCart : MonoBehaviour
{
    public ValueScreen valueScreen;
    public bool isSmallCart;
    private PhysGrabObject physGrabObject;
    public List<PhysGrabObject> itemsInCart = new();
    public int itemsInCartCount;
    public int haulCurrent;
    public List<Collider> capsuleColliders = new();
    public List<Collider> cartInside = new();
    public Transform inCart;
    public Transform cartGrabPoint;
    public Transform handlePoint;

    private void Start() => physGrabObject = GetComponent<PhysGrabObject>();

    private void Update() => ObjectsInCart();

    // The game's own counting of the cart's contents is not rebuilt here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ObjectsInCart()
    {
    }
}

public class ItemMelee : MonoBehaviour
{
    private PhysGrabObject physGrabObject;
    public Transform hurtColliderTransform;
    public ParticleSystem particleSystemSwing;
    public float hitBoxTimer;
    public bool newSwing;

    private void Start() => physGrabObject = GetComponent<PhysGrabObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => SwingDetectionLogic();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (hitBoxTimer > 0f)
        {
            hitBoxTimer -= Time.deltaTime;
            hurtColliderTransform.gameObject.SetActive(hitBoxTimer > 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SwingDetectionLogic()
    {
        if (newSwing)
        {
            newSwing = false;
            ActivateHitbox();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ActivateHitbox()
    {
        hurtColliderTransform.gameObject.SetActive(true);
        particleSystemSwing.Play();
        hitBoxTimer = 0.2f;
    }
}

public class WorldSpaceUIValue : MonoBehaviour
{
    public static WorldSpaceUIValue instance;
    public PhysGrabObject currentPhysGrabObject;
    public int value;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(PhysGrabObject _grabObject, int _value, bool _cost, Vector3 _offset)
    {
        currentPhysGrabObject = _grabObject;
        value = _value;
    }
}
