using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mirror;
using RootMotion.Dynamics;
using UnityEngine.Animations.Rigging;
using Utilities;
using UnityEngine;

namespace Host
{
    // The hub's economy, as the game scene holds it: the valuables' settings, the shop with its listings,
    // sell and restock counters, the basement the ingredients are stashed in, the tracker of items lost in
    // the dungeon; and the prefabs they spawn (shop items, gold, valuables, ingredients), registered with
    // the network manager so the server finds them by asset id.
    public static class Economy
    {
        public static readonly Vector3 ShopOrigin = new Vector3(-22f, 0f, -20f);
        public static readonly Vector3 BasementOrigin = new Vector3(-22f, -4f, -27f);
        public static readonly Vector3 DisplayShelfOrigin = new Vector3(-28f, 0f, -26f);
        public static Vector3 MushroomShelf => BasementOrigin + new Vector3(-3f, 0.5f, 0f);
        public static readonly Vector3 LostItemsPoint = new Vector3(-28f, 0.5f, -15f);

        // Where a player stands to face a listing (index; the ingredient's is the last), the sell counter or the
        // restock counter.
        private const float IngredientListingX = -3.5f;
        public static Vector3 ListingStand(int index) => ShopOrigin + new Vector3(index < 3 ? index - 1f : IngredientListingX, 0f, 0f);
        public static Vector3 SellStand => ShopOrigin + new Vector3(2.5f, 0f, 0f);
        public static Vector3 RestockStand => ShopOrigin + new Vector3(-2.5f, 0f, 0f);

        // The free end of the counter, where something can be laid before the player.
        public static Vector3 CounterEnd => ShopOrigin + new Vector3(3.75f, 1.2f, 1.5f);
        public static Vector3 CounterEndStand => ShopOrigin + new Vector3(3.75f, 0f, 0f);

        public static GameObject GoldPrefab { get; private set; }
        public static GameObject ValuablePrefab { get; private set; }
        public static GameObject StatuePrefab { get; private set; }
        public static GameObject ChalicePrefab { get; private set; }
        public static GameObject IngredientPrefab { get; private set; }
        public static GameObject[] ShopItemPrefabs { get; private set; }
        public static GameObject BasementHatch { get; private set; }

        private static readonly List<GameObject> _prefabs = new List<GameObject>();

        // Before the game manager's own references are filled in.
        public static void Create(Component gameManager)
        {
            _prefabs.Clear();
            GoldPrefab = Gold("Gold", 5);
            ValuablePrefab = Defaceable(Prop("Vase", 0, 40), true);
            StatuePrefab = PhysicsObject("Statue", new Vector3(0.3f, 0.6f, 0.3f));
            Build.Set(Build.Script(StatuePrefab, "ValuableObject"), "value", 60);
            Defaceable(StatuePrefab, false);
            ChalicePrefab = Defaceable(Prop("Chalice", 0, 120), true);
            IngredientPrefab = Ingredient("Mushroom");

            Component valuables = Build.Script(Build.Object("ValuableObjectManager"), "ValuableObjectManager");
            Build.Set(valuables, "defaultVisualizeVfx", Spells.Vfx("ValueSparkle"));
            Build.Append(valuables, "scoreConfig", ("scoreThreshold", 30), ("color", Color.yellow), ("vfxPrefab", Spells.Vfx("HighValueSparkle")));
            Build.Append(valuables, "scoreConfig", ("scoreThreshold", 0), ("color", Color.white), ("vfxPrefab", Spells.Vfx("LowValueSparkle")));

            DisplayShelf();

            Component tracker = Build.Script(Build.Object("LostItemsTracker"), "LostItemsTracker");
            Build.Set(tracker, "droppedItemsSpawnPosition", Build.Object("DroppedItemsSpawn", tracker.gameObject, LostItemsPoint).transform);
            Build.Set(gameManager, "lostItemsTracker", tracker);
            Build.Set(gameManager, "hubBasementController", Basement());
        }

