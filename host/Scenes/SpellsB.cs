using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;

namespace Host
{
    // The wand's second half of spells: those aimed at a pawn, an NPC or a prop (protection, lock, shrink, fishify,
    // anti-gravity, mimic ally, swap and trade, heal fly, revive, graffiti), those on the caster (speed, burn,
    // blink, updraft, light, astral eye) and those that show the way (detection, guidance), with what they spawn.
    // Their status effects are the ones in the player pawn's status library.
    public static partial class Spells
    {
        private static LayerMask Walls => LayerMask.GetMask("Obstacles") | 1 << GameScene.GroundLayer;
        private static LayerMask Targets => LayerMask.GetMask("Default", "Prop", "Entity", "Ragdoll");
        private static LayerMask Pawns => LayerMask.GetMask("Entity");

        private static void AddSecondHalf(GameObject wand, List<Component> spells)
        {
            Aimed(Add(wand, spells, "ProtectionSpell", "SPELL_BAS_PROTECTION", null), "protectionLayer", Pawns, ("protectionStatus", Status("StatusProtectionSO")));
            Aimed(Add(wand, spells, "LockSpell", "SPELL_BAS_LOCK", null), "lockableLayer", Targets, ("statusLockedSO", Status("StatusLockedSO")), ("lockVFX", Effect("LockVfx")));
            Aimed(Add(wand, spells, "ShrinkSpell", "SPELL_BAS_SHRINK", null), "targetLayer", Targets, ("pawnShrinkStatusSO", Status("StatusShrunkSO")),
                ("objectShrunkTag", ZALVIFEN.TagReferences.ShrunkTag), ("shrinkVFX", Effect("ShrinkVfx", true)));
            Aimed(Add(wand, spells, "FishifySpell", "SPELL_ARC_FISHIFY", null, ("cooldown", 3f)), "fishableLayer", Targets, ("fishifyStatusSO", Status("FishifySO")),
                ("fishPrefabs", new[] { Fish("Fish", false).GetComponent<NetworkIdentity>() }), ("playerFishObj", Fish("PlayerFish", true)), ("npcFishObj", Fish("NpcFish", false)));
            Aimed(Add(wand, spells, "AntiGravitySpell", "SPELL_ARC_ANTI_GRAVITY", null, ("charges", 2), ("chargesRegenPerInterval", 1), ("chargeRegenInterval", 10f)), "targetLayer", Targets);
            Aimed(Add(wand, spells, "MimicAllySpell", "SPELL_ARC_MIMIC_ALLY", null, ("cooldown", 3f)), "targetLayer", Pawns, ("mimicPropPrefab", AllyMimic()));
            Component swap = Aimed(Add(wand, spells, "SwapSpell", "SPELL_ARC_SWAP", null, ("charges", 1), ("chargesRegenPerInterval", 1), ("chargeRegenInterval", 5f)), "swappableLayer", Targets);
            Aimed(Add(wand, spells, "TradeSpell", "SPELL_ARC_TRADE_1", null), "tradeableLayer", Targets, ("parentSpell", swap));
            Aimed(Add(wand, spells, "HealFlySpell", "SPELL_BAS_HEAL_FLY", null), "healLayer", Pawns,
                ("flySpeedCurve", AnimationCurve.Constant(0f, 1f, 3f)), ("healDistance", 2.5f));
            Component revive = Aimed(Add(wand, spells, "ReviveSpell", "SPELL_ARC_REVIVE", null), "targetLayer", Targets,
                ("_commandKeys", new[] { "SPELL_ARC_REVIVE_CHANT_1", "SPELL_ARC_REVIVE_CHANT_2", "SPELL_ARC_REVIVE_CHANT_3" }), ("promptTextPrefab", RevivePrompt()));
            Build.Set(revive, "totalWords", 6);
            Build.Set(revive, "requiredCorrectWords", 4);
            Component graffiti = Add(wand, spells, "LesserGraffitiSpell", "SPELL_BAS_LESSER_GRAFFITI", null);
            Build.Set(graffiti, "targetLayers", (LayerMask)(Walls | LayerMask.GetMask("Default", "Prop")));
            Build.Set(graffiti, "graffitiPrefabs", new[] { Graffiti() });

            Build.Set(Add(wand, spells, "SpeedSpell", "SPELL_BAS_SPEED", null, ("cooldown", 5f)), "fierySpeedStatus", Status("StatusFierySpeedSO"));
            Component burn = Add(wand, spells, "FireSelfSpell", "SPELL_BAS_FIRE_SELF", null);
            Build.Set(burn, "hitboxPrefab", Hitbox("FireHitbox", 1.2f));
            Build.Set(burn, "tickVFX", Effect("FireTickVfx"));
            Build.Set(burn, "durationVFX", Effect("FireVfx"));
            Component blink = Add(wand, spells, "BlinkSpell", "SPELL_BAS_BLINK", null);
            Build.Set(blink, "wallLayer", Walls);
            Build.Set(blink, "playerLayer", (LayerMask)LayerMask.GetMask("Entity"));
            // Its lift, its barked jump and its push while rising are sized for the pawn's mass of 1: what its defaults
            // (750, 500, 200) give a pawn of 50, the lift its 15 m/s cap.
            Component updraft = Add(wand, spells, "UpdraftSpell", "SPELL_BAS_UPDOG", null, ("cooldown", 6f));
            Build.Set(updraft, "vfxPrefab", Effect("UpdraftVfx"));
            Build.Set(updraft, "initialUpwardForce", 15f);
            Build.Set(updraft, "jumpImpulse", 10f);
            Build.Set(updraft, "continuousUpwardForce", 4f);
            Build.Set(Add(wand, spells, "IlluminationSpell", "SPELL_BAS_ILLUMINATION", null), "spellLight", Build.Add<Light>(Build.Object("SpellLight", wand, new Vector3(0f, 0f, 0.3f))));
            Component astralEye = Add(wand, spells, "AstralEyeSpell", "SPELL_ARC_ASTRAL_EYE", null, ("cooldown", 8f));
            Build.Set(astralEye, "astralEyeRenderFeature", Build.Asset("RenderObjectsToTextureFeature", "AstralEyeFeature"));
            Build.Set(astralEye, "fullScreenMaterial", new Material(Shader.Find("AstralEye")));
            Build.Set(astralEye, "activeVfxPrefab", Effect("AstralEyeVfx"));
            Build.Set(astralEye, "astralEyeSfx", FMODUnity.EventReference.Find("event:/Spells/AstralEye"));
            Build.Set(astralEye, "snapshotEvent", FMODUnity.EventReference.Find("snapshot:/AstralEye"));

            Build.Set(Add(wand, spells, "DetectionSpell", "SPELL_BAS_DETECTION", null), "indicatorPrefab", Effect("DetectionIndicator"));
            Build.Set(Add(wand, spells, "GuidanceSpell", "SPELL_BAS_GUIDANCE", null), "lineRenderer", Build.Add<LineRenderer>(wand));

            Component mine = Add(wand, spells, "MineSpell", "SPELL_BAS_MINE", null);
            Build.Set(mine, "minePrefab", Mine().GetComponent<NetworkIdentity>());
            Build.Set(mine, "explosionPrefab", Hitbox("MineExplosion", 2.5f, 30, 60f).GetComponent<NetworkIdentity>());
            Build.Set(mine, "staticLayers", (LayerMask)(Walls | LayerMask.GetMask("Default")));
            Build.Set(mine, "propLayers", (LayerMask)LayerMask.GetMask("Prop"));
        }

