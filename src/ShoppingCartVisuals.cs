/*
 * Replaces a cart prefab's own look and colliders with a shopping-cart model built from Unity
 * primitives. Build is the only entry point. It creates the shared materials once, hides the
 * original renderers, and measures the lowest solid collider to place a new model root. It then
 * turns off the original solid colliders and "Cart" triggers before adding meshes, colliders, a
 * price display, a contents trigger and a handle grab point. Private cart fields are written
 * through reflection handles cached at type load, and the materials live in static fields so every
 * built cart shares them.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShopCartMod;

internal static class ShoppingCartVisuals
{
    /// <summary>
    /// AccessTools.Field yields null when a field is not found, and every write below goes through
    /// ?. so a missing field only skips that assignment.
    /// </summary>
    private static readonly FieldInfo CartGrabPointField = AccessTools.Field(typeof(PhysGrabCart), "cartGrabPoint");
    private static readonly FieldInfo HandlePointField = AccessTools.Field(typeof(PhysGrabCart), "handlePoint");
    private static readonly FieldInfo InCartField = AccessTools.Field(typeof(PhysGrabCart), "inCart");
    private static readonly FieldInfo GrabAreasField = AccessTools.Field(typeof(PhysGrabObjectGrabArea), "grabAreas");
    /// <summary>
    /// Render materials shared by all carts; EnsureMaterials creates them together and uses _metal
    /// alone as the "already created" flag.
    /// </summary>
    private static Material _metal;
    private static Material _darkMetal;
    private static Material _rubber;
    private static Material _handle;
    private static Material _screen;
    private static Material _hoverBlue;
    private static Material _hoverGlow;
    /// <summary>
    /// Physic materials created lazily on first use by SmoothPhysics and BasketPhysics and then
    /// reused.
    /// </summary>
    private static PhysicMaterial _smoothPhysics;
    private static PhysicMaterial _basketPhysics;

    /// <summary>
    /// Running it again on the same prefab does nothing, because the early return finds the child
    /// named DisplayName + " Model" that this method creates at the root step.
    /// </summary>
    internal static void Build(GameObject prefab, PhysGrabCart cart)
    {
        if (prefab == null || cart == null || prefab.transform.Find(ShopCartPlugin.DisplayName + " Model") != null) return;

        // EnsureMaterials runs before renderers are hidden or anything is built, so a missing
        // shader throws before the prefab is changed at all. Every Rod and Part call below also
        // needs these materials to exist.
        EnsureMaterials(prefab.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null));
        // Disables every original renderer, including those on inactive children; primitives added
        // later are created after this loop, so they stay visible.
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        // This must run before DisableOriginalSolidColliders, because FindPhysicalFloor skips
        // disabled colliders and would otherwise fall back to -0.48.
        float wheelY = FindPhysicalFloor(prefab);
        DisableOriginalSolidColliders(prefab);
        DisableOriginalCartTriggers(prefab);
        var root = new GameObject(ShopCartPlugin.DisplayName + " Model").transform;
        root.SetParent(prefab.transform, false);
        // Raising the root to the measured floor makes local y = 0 the wheel contact height, so
        // all heights below are measured from the floor.
        root.localPosition = new Vector3(0f, wheelY, 0f);

        // Visuals come first, then colliders; AddWheelColliders must precede
        // AddLowerRimGrabColliders because the latter looks up the pass-through component the
        // former adds.
        BuildBasket(root);
        BuildFrame(root);
        BuildWheels(root);
        BuildDashboard(root, cart);
        AddBasketColliders(root);
        AddWheelColliders(root);
        AddLowerRimGrabColliders(root);
        ConfigureCartContentsTrigger(root, cart);
        ConfigureHandle(prefab, root, cart);
        var body = prefab.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }
    }

    /// <summary>
    /// The basket is a flared wire box: the floor rectangle at y 0.46 spans x ±0.53 and z
    /// -0.57..0.50, while the top rim at y 1.16 spans x ±0.64 and z -0.67..0.71.
    /// </summary>
    private static void BuildBasket(Transform root)
    {
        Rod("Top Left", root, new Vector3(-0.64f, 1.16f, -0.67f), new Vector3(-0.64f, 1.16f, 0.71f), 0.024f, _metal);
        Rod("Top Right", root, new Vector3(0.64f, 1.16f, -0.67f), new Vector3(0.64f, 1.16f, 0.71f), 0.024f, _metal);
        Rod("Top Front", root, new Vector3(-0.64f, 1.16f, 0.71f), new Vector3(0.64f, 1.16f, 0.71f), 0.024f, _metal);
        Rod("Top Rear", root, new Vector3(-0.64f, 1.16f, -0.67f), new Vector3(0.64f, 1.16f, -0.67f), 0.024f, _metal);
        Rod("Bottom Left", root, new Vector3(-0.53f, 0.46f, -0.57f), new Vector3(-0.53f, 0.46f, 0.50f), 0.023f, _metal);
        Rod("Bottom Right", root, new Vector3(0.53f, 0.46f, -0.57f), new Vector3(0.53f, 0.46f, 0.50f), 0.023f, _metal);
        Rod("Bottom Front", root, new Vector3(-0.53f, 0.46f, 0.50f), new Vector3(0.53f, 0.46f, 0.50f), 0.023f, _metal);
        Rod("Bottom Rear", root, new Vector3(-0.53f, 0.46f, -0.57f), new Vector3(0.53f, 0.46f, -0.57f), 0.023f, _metal);

        // Twelve uprights per side (i = 0..11), each joining the floor edge to the top rim at the
        // same fraction t; for i = 11, t = 1 and the rod runs from z 0.50 to z 0.71, which is the
        // front corner.
        for (int i = 0; i <= 11; i++)
        {
            float t = i / 11f;
            float z = Mathf.Lerp(-0.57f, 0.50f, t);
            float tz = Mathf.Lerp(-0.67f, 0.71f, t);
            Rod("Left Vertical " + i, root, new Vector3(-0.53f, 0.46f, z), new Vector3(-0.64f, 1.16f, tz), 0.011f, _metal);
            Rod("Right Vertical " + i, root, new Vector3(0.53f, 0.46f, z), new Vector3(0.64f, 1.16f, tz), 0.011f, _metal);
        }
        // Eleven uprights each on the front and rear, spread across x the same way, so i = 0 and i
        // = 10 fall on the corners shared with the side uprights.
        for (int i = 0; i <= 10; i++)
        {
            float t = i / 10f;
            float x = Mathf.Lerp(-0.53f, 0.53f, t);
            float tx = Mathf.Lerp(-0.64f, 0.64f, t);
            Rod("Front Vertical " + i, root, new Vector3(x, 0.46f, 0.50f), new Vector3(tx, 1.16f, 0.71f), 0.011f, _metal);
            Rod("Rear Vertical " + i, root, new Vector3(x, 0.46f, -0.57f), new Vector3(tx, 1.16f, -0.67f), 0.011f, _metal);
        }
        // Six intermediate rings at t = i/7, skipping t = 0 and t = 1, which the floor and top
        // rims already draw. Each ring's half-width and z limits follow the flare so its corners
        // sit on the corner uprights; for i = 1, y is 0.56 and tx is about 0.546.
        for (int i = 1; i <= 6; i++)
        {
            float t = i / 7f;
            float y = Mathf.Lerp(0.46f, 1.16f, t);
            float tx = Mathf.Lerp(0.53f, 0.64f, t);
            float tz = Mathf.Lerp(-0.57f, -0.67f, t);
            float tz2 = Mathf.Lerp(0.50f, 0.71f, t);
            Rod("Left Horizontal " + i, root, new Vector3(-tx, y, tz), new Vector3(-tx, y, tz2), 0.011f, _metal);
            Rod("Right Horizontal " + i, root, new Vector3(tx, y, tz), new Vector3(tx, y, tz2), 0.011f, _metal);
            Rod("Front Horizontal " + i, root, new Vector3(-tx, y, tz2), new Vector3(tx, y, tz2), 0.011f, _metal);
            Rod("Rear Horizontal " + i, root, new Vector3(-tx, y, tz), new Vector3(tx, y, tz), 0.011f, _metal);
        }
        // Floor grid of 11 lengthwise and 11 crosswise rods over the floor rectangle.
        for (int i = 0; i <= 10; i++)
        {
            float x = Mathf.Lerp(-0.53f, 0.53f, i / 10f);
            Rod("Floor Long " + i, root, new Vector3(x, 0.46f, -0.57f), new Vector3(x, 0.46f, 0.50f), 0.011f, _metal);
        }
        for (int i = 0; i <= 10; i++)
        {
            float z = Mathf.Lerp(-0.57f, 0.50f, i / 10f);
            Rod("Floor Cross " + i, root, new Vector3(-0.53f, 0.46f, z), new Vector3(0.53f, 0.46f, z), 0.011f, _metal);
        }
        // The seat panel is tilted -8 degrees about X and placed just inside the rear wall.
        Part("Child Seat", PrimitiveType.Cube, root, new Vector3(0f, 0.94f, -0.60f), new Vector3(0.84f, 0.26f, 0.025f), new Vector3(-8f, 0f, 0f), _handle);
    }

    /// <summary>
    /// Rails are given as box sizes and turned into rods by AxisRod. Both axle z values match the
    /// caster positions in BuildWheels.
    /// </summary>
    private static void BuildFrame(Transform root)
    {
        Rail("Left Upper Frame", root, new Vector3(-0.48f, 0.40f, 0.02f), new Vector3(0.06f, 0.12f, 1.18f));
        Rail("Right Upper Frame", root, new Vector3(0.48f, 0.40f, 0.02f), new Vector3(0.06f, 0.12f, 1.18f));
        Rail("Left Leg", root, new Vector3(-0.43f, 0.31f, -0.36f), new Vector3(0.055f, 0.30f, 0.055f));
        Rail("Right Leg", root, new Vector3(0.43f, 0.31f, -0.36f), new Vector3(0.055f, 0.30f, 0.055f));
        Rail("Front Axle", root, new Vector3(0f, 0.25f, 0.52f), new Vector3(1.02f, 0.055f, 0.055f));
        Rail("Rear Axle", root, new Vector3(0f, 0.25f, -0.50f), new Vector3(1.02f, 0.055f, 0.055f));
        // Both supports end at (±0.60, 1.23, -0.91), the height and depth of the push handle;
        // ConfigureHandle places the grab point at the centre of that same bar.
        Rod("Handle Left Support", root, new Vector3(-0.60f, 1.03f, -0.67f), new Vector3(-0.60f, 1.23f, -0.91f), 0.035f, _metal);
        Rod("Handle Right Support", root, new Vector3(0.60f, 1.03f, -0.67f), new Vector3(0.60f, 1.23f, -0.91f), 0.035f, _metal);
        Rod("Red Push Handle", root, new Vector3(-0.70f, 1.23f, -0.91f), new Vector3(0.70f, 1.23f, -0.91f), 0.065f, _handle);
    }

    /// <summary>
    /// Four casters are placed at each pairing of x ±0.48 and z -0.50/0.52. These positions are
    /// repeated in AddWheelColliders, so the sphere colliders sit under the visible tires.
    /// </summary>
    private static void BuildWheels(Transform root)
    {
        float[] sides = { -0.48f, 0.48f };
        float[] fronts = { -0.50f, 0.52f };
        foreach (float side in sides)
        {
            foreach (float z in fronts)
            {
                Part("Caster Mounting Plate", PrimitiveType.Cube, root, new Vector3(side, 0.285f, z),
                    new Vector3(0.25f, 0.025f, 0.20f), Vector3.zero, _metal);
                Part("Caster Swivel Bearing", PrimitiveType.Cylinder, root, new Vector3(side, 0.255f, z),
                    new Vector3(0.085f, 0.035f, 0.085f), Vector3.zero, _metal);
                Part("Caster Stem", PrimitiveType.Cylinder, root, new Vector3(side, 0.215f, z),
                    new Vector3(0.035f, 0.045f, 0.035f), Vector3.zero, _metal);
                Part("Caster Fork Crown", PrimitiveType.Cube, root, new Vector3(side, 0.185f, z),
                    new Vector3(0.25f, 0.045f, 0.075f), Vector3.zero, _metal);
                Part("Caster Fork Left", PrimitiveType.Cube, root, new Vector3(side - 0.105f, 0.135f, z),
                    new Vector3(0.035f, 0.13f, 0.06f), new Vector3(-10f, 0f, 0f), _metal);
                Part("Caster Fork Right", PrimitiveType.Cube, root, new Vector3(side + 0.105f, 0.135f, z),
                    new Vector3(0.035f, 0.13f, 0.06f), new Vector3(-10f, 0f, 0f), _metal);
                // Rotating 90 degrees about Z lays the cylinder's axis along X, so the tire rolls
                // forward. Its Y scale of 0.075 gives a width of 0.15, because the primitive is 2
                // units tall.
                Part("Caster Rubber Tire", PrimitiveType.Cylinder, root, new Vector3(side, 0.110f, z + 0.012f),
                    new Vector3(0.105f, 0.075f, 0.105f), new Vector3(0f, 0f, 90f), _rubber);
                Part("Wheel Hub Left", PrimitiveType.Cylinder, root, new Vector3(side - 0.079f, 0.110f, z + 0.012f),
                    new Vector3(0.052f, 0.012f, 0.052f), new Vector3(0f, 0f, 90f), _metal);
                Part("Wheel Hub Right", PrimitiveType.Cylinder, root, new Vector3(side + 0.079f, 0.110f, z + 0.012f),
                    new Vector3(0.052f, 0.012f, 0.052f), new Vector3(0f, 0f, 90f), _metal);
                Rod("Wheel Axle", root, new Vector3(side - 0.125f, 0.11f, z + 0.012f), new Vector3(side + 0.125f, 0.11f, z + 0.012f), 0.012f, _darkMetal);
            }
        }
    }

    /// <summary>
    /// Housings and faces are always built; the text part needs cart.valueScreen and returns early
    /// without it.
    /// </summary>
    private static void BuildDashboard(Transform root, PhysGrabCart cart)
    {
        Part("Rear Dashboard Housing", PrimitiveType.Cube, root, new Vector3(0f, 0.99f, -0.705f), new Vector3(0.82f, 0.30f, 0.10f), Vector3.zero, _darkMetal);
        Part("Rear Dashboard Face", PrimitiveType.Cube, root, new Vector3(0f, 0.99f, -0.762f), new Vector3(0.74f, 0.25f, 0.018f), Vector3.zero, _screen);
        Part("Front Dashboard Housing", PrimitiveType.Cube, root, new Vector3(0f, 0.99f, 0.745f), new Vector3(0.82f, 0.30f, 0.10f), Vector3.zero, _darkMetal);
        Part("Front Dashboard Face", PrimitiveType.Cube, root, new Vector3(0f, 0.99f, 0.802f), new Vector3(0.74f, 0.25f, 0.018f), Vector3.zero, _screen);

        if (cart.valueScreen == null) return;
        TextMeshPro display = cart.valueScreen.displayText;
        // The existing display text is reused when present; otherwise a new TextMeshPro object is
        // created. Either way it is reparented under the model root.
        if (display == null)
        {
            display = new GameObject("Cart Total Display", typeof(RectTransform), typeof(TextMeshPro))
                .GetComponent<TextMeshPro>();
        }
        display.gameObject.name = "Cart Total Display";
        display.transform.SetParent(root, false);
        // The rear face spans z -0.771..-0.753, so z -0.775 puts the text 0.004 outside its
        // surface, where it can be seen from behind the cart.
        display.transform.localPosition = new Vector3(0f, 0.99f, -0.775f);
        display.transform.localRotation = Quaternion.identity;
        display.transform.localScale = Vector3.one;
        // The existing text renderer may have been one of the prefab renderers disabled at the
        // start of Build, so it is switched back on explicitly here.
        display.gameObject.SetActive(true);
        display.enabled = true;
        Renderer textRenderer = display.GetComponent<Renderer>();
        if (textRenderer != null) textRenderer.enabled = true;
        display.alignment = TextAlignmentOptions.Center;
        display.fontSize = 1.8f;
        // Auto-sizing keeps the two lines between 0.35 and 1.8 inside a 0.7 × 0.23 rect, which
        // fits within the 0.74 × 0.25 face.
        display.enableAutoSizing = true;
        display.fontSizeMin = 0.35f;
        display.fontSizeMax = 1.8f;
        display.rectTransform.sizeDelta = new Vector2(0.7f, 0.23f);
        display.color = Color.white;
        display.text = "$0K\n0 ITEMS | EMPTY";
        // Only this rear instance is assigned back to valueScreen.displayText.
        cart.valueScreen.displayText = display;

        // The copy is made after setup, so it takes the font settings and starting text. It is
        // then turned 180 degrees to face forward, 0.004 outside the front face that spans z
        // 0.793..0.811.
        TextMeshPro front = Object.Instantiate(display.gameObject, root).GetComponent<TextMeshPro>();
        front.gameObject.name = "Front Cart Total Display";
        front.transform.localPosition = new Vector3(0f, 0.99f, 0.815f);
        front.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        front.transform.localScale = Vector3.one;
        front.gameObject.SetActive(true);
        front.enabled = true;
        Renderer frontRenderer = front.GetComponent<Renderer>();
        if (frontRenderer != null) frontRenderer.enabled = true;
    }

    /// <summary>
    /// Nine axis-aligned boxes on the default layer with zero friction enclose the basket floor and
    /// walls. The upper tier is wider than the lower one to follow the flare, because a box cannot
    /// slant.
    /// </summary>
    private static void AddBasketColliders(Transform root)
    {
        PassiveBox("Basket Floor Ray Pass", root, new Vector3(0f, 0.445f, -0.035f), new Vector3(1.16f, 0.045f, 1.18f));
        PassiveBox("Basket Lower Left Ray Pass", root, new Vector3(-0.55f, 0.61f, 0.02f), new Vector3(0.15f, 0.36f, 1.28f));
        PassiveBox("Basket Lower Right Ray Pass", root, new Vector3(0.55f, 0.61f, 0.02f), new Vector3(0.15f, 0.36f, 1.28f));
        PassiveBox("Basket Lower Front Ray Pass", root, new Vector3(0f, 0.61f, 0.55f), new Vector3(1.18f, 0.36f, 0.20f));
        PassiveBox("Basket Lower Rear Ray Pass", root, new Vector3(0f, 0.61f, -0.59f), new Vector3(1.18f, 0.36f, 0.18f));
        PassiveBox("Basket Upper Left Ray Pass", root, new Vector3(-0.61f, 0.98f, 0.02f), new Vector3(0.16f, 0.42f, 1.44f));
        PassiveBox("Basket Upper Right Ray Pass", root, new Vector3(0.61f, 0.98f, 0.02f), new Vector3(0.16f, 0.42f, 1.44f));
        PassiveBox("Basket Upper Front Ray Pass", root, new Vector3(0f, 0.98f, 0.67f), new Vector3(1.30f, 0.42f, 0.20f));
        PassiveBox("Basket Upper Rear Ray Pass", root, new Vector3(0f, 0.98f, -0.65f), new Vector3(1.30f, 0.42f, 0.18f));
    }

    /// <summary>
    /// The four spheres have radius 0.12 and are centred 0.12 above the root, so their bottoms
    /// touch y = 0, the measured floor.
    /// </summary>
    private static void AddWheelColliders(Transform root)
    {
        var passthroughSupports = new System.Collections.Generic.List<Collider>();
        float[] sides = { -0.48f, 0.48f };
        float[] fronts = { -0.50f, 0.52f };
        foreach (float side in sides)
        {
            foreach (float front in fronts)
            {
                passthroughSupports.Add(PassiveSphere("Smooth Caster Hover Collider", root,
                    new Vector3(side, 0.12f, front + 0.012f), 0.12f));
            }
        }
        // The sphere colliders are handed to ShoppingCartUndercarriagePassThrough on the root
        // object; the rim grab boxes are added to the same component later.
        root.gameObject.AddComponent<ShoppingCartUndercarriagePassThrough>().Configure(passthroughSupports.ToArray());

        // This trigger spans y -0.02..0.38, x ±0.69 and z -0.70..0.72, enclosing the casters and
        // frame beneath the basket floor.
        var undercarriageTrigger = root.gameObject.AddComponent<BoxCollider>();
        undercarriageTrigger.center = new Vector3(0f, 0.18f, 0.01f);
        undercarriageTrigger.size = new Vector3(1.38f, 0.40f, 1.42f);
        undercarriageTrigger.isTrigger = true;
    }

    /// <summary>
    /// Four grabbable boxes on the PhysGrabObject layer run along the basket floor rim at y 0.405.
    /// They are registered as extra supports only when the pass-through component exists.
    /// </summary>
    private static void AddLowerRimGrabColliders(Transform root)
    {
        var rimGrabColliders = new Collider[]
        {
            ColliderBox("Lower Left Rim Grab", root, new Vector3(-0.53f, 0.405f, -0.035f), new Vector3(0.11f, 0.10f, 1.12f)),
            ColliderBox("Lower Right Rim Grab", root, new Vector3(0.53f, 0.405f, -0.035f), new Vector3(0.11f, 0.10f, 1.12f)),
            ColliderBox("Lower Front Rim Grab", root, new Vector3(0f, 0.405f, 0.50f), new Vector3(1.06f, 0.10f, 0.10f)),
            ColliderBox("Lower Rear Rim Grab", root, new Vector3(0f, 0.405f, -0.57f), new Vector3(1.06f, 0.10f, 0.10f))
        };
        var passthrough = root.GetComponent<ShoppingCartUndercarriagePassThrough>();
        if (passthrough != null) passthrough.AddSupports(rimGrabColliders);
    }

    /// <summary>
    /// Replaces the "Cart"-tagged triggers disabled earlier with one box of the same tag, then
    /// writes its transform into the cart's inCart field.
    /// </summary>
    private static void ConfigureCartContentsTrigger(Transform root, PhysGrabCart cart)
    {
        var contents = new GameObject("Shopping Cart Exact Contents Trigger");
        contents.transform.SetParent(root, false);
        contents.transform.localPosition = new Vector3(0f, 0.82f, 0.015f);
        // The unit collider is sized by the transform scale, so the box spans y 0.50..1.14: above
        // the basket floor at 0.46 and just under the top rim at 1.16.
        contents.transform.localScale = new Vector3(1.02f, 0.64f, 1.04f);
        contents.layer = 0;
        contents.tag = "Cart";
        var box = contents.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = Vector3.one;

        InCartField?.SetValue(cart, contents.transform);
    }

    /// <summary>
    /// Rails and wires draw the same way, as metal rods sized from a box.
    /// </summary>
    private static void Rail(string name, Transform root, Vector3 position, Vector3 scale)
    {
        AxisRod(name, root, position, scale, _metal);
    }

    private static void Wire(string name, Transform root, Vector3 position, Vector3 scale)
    {
        AxisRod(name, root, position, scale, _metal);
    }

    /// <summary>
    /// Picks the longest dimension as the rod axis, with ties going to x and then y; the radius is
    /// half the larger of the other two. For (0.06, 0.12, 1.18) this gives z, length 1.18 and
    /// radius 0.06.
    /// </summary>
    private static void AxisRod(string name, Transform root, Vector3 position, Vector3 size, Material material)
    {
        Vector3 axis;
        float length;
        float cross;
        if (size.x >= size.y && size.x >= size.z) { axis = Vector3.right; length = size.x; cross = Mathf.Max(size.y, size.z); }
        else if (size.y >= size.z) { axis = Vector3.up; length = size.y; cross = Mathf.Max(size.x, size.z); }
        else { axis = Vector3.forward; length = size.z; cross = Mathf.Max(size.x, size.y); }
        Rod(name, root, position - axis * length * 0.5f, position + axis * length * 0.5f, cross * 0.5f, material);
    }

    /// <summary>
    /// Unity's cylinder primitive is 2 units tall along Y and 1 unit across. So the Y scale is half
    /// the length and the X/Z scale is the diameter, and the rotation turns local up onto the
    /// start-to-end direction.
    /// </summary>
    private static GameObject Rod(string name, Transform parent, Vector3 start, Vector3 end, float radius, Material material)
    {
        Vector3 delta = end - start;
        var cylinder = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        cylinder.name = name;
        cylinder.transform.SetParent(parent, false);
        cylinder.transform.localPosition = (start + end) * 0.5f;
        cylinder.transform.localRotation = Quaternion.FromToRotation(Vector3.up, delta.normalized);
        cylinder.transform.localScale = new Vector3(radius * 2f, delta.magnitude * 0.5f, radius * 2f);
        var renderer = cylinder.GetComponent<Renderer>();
        if (renderer != null) renderer.sharedMaterial = material;
        var collider = cylinder.GetComponent<Collider>();
        // DestroyImmediate removes the primitive's collider before returning, rather than at frame
        // end, so the visual rods never take part in physics.
        if (collider != null) Object.DestroyImmediate(collider);
        return cylinder;
    }

    /// <summary>
    /// Uses each enabled solid collider's world bounds, taking the bottom-centre point and
    /// converting it into prefab-local space. The lowest y plus 0.01 is returned; for example, a
    /// bottom at -0.50 gives -0.49. With no such collider, the default is -0.48.
    /// </summary>
    private static float FindPhysicalFloor(GameObject prefab)
    {
        float floor = 0f;
        bool found = false;
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || collider.isTrigger || collider.enabled == false) continue;
            Vector3 point = prefab.transform.InverseTransformPoint(new Vector3(collider.bounds.center.x, collider.bounds.min.y, collider.bounds.center.z));
            if (!found || point.y < floor) { floor = point.y; found = true; }
        }
        return found ? floor + 0.01f : -0.48f;
    }

    /// <summary>
    /// Creates the handle grab point at the centre of the push bar and stores it in both
    /// cartGrabPoint and handlePoint.
    /// </summary>
    private static void ConfigureHandle(GameObject prefab, Transform root, PhysGrabCart cart)
    {
        var grabPoint = new GameObject("Shopping Cart Handle Grab Point");
        grabPoint.transform.SetParent(root, false);
        grabPoint.transform.localPosition = new Vector3(0f, 1.23f, -0.91f);
        var point = grabPoint.transform;
        CartGrabPointField?.SetValue(cart, point);
        HandlePointField?.SetValue(cart, point);

        var collider = new GameObject("Red Handle Physical Grab Collider");
        collider.transform.SetParent(root, false);
        collider.transform.localPosition = point.localPosition;
        collider.layer = LayerMask.NameToLayer("PhysGrabObject");
        collider.tag = "Phys Grab Object";
        var box = collider.AddComponent<BoxCollider>();
        // A 1.50-wide grab box covers the whole 1.40-long red bar, including its rounded ends.
        box.size = new Vector3(1.50f, 0.18f, 0.20f);
        collider.AddComponent<PhysGrabObjectCollider>();

        var grabAreaComponent = prefab.GetComponent<PhysGrabObjectGrabArea>();
        object grabAreas = grabAreaComponent != null ? GrabAreasField?.GetValue(grabAreaComponent) : null;
        // Without a grab area list the method stops here, leaving only the grab point and the
        // physical handle collider.
        if (!(grabAreas is System.Collections.IList list)) return;
        var steering = new GameObject("Red Handle Steering Area");
        steering.transform.SetParent(root, false);
        steering.transform.localPosition = point.localPosition;
        var steeringBox = steering.AddComponent<BoxCollider>();
        steeringBox.isTrigger = true;
        steeringBox.size = new Vector3(1.72f, 0.58f, 0.78f);

        var areaType = typeof(PhysGrabObjectGrabArea).GetNestedType("GrabArea", BindingFlags.Public | BindingFlags.NonPublic);
        if (areaType == null) return;
        // The first existing entry, read before the list is cleared, supplies the three event
        // fields, so the callbacks it had carry over to the new handle area.
        object template = list.Count > 0 ? list[0] : null;
        object handleArea = Activator.CreateInstance(areaType);
        if (template != null)
        {
            foreach (string name in new[] { "grabAreaEventOnStart", "grabAreaEventOnRelease", "grabAreaEventOnHolding" })
            {
                var field = AccessTools.Field(areaType, name);
                if (field != null) field.SetValue(handleArea, field.GetValue(template));
            }
        }
        AccessTools.Field(areaType, "grabAreaTransform")?.SetValue(handleArea, steering.transform);
        // Clearing first makes the new steering trigger the list's only grab area.
        list.Clear();
        list.Add(handleArea);
    }

    /// <summary>
    /// Runs before any new collider is added, so only the prefab's original solid colliders are
    /// switched off; its triggers stay on unless they are tagged "Cart".
    /// </summary>
    private static void DisableOriginalSolidColliders(GameObject prefab)
    {
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            if (collider != null && !collider.isTrigger) collider.enabled = false;
        }
    }

    private static void DisableOriginalCartTriggers(GameObject prefab)
    {
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            if (collider != null && collider.isTrigger && collider.CompareTag("Cart")) collider.enabled = false;
        }
    }

    /// <summary>
    /// Like Rod, but placed with an explicit position, scale and Euler rotation in degrees; its
    /// collider is also removed at once.
    /// </summary>
    private static GameObject Part(string name, PrimitiveType primitive, Transform parent, Vector3 position, Vector3 scale, Vector3 rotation, Material material)
    {
        var part = GameObject.CreatePrimitive(primitive);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        part.transform.localRotation = Quaternion.Euler(rotation);
        var renderer = part.GetComponent<Renderer>();
        if (renderer != null) renderer.sharedMaterial = material;
        var collider = part.GetComponent<Collider>();
        if (collider != null) Object.DestroyImmediate(collider);
        return part;
    }

    /// <summary>
    /// Makes a grabbable collider on the PhysGrabObject layer, tagged and carrying
    /// PhysGrabObjectCollider the same way as the handle collider.
    /// </summary>
    private static BoxCollider ColliderBox(string name, Transform parent, Vector3 center, Vector3 size)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = center;
        child.layer = LayerMask.NameToLayer("PhysGrabObject");
        child.tag = "Phys Grab Object";
        var box = child.AddComponent<BoxCollider>();
        box.size = size;
        child.AddComponent<PhysGrabObjectCollider>();
        return box;
    }

    private static GameObject PassiveColliderObject(string name, Transform parent, Vector3 center)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = center;
        child.layer = 0;
        return child;
    }

    /// <summary>
    /// Uses the PhysGrabObject layer when that layer name exists; when NameToLayer returns -1, it
    /// falls back to layer 0.
    /// </summary>
    private static GameObject SupportColliderObject(string name, Transform parent, Vector3 center)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = center;
        int solidLayer = LayerMask.NameToLayer("PhysGrabObject");
        child.layer = solidLayer >= 0 ? solidLayer : 0;
        return child;
    }

    private static void PassiveBox(string name, Transform parent, Vector3 center, Vector3 size)
    {
        var box = PassiveColliderObject(name, parent, center).AddComponent<BoxCollider>();
        box.size = size;
        box.material = BasketPhysics();
    }

    /// <summary>
    /// With zero friction and Minimum combine, any contact with another surface also has zero
    /// friction and no bounce, whatever that surface's own values are.
    /// </summary>
    private static PhysicMaterial BasketPhysics()
    {
        if (_basketPhysics != null) return _basketPhysics;
        _basketPhysics = new PhysicMaterial("SHOPPING C.A.R.T. Slick Basket")
        {
            dynamicFriction = 0f, staticFriction = 0f, bounciness = 0f,
            frictionCombine = PhysicMaterialCombine.Minimum, bounceCombine = PhysicMaterialCombine.Minimum
        };
        // Kept across scene loads so the cached reference stays valid for carts built later.
        Object.DontDestroyOnLoad(_basketPhysics);
        return _basketPhysics;
    }

    /// <summary>
    /// Returns the collider so AddWheelColliders can pass it to the pass-through component.
    /// </summary>
    private static SphereCollider PassiveSphere(string name, Transform parent, Vector3 center, float radius)
    {
        var sphere = SupportColliderObject(name, parent, center).AddComponent<SphereCollider>();
        sphere.radius = radius;
        sphere.material = SmoothPhysics();
        return sphere;
    }

    private static void PassiveCapsule(string name, Transform parent, Vector3 center, float radius, float height)
    {
        var capsule = SupportColliderObject(name, parent, center).AddComponent<CapsuleCollider>();
        capsule.direction = 2;
        capsule.radius = radius;
        capsule.height = height;
        capsule.material = SmoothPhysics();
    }

    /// <summary>
    /// Low friction with Minimum combine means contacts use at most 0.14 dynamic and 0.18 static
    /// friction.
    /// </summary>
    private static PhysicMaterial SmoothPhysics()
    {
        if (_smoothPhysics != null) return _smoothPhysics;
        _smoothPhysics = new PhysicMaterial("SHOPPING C.A.R.T. Smooth Underside")
        {
            dynamicFriction = 0.14f, staticFriction = 0.18f, bounciness = 0f,
            frictionCombine = PhysicMaterialCombine.Minimum, bounceCombine = PhysicMaterialCombine.Minimum
        };
        Object.DontDestroyOnLoad(_smoothPhysics);
        return _smoothPhysics;
    }

    /// <summary>
    /// Tries the built-in Standard shader first, then URP Lit, then the fallback material's shader.
    /// If all three fail it throws, and Build stops before changing the prefab.
    /// </summary>
    private static void EnsureMaterials(Material fallback)
    {
        if (_metal != null) return;
        var shader = Shader.Find("Standard") ?? Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null && fallback != null) shader = fallback.shader;
        if (shader == null) throw new InvalidOperationException("No compatible cart shader was found.");
        _metal = Material(shader, "Polished Silver Chrome", new Color(0.80f, 0.83f, 0.87f), 0.66f, 0.99f);
        _darkMetal = Material(shader, "Brushed Silver Chrome", new Color(0.69f, 0.72f, 0.76f), 0.62f, 0.94f);
        _rubber = Material(shader, "Caster Rubber", new Color(0.018f, 0.021f, 0.024f), 0.05f, 0.18f);
        _handle = Material(shader, "Handle Red", new Color(0.72f, 0.045f, 0.025f), 0.08f, 0.28f);
        _screen = Material(shader, "Price Screen", new Color(0.012f, 0.025f, 0.055f), 0.1f, 0.52f);
        _hoverBlue = Material(shader, "Hoverboard Blue", new Color(0.025f, 0.16f, 0.48f), 0.72f, 0.95f);
        _hoverGlow = Material(shader, "Hoverboard Cyan Glow", new Color(0.020f, 0.42f, 1.00f), 0.18f, 0.92f);
        // Emission is enabled only on shaders that expose _EmissionColor, giving the screen and
        // metals a faint self-glow.
        if (_screen.HasProperty("_EmissionColor"))
        {
            _screen.EnableKeyword("_EMISSION");
            _screen.SetColor("_EmissionColor", new Color(0.010f, 0.035f, 0.110f));
        }
        if (_metal.HasProperty("_EmissionColor"))
        {
            _metal.EnableKeyword("_EMISSION");
            _metal.SetColor("_EmissionColor", new Color(0.025f, 0.028f, 0.034f));
        }
        if (_darkMetal.HasProperty("_EmissionColor"))
        {
            _darkMetal.EnableKeyword("_EMISSION");
            _darkMetal.SetColor("_EmissionColor", new Color(0.018f, 0.020f, 0.025f));
        }
        if (_hoverBlue.HasProperty("_EmissionColor"))
        {
            _hoverBlue.EnableKeyword("_EMISSION");
            _hoverBlue.SetColor("_EmissionColor", new Color(0.015f, 0.10f, 0.42f));
        }
        if (_hoverGlow.HasProperty("_EmissionColor"))
        {
            _hoverGlow.EnableKeyword("_EMISSION");
            _hoverGlow.SetColor("_EmissionColor", new Color(0.030f, 0.650f, 2.50f));
        }
    }

    /// <summary>
    /// Sets both the built-in and the URP property names where the shader has them, so one helper
    /// works with either shader found above. The material is kept across scene loads.
    /// </summary>
    private static Material Material(Shader shader, string name, Color color, float metallic, float smoothness)
    {
        var material = new Material(shader) { name = "SHOPPING C.A.R.T. " + name };
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
        if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", new Color(0.98f, 0.99f, 1f));
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
        if (material.HasProperty("_GlossyReflections")) material.SetFloat("_GlossyReflections", 1f);
        Object.DontDestroyOnLoad(material);
        return material;
    }
}
