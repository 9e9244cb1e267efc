using System;
using System.Collections.Generic;
using Mirror;
using RootMotion.Dynamics;
using UnityEngine;

namespace Host
{
    // The items a pawn carries: prop prefabs (a networked body the hands and the inventory take), the potions
    // with their effects, a consumable, and the hub's item stands that hand them out (InteractableGetItem)
    // and a pedestal that puts one out (InteractableSpawnItem).
    public static class Items
    {
        // The hub's stands: one a prefab, in rows (in the pawn systems' region, GameScene.cs).
        public static readonly Vector3 FirstStand = new Vector3(-11f, 0f, -20f);
        public const float StandSpacing = 1.4f;
        public const float RowSpacing = 2.5f;
        public const int StandsInRow = 11;

        // The item prefabs of the game scene last built, in the order of the hub's stands.
        public static List<GameObject> Prefabs { get; private set; }

        public static GameObject Get(string name) => Prefabs.Find(p => p.name == name);

        private static List<GameObject> CreatePrefabs()
        {
            return new List<GameObject>
            {
                Potion("Cooldown", "PotionEffectCDR", ("additiveCdrMultiplier", 0.2f)),
                Potion("DoubleJump", "PotionEffectDoubleJump", ("additiveExtraAirJumps", 1)),
                Potion("Hp", "PotionEffectHp", ("healAmount", 30)),
                Potion("Light", "PotionEffectLight", ("lightIntensity", 1.5f), ("lightRange", 6f)),
                Potion("MaxHp", "PotionEffectMaxHp", ("maxHpAmount", 25)),
                RandomStatusPotion(),
                Potion("Stamina", "PotionEffectStamina", ("maxStaminaAmount", 25f), ("additiveRegenAmount", 5f)),
                Potion("Invisibility", "PotionEffectStatus", ("status", Statuses.Get("StatusInvisibiliySO")), ("customDuration", 10f)),
                RevivePotion(),
                Consumable("Bread", "PotionEffectHp", ("healAmount", 10)),
                StatusPotion("Bounce", "StatusDoubleJumpSO"),
                StatusPotion("Volatility", "StatusExplodeSO"),
                StatusPotion("Flight", "StatusFlyingSO"),
                StatusPotion("Nerdiness", "StatusNerdySO"),
                StatusPotion("Polymorph", "StatusPolymorphSO"),
                StatusPotion("Silence", "StatusSilencedSO"),
            };
        }

        // Where the stand of an item (by its index) stands: in rows of StandsInRow, each row behind the one before.
        public static Vector3 StandPosition(int index) => FirstStand + new Vector3(index % StandsInRow * StandSpacing, 0f, index / StandsInRow * -RowSpacing);

        // A prop any hand or inventory slot takes: a small prop body, the puppet prop the hand muscle holds, and
        // its name in the item data.
        public static GameObject Prop(string name, string script, string itemKey)
        {
            GameObject prefab = Build.Prefab(name);
            Props.Body(prefab, new Vector3(0.2f, 0.3f, 0.2f), 0.5f);
            Build.Add<PuppetMasterProp>(prefab).meshRoot = Build.Object("Mesh", prefab).transform;
            Component prop = Build.Script(prefab, script);
            Build.Set(prop, "itemData", ItemData(itemKey));
            Build.Set(prop, "interactStr", itemKey);
            return prefab;
        }

        private static object ItemData(string key)
        {
            object data = Activator.CreateInstance(Build.ScriptType("ItemData"));
            Build.Set(data, "localisationKey", key);
            return data;
        }

        // A potion: drunk with Use while held, its effect (on its own child object) comes after the casting time
        // and leaves the bottle empty. The glass breaks on a hard knock.
        private static GameObject Potion(string name, string effectScript, params (string field, object value)[] settings)
        {
            GameObject prefab = Prop("Potion" + name, "NetworkPuppetPropPotion", "ITEM_POTION_" + name.ToUpperInvariant());
            Component potion = Build.Script(prefab, "NetworkPuppetPropPotion");
            Component effect = Build.Script(Build.Object("Effect", prefab), effectScript);
            foreach ((string field, object value) in settings)
            {
                Build.Set(effect, field, value);
            }
            Build.Set(potion, "potionEffect", effect);
            Build.Set(potion, "emptyPotionData", ItemData("ITEM_POTION_EMPTY"));
            Build.Set(potion, "liquidRenderer", Build.Add<MeshRenderer>(Build.Object("Liquid", prefab)));
            Build.Set(potion, "emptyDropsVfx", Build.Add<ParticleSystem>(Build.Object("EmptyDrops", prefab)));
            Build.Set(potion, "emptyBottlePurchasePrice", 5);
            Build.Set(potion, "purchasePrice", 40);
            Build.Script(prefab, "NetworkPhysicsPropDestroy");
            return prefab;
        }