        // A spell aimed along the caster's look: what it may target, stopped by walls, and its fizzle.
        private static Component Aimed(Component spell, string targetField, LayerMask targets, params (string field, object value)[] fields)
        {
            Build.Set(spell, targetField, targets);
            Build.Set(spell, "wallLayer", Walls);
            if (spell != null && spell.GetType().GetField("fizzleVFX", Flags) != null)
            {
                Build.Set(spell, "fizzleVFX", Effect("FizzleVfx"));
            }
            foreach ((string field, object value) in fields)
            {
                Build.Set(spell, field, value);
            }
            return spell;
        }

        // The status asset of that class in the player pawn's library (statuses are sent by their index there).
        private static ScriptableObject Status(string typeName) => Statuses.Get(typeName);

        // A blank effect; one sent to the clients by its id is listed by the scene's VfxManager.
        private static GameObject Effect(string name, bool byId = false)
        {
            GameObject prefab = Vfx(name);
            Component manager = byId ? (Component)Object.FindFirstObjectByType(Build.ScriptType("VfxManager")) : null;
            System.Reflection.FieldInfo list = manager?.GetType().GetField("vfxById");
            if (list != null)
            {
                var known = new List<GameObject>((GameObject[])list.GetValue(manager) ?? new GameObject[0]) { prefab };
                list.SetValue(manager, known.ToArray());
            }
            return prefab;
        }

