// Plays BepInEx's and R.E.P.O.'s part: loads the shop, loads the plug-in, enters the shop with the run's currency
// (first argument, in thousands), puts one shop item per further argument (its value) in the cart and prints its rear display.
using System;
using ShopCartMod;
using UnityEngine;
using Object = UnityEngine.Object;

ShopLevel.Load();
GameObject manager = new("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
manager.AddComponent<ShopCartPlugin>();
ShopLevel.Currency = args.Length > 0 ? int.Parse(args[0]) : 0;
ShopLevel.InShop = true;
PlayerLoop.Run(3f);

PhysGrabCart cart = Object.FindObjectOfType<PhysGrabCart>();
if (cart == null)
{
    Console.WriteLine("No shop cart was spawned.");
    return 1;
}
Transform model = cart.transform.Find("SHOPPING C.A.R.T. Model");
for (int index = 1; index < args.Length; index++)
{
    int place = index - 1;
    Vector3 local = new(-0.3f + 0.3f * (place % 3), 0.62f + 0.3f * (place / 9), -0.3f + 0.3f * (place / 3 % 3));
    ShopLevel.ShopItem("Shop Item " + index, int.Parse(args[index]), model.TransformPoint(local));
}
PlayerLoop.Run(0.5f);
Console.WriteLine("Rear display of the SHOPPING C.A.R.T.:");
Console.WriteLine(cart.valueScreen.displayText.text);
return 0;