        // A potion of life: it heals who drinks it, and smashed while full it leaves a splash that revives the
        // dead it touches.
        private static GameObject RevivePotion()
        {
            GameObject splash = World.SphereTrigger("ReviveSplash", 1.5f, "HitboxRevive", out _, 0.5f);

            GameObject prefab = Potion("Revive", "PotionEffectHp", ("healAmount", 50));
            Build.Set(Build.Script(prefab, "NetworkPuppetPropPotion"), "destroyExtinguisherPrefab", splash);
            return prefab;
        }

        // A potion that gives its status for the status's own time.
        private static GameObject StatusPotion(string name, string status) => Potion(name, "PotionEffectStatus", ("status", Statuses.Get(status)));

        // A potion of chance: one of several statuses, by weight.
        private static GameObject RandomStatusPotion()
        {
            GameObject prefab = Potion("RandomStatus", "PotionEffectRandomStatus");
            Component effect = Build.Script(prefab.transform.Find("Effect").gameObject, "PotionEffectRandomStatus");
            foreach (string status in new[] { "StatusDrunkSO", "StatusShrunkSO", "StatusLevitateSO", "StatusStrengthSO", "StatusFierySpeedSO" })
            {
                Build.Append(effect, "statusEntries", ("status", Statuses.Get(status)), ("weight", 0.2f));
            }
            return prefab;
        }

        // Food: eaten with Use while held, gone once its effect applies.
        private static GameObject Consumable(string name, string effectScript, params (string field, object value)[] settings)
        {
            GameObject prefab = Prop(name, "NetworkPuppetProp", "ITEM_" + name.ToUpperInvariant());
            Component consumable = Build.Script(prefab, "PropConsumable");
            Component effect = Build.Script(Build.Object("Effect", prefab), effectScript);
            foreach ((string field, object value) in settings)
            {
                Build.Set(effect, field, value);
            }
            Build.Set(consumable, "applyEffect", effect);
            return prefab;
        }

        // The network manager spawns and restores the items by their asset id.
        public static void Register(NetworkManager networkManager)
        {
            Prefabs = CreatePrefabs();
            networkManager.spawnPrefabs.AddRange(Prefabs);
        }

        // The hub's row of item stands, each handing out its item to whoever interacts with it (the food
        // stand has a stock, refilled each round, shown by its loaves), and at the row's end a pedestal that
        // puts out a potion once a round.
        public static void Hub(GameObject hub)
        {
            for (int i = 0; i < Prefabs.Count; i++)
            {
                GameObject stand = Stand(Prefabs[i].name + "Stand", hub, StandPosition(i));
                Component getItem = Build.Script(stand, "InteractableGetItem");
                Build.Set(getItem, "networkPuppetProp", Prefabs[i]);
                if (Prefabs[i].name == "Bread")
                {
                    Build.Set(getItem, "hasStock", true);
                    Build.Set(getItem, "maxStock", 3);
                    Build.Set(getItem, "restockOnRoundEnd", true);
                    Build.SetList(getItem, "stockProgressObjects", Build.Object("Loaf1", stand), Build.Object("Loaf2", stand), Build.Object("Loaf3", stand));
                }
            }

            GameObject pedestal = Stand("Pedestal", hub, StandPosition(Prefabs.Count));
            Component spawnItem = Build.Script(pedestal, "InteractableSpawnItem");
            Build.Set(spawnItem, "networkPrefab", Get("PotionHp"));
            Build.Set(spawnItem, "spawnTransform", Build.Object("SpawnPoint", pedestal, new Vector3(0f, 1.7f, 0f)).transform);
            Build.Set(spawnItem, "activeHolderObj", Build.Object("Lit", pedestal));
            Build.Set(spawnItem, "deactiveHolderObj", Build.Object("Unlit", pedestal));
            Build.Set(spawnItem, "tryActivateOnRoundFinish", true);
        }

        private static GameObject Stand(string name, GameObject parent, Vector3 position)
        {
            GameObject stand = Build.Object(name, parent, position);
            stand.layer = World.PropLayer;
            Build.Add<NetworkIdentity>(stand);
            BoxCollider box = Build.Add<BoxCollider>(stand);
            box.size = new Vector3(0.5f, 1.5f, 0.5f);
            box.center = new Vector3(0f, 0.75f, 0f);
            return stand;
        }
    }
}