        // A short-lived sphere that hurts and pushes what it meets.
        private static GameObject Hitbox(string name, float radius, int damage = 15, float push = 5f)
        {
            GameObject prefab = World.SphereTrigger(name, radius, "HitboxHit", out Component hitbox, 0.2f);
            Build.Set(hitbox, "damage", damage);
            Build.Set(hitbox, "pushForce", push);
            return Network(prefab);
        }

        // A mine: a trigger that arms after a moment and blows up what walks into it.
        private static GameObject Mine()
        {
            return Network(World.SphereTrigger("Mine", 0.4f, "MineTrigger", out _));
        }

        // A fish that flops about on its own, or (the player's) that the fishified pawn steers; its mesh squashes
        // as it jumps and lands.
        private static GameObject Fish(string name, bool steered)
        {
            GameObject prefab = Build.Prefab(name);
            Props.Body(prefab, new Vector3(0.2f, 0.2f, 0.5f));
            Transform mesh = Build.Object("Mesh", prefab).transform;
            var movers = new List<Component> { Build.Script(prefab, "FishMover") };
            if (steered)
            {
                movers.Add(Build.Script(prefab, "PlayerFishMove"));
            }
            foreach (string anim in new[] { "jumpAnim", "landAnim" })
            {
                Component squash = Build.Script(Build.Object(anim, prefab), "TransformScaleAnimation");
                Build.Set(squash, "target", mesh);
                foreach (Component mover in movers)
                {
                    Build.Set(mover, anim, squash);
                    Build.Set(mover, "groundLayer", (LayerMask)(1 << GameScene.GroundLayer | 1));
                }
            }
            return Network(prefab);
        }

        // The mimic that disguises an ally as a conjured barrel, taken away again when the disguise ends.
        private static GameObject AllyMimic()
        {
            GameObject barrel = Build.Prefab("MimicBarrel");
            Props.Body(barrel, new Vector3(0.6f, 0.9f, 0.6f), 5f);
            Build.Script(barrel, "TaggableObject");
            GameObject prefab = Build.Prefab("AllyMimic");
            Build.Add<NetworkIdentity>(prefab);
            Component mimic = Build.Script(prefab, "MimicProp");
            Build.Set(mimic, "followTransform", Build.Script(prefab, "FollowTransformSmooth"));
            Build.Set(mimic, "mimicableProps", new[] { Network(barrel) });
            Build.Set(mimic, "onlyDestroyValuableObject", false);
            return Network(prefab);
        }

        private static NetworkIdentity Graffiti()
        {
            GameObject prefab = Build.Prefab("Graffiti");
            Build.Add<NetworkIdentity>(prefab);
            Build.Script(prefab, "GraffitiObject");
            return Network(prefab).GetComponent<NetworkIdentity>();
        }

        // The word the reviving chant asks for, floating over the body.
        private static TMP_Text RevivePrompt()
        {
            GameObject prefab = Build.Prefab("RevivePrompt");
            return Build.Add<TextMeshPro>(prefab);
        }
    }
}