        // The pawn's task scroll; and its sight, which props do not block (valuables are seen through one another).
        public static void PawnParts(GameObject pawn)
        {
            Tasks.Scroll(pawn);
            Component moveJump = pawn.GetComponentInChildren(Build.ScriptType("ControllerStateMoveJump"), true);
            object vision = moveJump?.GetType().GetField("_visionSettings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(moveJump);
            Build.Set(vision, "lineOfSightExcludeMask", (LayerMask)((1 << 9) | (1 << World.PropLayer)));
        }

        // The prefabs the server spawns by asset id.
        public static void Register(Component networkManager)
        {
            if (networkManager is NetworkManager manager)
            {
                manager.spawnPrefabs.AddRange(_prefabs);
            }
        }

        // After the spells: the shop sells the spells' wand (Spells.WandPrefab) among its utilities and the
        // mushroom at the counter's far end, its listings standing their items on end (a wand upright, in sight
        // over the counter).
        public static void Shop()
        {
            ShopItemPrefabs = new[] { Prop("Lantern", 2, 10), Prop("Rope", 3, 10), Spells.WandPrefab };
            Build.Set(Spells.WandPrefab.GetComponent(Build.ScriptType("NetworkPuppetProp")), "purchasePrice", 5);
            GameObject shop = Build.Object("Shop", null, ShopOrigin);
            Build.Add<NetworkIdentity>(shop);
            Component script = Build.Script(shop, "Shop");
            World.Box(Build.Object("Counter", shop, new Vector3(0f, 0.5f, 1.5f)), new Vector3(8.5f, 1f, 1f), false);

            var listings = new List<Component>();
            foreach (float x in new[] { -1f, 0f, 1f, IngredientListingX })
            {
                GameObject listing = Build.Object("Listing" + listings.Count, shop, new Vector3(x, 1.05f, 1.5f));
                listing.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                Component shopListing = Build.Script(listing, "ShopListing");
                GameObject soldOut = Build.Object("SoldOut", listing);
                soldOut.SetActive(false);
                Build.Set(shopListing, "soldOutObj", soldOut);
                listings.Add(shopListing);
            }

            Type sectionType = Build.ScriptType("Shop").GetNestedType("Section");
            object utilities = Activator.CreateInstance(sectionType);
            Build.Set(utilities, "listings", listings.Take(3).ToList());
            foreach (GameObject item in ShopItemPrefabs)
            {
                Build.Append(utilities, "propPool", ("prop", item), ("weight", 1f));
            }
            Build.Set(script, "utilitiesSection", utilities);
            object ingredients = Activator.CreateInstance(sectionType);
            Build.Set(ingredients, "listings", listings.Skip(3).ToList());
            Build.Append(ingredients, "propPool", ("prop", IngredientPrefab), ("weight", 1f));
            Build.Set(script, "ingredientSection", ingredients);
            object wands = Activator.CreateInstance(sectionType);
            Build.Set(wands, "listings", new object[0]);
            Build.Set(wands, "propPool", new object[0]);
            Build.Set(script, "wandSection", wands);

            Build.Set(script, "sellItemInteractable", Counter("SellCounter", shop, new Vector3(2.5f, 1.2f, 1.5f)));
            Build.Set(script, "restockInteractable", Counter("RestockBell", shop, new Vector3(-2.5f, 1.2f, 1.5f)));
            Build.Set(script, "inputHoldKey", "INPUT_HOLD");
            Build.Set(script, "purchaseTooltipKey", "SHOP_PURCHASE");
            Build.Set(script, "purchaseTooltipFreeKey", "SHOP_PURCHASE_FREE");
            Build.Set(script, "cantPurchaseTooltipKey", "SHOP_CANT_PURCHASE");
            Build.Set(script, "sellNothingTooltipKey", "SHOP_SELL_NOTHING");
            Build.Set(script, "sellTooltipKey", "SHOP_SELL");
            Build.Set(script, "restockTooltipKey", "SHOP_RESTOCK");
        }

        // The hub's display shelf of vases, resting where they stand.
        private static void DisplayShelf()
        {
            GameObject shelf = Build.Object("DisplayShelf", null, DisplayShelfOrigin);
            World.Box(Build.Object("Shelf", shelf, new Vector3(0f, 0.5f, 0f)), new Vector3(3f, 1f, 0.5f), false);
            for (int i = 0; i < 3; i++)
            {
                GameObject vase = UnityEngine.Object.Instantiate(ValuablePrefab, DisplayShelfOrigin + new Vector3(i - 1f, 1.15f, 0f), Quaternion.identity);
                vase.GetComponent<Rigidbody>().isKinematic = true;
            }
        }

        private static Component Counter(string name, GameObject shop, Vector3 localPosition)
        {
            GameObject counter = Build.Object(name, shop, localPosition);
            counter.layer = World.PropLayer;
            World.Box(counter, new Vector3(0.4f, 0.4f, 0.4f), false);
            return Build.Script(counter, "Interactable");
        }

        // The hub's basement under the hub, shut until the hub key is unlocked, with its stash shelves.
        private static Component Basement()
        {
            GameObject basement = Build.Object("Basement", null, BasementOrigin);
            World.Box(Build.Object("Floor", basement, new Vector3(0f, -0.5f, 0f)), new Vector3(10f, 1f, 10f), false).gameObject.layer = GameScene.GroundLayer;
            Component controller = Build.Script(basement, "HubBasementController");
            BasementHatch = Build.Object("Hatch", null, BasementOrigin + new Vector3(0f, 4f, 0f));
            World.Box(BasementHatch, new Vector3(2f, 0.2f, 2f), false);
            Build.SetList(controller, "lockedObjects", BasementHatch);
            Build.SetList(controller, "unlockedObjects", Build.Object("Stairs", basement, new Vector3(0f, 2f, -4f)));
            var shelves = new List<Transform>();
            for (int i = 0; i < 4; i++)
            {
                shelves.Add(Build.Object("StashPoint" + i, basement, new Vector3(i * 1.5f - 2.25f, 0.5f, 4f)).transform);
            }
            Build.Set(controller, "stashPoints", shelves);

            Component room = Build.Script(basement, "BasementRoom");
            Build.Append(room, "ingredientStashPoints", ("ingredientIdentity", IngredientPrefab.GetComponent<NetworkIdentity>()), ("transform", Build.Object("MushroomShelf", basement, MushroomShelf - BasementOrigin).transform));
            Build.Set(room, "defaultIngredientStashPoint", shelves[0]);
            Build.Set(controller, "basementRoom", room);
            return controller;
        }

        // The dungeon's halls: each holds a gold pile, a vase and a statue (the great hall a chalice too), in a voxel
        // out of its doors' swing where it has one (the crossing has none), and a spot where a task scroll may lie with
        // the room tasks it hands out.
        public static void Furnish()
        {
            Vector3[] goods = { new Vector3(0f, 0f, 1f), Vector3.zero, new Vector3(1f, 0f, 0f) };
            Rooms.Spawnable(Rooms.Halls[2], ChalicePrefab, goods[2] + new Vector3(0.25f, 0f, -0.25f));
            for (int i = 0; i < Rooms.Halls.Length; i++)
            {
                GameObject hall = Rooms.Halls[i];
                Rooms.Spawnable(hall, GoldPrefab, goods[i] + new Vector3(0.25f, 0f, 0.25f));
                Rooms.Spawnable(hall, ValuablePrefab, goods[i] + new Vector3(-0.25f, 0f, 0.25f));
                Rooms.Spawnable(hall, StatuePrefab, goods[i] + new Vector3(-0.25f, 0f, -0.25f));
                Component room = hall.GetComponent(Build.ScriptType("GameplayRoom"));
                Component point = Build.Script(Build.Object("TaskPoint", hall, Rooms.Floor(new Vector3(0f, 0f, -0.25f))), "RoomPoint");
                Build.Set(point, "pointType", "Task");
                FieldInfo points = room.GetType().GetField("points", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Build.Set(room, "points", ((IEnumerable)points.GetValue(room)).Cast<object>().Append(point).ToArray());
                Build.Set(hall.GetComponent(Build.ScriptType("RoomData")), "roomTasks", Tasks.Collectables);
            }
        }

        // The catacomb merchant: hidden until a player comes near or a valuable lies before it; it takes the
        // valuable, weighs it and drops a trade item in return.
        public static GameObject Merchant()
        {
            Component machine = Npcs.Npc("CatacombMerchant", "CatacombMerchantStateMachine", out GameObject prefab);
            Build.Set(machine, "viewRootObj", Build.Object("View", prefab));
            Build.Set(machine, "itemSearchOrigin", Build.Object("ItemSearch", prefab, new Vector3(0f, 0.5f, 1.2f)).transform);
            Build.Set(machine, "itemDropTr", Build.Object("ItemDrop", prefab, new Vector3(0f, 1f, 1f)).transform);
            GameObject hand = Build.Object("Hand", prefab, new Vector3(0.3f, 1.2f, 0.6f));
            Build.Set(machine, "pickupAnimatedHandOffset", Build.Object("HandOffset", hand).transform);
            Build.Set(machine, "pickupHandIKTarget", Build.Object("HandTarget", prefab).transform);
            Build.Set(machine, "pickupHandIKTargetRig", Build.Add<TwoBoneIKConstraint>(Build.Object("HandRig", prefab)));
            Build.Set(machine, "hiddenSfxEventPlay", Build.Script(Build.Object("HiddenSfx", prefab), "RandomEventPlaySync"));
            Build.Set(machine, "itemSearchRadius", 1.5f);
            Build.Set(machine, "itemSearchLayerMask", (LayerMask)(1 << World.PropLayer));
            Build.Append(machine, "tradeItems", ("item", ShopItemPrefabs[0].GetComponent<NetworkIdentity>()), ("chance", 0.5f));
            Build.Append(machine, "tradeItems", ("item", GoldPrefab.GetComponent<NetworkIdentity>()), ("chance", 0.5f));
            Npcs.Set(machine, "_idleSettings._appearSettings.durationRange", new RangeFloat(0.5f, 0.5f));
            Npcs.Set(machine, "_idleSettings._searchSettings.durationRange", new RangeFloat(5f, 5f));
            Npcs.Set(machine, "_tradeSettings._evaluateTradeSettings.evaluateTradeRange", new RangeFloat(1f, 1.5f));
            Npcs.Set(machine, "_tradeSettings._tradeAcceptSettings.duration", 1f);
            Npcs.Set(machine, "_tradeSettings._tradeDropItemSettings.duration", 1f);
            Npcs.Set(machine, "_tradeSettings._tradeDropItemSettings.tradeItemDropDuration", 0.5f);
            Npcs.Set(machine, "_tradeSettings._tradeRejectSettings.duration", 1f);
            Npcs.Set(machine, "_tradeSettings._tradeFailSettings.duration", 1f);
            return Npcs.Finish(prefab);
        }

        // A networked physics prop the player can pick up and carry; it has a value and, in the shop, a price.
        public static GameObject Prop(string name, int price, int value)
        {
            GameObject prefab = PhysicsObject(name, new Vector3(0.3f, 0.3f, 0.3f));
            Build.Add<PuppetMasterProp>(prefab);
            Component prop = Build.Script(prefab, "NetworkPuppetProp");
            Build.Set(prop, "networkIdentity", prefab.GetComponent<NetworkIdentity>());
            Build.Set(prop, "purchasePrice", price);
            object itemData = Activator.CreateInstance(Build.ScriptType("ItemData"));
            Build.Set(itemData, "localisationKey", "ITEM_" + name.ToUpperInvariant());
            Build.Set(prop, "itemData", itemData);
            Build.Set(Build.Script(prefab, "ValuableObject"), "value", value);
            Build.Script(prefab, "NetworkPhysicsPropDestroy");
            Build.Script(prefab, "TaggableObject");
            return prefab;
        }

        // A valuable the stream defaces while a round is on, each step of it scoring a fifth of its worth: a vessel
        // it fills (a tenth at a time, until half full; tipped over it pours out), or a surface it soils.
        private static GameObject Defaceable(GameObject prefab, bool vessel)
        {
            Component target = Build.Script(prefab, "DefaceStreamTarget");
            Build.Set(target, "valuable", prefab.GetComponent(Build.ScriptType("ValuableObject")));
            Build.Set(target, "isFillType", vessel);
            if (vessel)
            {
                Build.Set(target, "liquidComponent", Build.Script(Build.Object("Liquid", prefab), "Liquid"));
            }
            return prefab;
        }

        private static GameObject Ingredient(string name)
        {
            GameObject prefab = Prop(name, 1, 5);
            Build.Script(prefab, "PropIngredient");
            return prefab;
        }

        // A pile of coins: interacting with it adds its gold.
        public static GameObject Gold(string name, int amount)
        {
            GameObject prefab = PhysicsObject(name, new Vector3(0.25f, 0.1f, 0.25f));
            Component gold = Build.Script(prefab, "InteractablePropGold");
            Build.Set(gold, "goldAmount", amount);
            Build.Set(gold, "goldTooltipStr", "GOLD_TOOLTIP");
            return prefab;
        }

        private static GameObject PhysicsObject(string name, Vector3 size)
        {
            GameObject prefab = Build.Prefab(name);
            Props.Body(prefab, size);
            _prefabs.Add(prefab);
            return prefab;
        }
    }
}
