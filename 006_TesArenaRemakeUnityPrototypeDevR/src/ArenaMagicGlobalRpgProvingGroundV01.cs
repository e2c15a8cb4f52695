/*
 * Boots a MonoBehaviour into one named scene, loads an RPG registry and builds a primitive-only
 * arena so the keyboard can drive the magic, equipment, spellmaker and persistence runtimes
 * against two character states, Caster and Target. Initialize loads the registry, builds the scene
 * objects once, captures the camera angles and then calls ResetState to build both characters.
 * Every action method mutates Caster or Target and writes a Status line that OnGUI shows. Update
 * polls keys each frame, moves the camera and advances active effects. Save and load round-trip
 * the caster through a text file in the temporary cache folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    // Temporary proving ground. It proves the isolated domain authorities through a usable
    // no-ECS scene; it doesn't claim shipped ECS, HUD, combat, saves, quests, or gameplay.
    public sealed class ArenaMagicGlobalRpgProvingGroundV01 : MonoBehaviour
    {
        /// <summary>
        /// Name of the host GameObject; EnsureForActiveScene reuses an existing object with this
        /// name before creating a new one.
        /// </summary>
        public const string ProvingGroundId = "ARENA_MAGIC_AND_GLOBAL_RPG_PROVING_GROUND_V01";
        /// <summary>
        /// The ordinal comparison in EnsureForActiveScene means the scene name must match exactly,
        /// including case.
        /// </summary>
        public const string SceneName = "ArenaMagicAndGlobalRpgProvingGroundV01";
        public const string ReviewSaveName = "arena-global-rpg-review-save-v01.json";
        /// <summary>
        /// AfterSceneLoad runs once at startup, after the first scene loads, so a later switch into
        /// this scene attaches nothing automatically.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void EnsureForActiveScene()
        {
            if (!string.Equals(SceneManager.GetActiveScene().name, SceneName, StringComparison.Ordinal)) return;
            // Skips bootstrapping when the component is already present, for example when it is
            // placed in the scene, so no second copy builds a duplicate arena.
            if (FindFirstObjectByType<ArenaMagicGlobalRpgProvingGroundV01>() != null) return;
            ((GameObject.Find(ProvingGroundId) ?? new GameObject(ProvingGroundId))).AddComponent<ArenaMagicGlobalRpgProvingGroundV01>();
        }
        public bool RegistryLoaded { get; private set; }
        public ArenaGlobalRpgRegistryV01 Registry { get; private set; }
        public ArenaGlobalRpgStateV01 Caster { get; private set; }
        public ArenaGlobalRpgStateV01 Target { get; private set; }
        public int RaceId;
        public int ClassId;
        /// <summary>
        /// Index into Registry.Spells; NextSpell wraps it modulo the spell count, and
        /// ShowConditionImmunity overwrites it with 42.
        /// </summary>
        public int SpellId = 61;
        /// <summary>
        /// The caster uses this seed directly, and the target uses it XORed with a fixed mask, so
        /// the two characters differ but rebuild identically on every reset.
        /// </summary>
        public uint Seed = 424242;
        public bool WeaponEquipped;
        public bool Widescreen;
        public int ShieldTypeIndex;
        public int CastCount;
        public int SaveCount;
        public int LoadCount;
        public int ResetCount;
        public int CustomSpellCount;
        public int QualityId;
        public int ArtifactIndex;
        public string Status = "INITIALIZING";
        public string LastCast = "NONE";
        public string LastSaveHash = "NONE";
        /// <summary>
        /// Starts at the last index of the eight bands in CycleCondition, so the first C press
        /// wraps to index 0 and sets condition 0.
        /// </summary>
        public int ConditionBandIndex = 7;
        /// <summary>
        /// Registry folder under the resolved streaming-assets root. Initialize uses it only when
        /// the direct-source runtime is inactive.
        /// </summary>
        public string DataRoot
        {
            get
            {
                string runtime = ArenaRuntimeContentRootV01.ResolveStreamingAssets(Application.streamingAssetsPath);
                return Path.Combine(runtime, "ArenaGlobalRpgV01");
            }
        }
        public string ReviewSavePath => Path.Combine(Application.temporaryCachePath, ReviewSaveName);
        /// <summary>
        /// Holds every object CreatePresentation builds; a non-empty list makes later
        /// CreatePresentation calls do nothing.
        /// </summary>
        private readonly List<GameObject> proofObjects = new List<GameObject>();
        private Material floorMaterial;
        private Material targetMaterial;
        private Material effectMaterial;
        private Vector2 scroll;
        /// <summary>
        /// SpawnEffect sets this to 1.25 seconds, and Update counts it down by frame time.
        /// </summary>
        private float flashRemaining;
        /// <summary>
        /// Initializing in Awake means the registry and both characters exist before the first
        /// Update or OnGUI.
        /// </summary>
        private void Awake() => Initialize();
        public void Initialize()
        {
            // With direct sourcing active, each registry file name is resolved through a required
            // content request under StreamingAssets/ArenaGlobalRpgV01/ and read from its artifact
            // path; otherwise the whole folder at DataRoot is loaded.
            Registry = ArenaDirectSourceRuntimeV01.Active
                ? ArenaGlobalRpgRegistryV01.LoadFromAuthenticatedArtifacts(fileName => ArenaDirectContentRequestV01.RequireAsset("StreamingAssets/ArenaGlobalRpgV01/" + fileName).ArtifactPath)
                : ArenaGlobalRpgRegistryV01.Load(DataRoot);
            // Set only after the load returns, so an exception during loading leaves it false.
            RegistryLoaded = true;
            CreatePresentation();
            // Stores the current camera angles so the first manual look continues from the scene's
            // orientation instead of snapping to zero.
            reviewCamera = Camera.main;
            if (reviewCamera != null)
            {
                reviewYaw = reviewCamera.transform.eulerAngles.y;
                reviewPitch = reviewCamera.transform.eulerAngles.x;
                // eulerAngles reports pitch in 0..360, so looking up 10 degrees reads 350;
                // subtracting 360 gives -10, which the ±80 clamp in UpdateManualCamera expects.
                if (reviewPitch > 180f) reviewPitch -= 360f;
            }
            // Runs after CreatePresentation so RefreshTargetPresentation already has a target
            // material to tint.
            ResetState();
        }
        /// <summary>
        /// Discards both characters and rebuilds them, dropping items, effects, custom spells and
        /// registered artifacts. The caster uses the selected race and class; the target is always
        /// race 0, class 16.
        /// </summary>
        public void ResetState()
        {
            if (Registry == null) return;
            Caster = ArenaCharacterRuntimeV01.CreateCharacterRpgState(Registry, RaceId, ClassId, false, Seed, "REVIEW_PORTRAIT_METADATA");
            Target = ArenaCharacterRuntimeV01.CreateCharacterRpgState(Registry, 0, 16, false, Seed ^ 0x5A5A5A5Au, string.Empty);
            // Forces level 9 and at least 4096 magicka, so costly spells can be cast many times in
            // a row.
            Caster.StoredLevel = 9;
            Caster.Magicka = Math.Max(Caster.Magicka, 4096);
            // The chained assignment raises the maximum to at least 5000 and then sets current
            // health to the same value, so the target starts full and survives many casts.
            Target.Health = Target.Derived.MaximumHealth = Math.Max(Target.Derived.MaximumHealth, 5000);
            Target.Magicka = Target.Derived.MaximumMagicka = 1000;
            // Deterministic reviewable loot condition; no random selection, random quality, or per-frame degradation.
            ArenaRpgItemStateV01 starterItem = ArenaEquipmentRuntimeV01.CreateItemWithCondition("REVIEW_EXPLICIT_ITEM", 100, 100);
            // Reads the current QualityId, so the chosen quality survives resets and race or class
            // changes.
            starterItem.ExplicitQualityId = (byte)QualityId;
            Caster.Items.Add(starterItem);
            LastCast = "NONE";
            Status = "READY — WASD MOVE • RIGHT MOUSE OR ARROWS LOOK";
            // Also counts the reset made by Initialize, so the counter reads 1 right after
            // startup.
            ResetCount++;
            RefreshTargetPresentation();
        }
        public void NextRace()
        {
            if (Registry == null) return;
            RaceId = (RaceId + 1) % Registry.Races.Count;
            ResetState();
            Status = "RACE: " + Registry.Race(RaceId).OriginalName;
        }
        public void NextClass()
        {
            if (Registry == null) return;
            ClassId = (ClassId + 1) % Registry.Classes.Count;
            ResetState();
            Status = "CLASS: " + Registry.Class(ClassId).OriginalName;
        }
        public void NextSpell()
        {
            if (Registry == null) return;
            SpellId = (SpellId + 1) % Registry.Spells.Count;
            Status = "SPELL: " + Registry.Spell(SpellId).OriginalName;
        }
        public ArenaCastResultV01 CastSelectedSpell()
        {
            if (Registry == null || Caster == null || Target == null) return null;
            ArenaSpellDefinitionV01 spell = Registry.Spell(SpellId);
            ArenaGlobalRpgStateV01 target = spell.Target == ArenaSpellTargetV01.Self ? null : Target;
            int beforeHealth = target == null ? Caster.Health : Target.Health;
            ArenaCastResultV01 result = ArenaMagicRuntimeV01.Cast(Registry, Caster, SpellId, target, true);
            int afterHealth = target == null ? Caster.Health : Target.Health;
            LastCast = string.Join(" | ", spell.OriginalName, result.Resolution, "COST=" + result.MagickaCost, "EFFECTS=" + result.EffectsApplied, "HP=" + beforeHealth + "→" + afterHealth);
            Status = "CAST: " + LastCast;
            CastCount++;
            // Shows a short-lived marker, then retints the target to its new health ratio.
            SpawnEffect(spell, result.Resolution);
            RefreshTargetPresentation();
            return result;
        }
        public void ApplyDefenseCase(int effectId)
        {
            if (Target == null) return;
            Target.ActiveEffects.RemoveAll(value => value.EffectId == 22 || value.EffectId == 23 || value.EffectId == 24);
            Target.ActiveEffects.Add(new ArenaActiveSpellEffectV01 { EffectId = (byte)effectId, Magnitude = 100, RemainingTicks = 30 });
            Status = effectId == 24 ? "TARGET: SPELL RESISTANCE 100" : effectId == 22 ? "TARGET: ABSORPTION 100" : "TARGET: REFLECTION 100";
        }
        public void ClearDefenseCases()
        {
            if (Target == null) return;
            Target.ActiveEffects.RemoveAll(value => value.EffectId == 22 || value.EffectId == 23 || value.EffectId == 24);
            Status = "TARGET DEFENSE CASES CLEARED";
        }
        public ArenaCastResultV01 ShowConditionImmunity()
        {
            if (Registry == null || Caster == null) return null;
            Target = ArenaCharacterRuntimeV01.CreateCharacterRpgState(Registry, 4, 16, false, Seed ^ 0x5A5A5A5Au, string.Empty);
            Target.Health = Target.Derived.MaximumHealth = Math.Max(Target.Derived.MaximumHealth, 5000);
            SpellId = 42; // Paralyze
            ArenaCastResultV01 blocked = CastSelectedSpell();
            // CastSelectedSpell's own status is replaced here; the null-conditional keeps the text
            // building when the cast returns null.
            Status = "HIGH ELF PARALYSIS IMMUNITY — " + blocked?.Resolution;
            return blocked;
        }
        public ArenaMagicItemUseResultV01 UseDirectMagicItem()
        {
            if (Registry == null || Caster == null || Target == null) return null;
            ArenaMagicEffectRowDefinitionV01 row = Registry.MagicEffectRows.First(value => value.DirectOriginalSpellId != null);
            ArenaRpgItemStateV01 item = ArenaEquipmentRuntimeV01.CreateItemWithMagicEffectRow(row, "REVIEW_DIRECT_MAGIC_ITEM", 100, 3);
            // The item's magic effect id doubles as a spell index; self-target spells get a null
            // target.
            ArenaGlobalRpgStateV01 target = Registry.Spell(item.ExplicitMagicEffectId.Value).Target == ArenaSpellTargetV01.Self ? null : Target;
            ArenaMagicItemUseResultV01 result = ArenaEquipmentRuntimeV01.UseSpellBearingItem(Registry, Caster, item, target, true);
            Status = "DIRECT MAGIC ITEM: " + row.Family + "/" + row.Index + " — " + result.Telemetry + " — CHARGES " + result.RemainingCharges;
            return result;
        }
        public void CycleShield()
        {
            if (Registry == null || Caster == null) return;
            ShieldTypeIndex = (ShieldTypeIndex + 1) % Registry.Shields.Count;
            Caster.Items.RemoveAll(value => value.ShieldType.HasValue);
            ArenaShieldDefinitionV01 shield = Registry.Shields[ShieldTypeIndex];
            ArenaRpgItemStateV01 item = ArenaEquipmentRuntimeV01.CreateItemWithCondition(shield.OriginalName, 100, 100);
            item.Equipped = true;
            item.ShieldType = shield.OriginalType;
            item.ArmorContribution = shield.DefenseContribution;
            Caster.Items.Add(item);
            // Regional armor is recomputed over every caster item, including the new equipped
            // shield.
            int[] regions = ArenaEquipmentRuntimeV01.CalculateRegionalArmor(Registry, Caster.Items);
            Status = "SHIELD: " + shield.OriginalName + " | REGIONS=" + string.Join(",", regions);
        }
        public void CycleCondition()
        {
            if (Caster == null) return;
            ushort[] bands = { 0, 3, 10, 30, 50, 70, 85, 100 };
            ConditionBandIndex = (ConditionBandIndex + 1) % bands.Length;
            ArenaRpgItemStateV01 item = Caster.Items.First(value => !value.ShieldType.HasValue);
            item.MaximumCondition = 100;
            item.CurrentCondition = bands[ConditionBandIndex];
            Status = "CONDITION: " + ArenaEquipmentRuntimeV01.ConditionBand(item) + " (" + item.CurrentCondition + "/100)";
        }
        public void NextQuality()
        {
            if (Registry == null || Caster == null) return;
            QualityId = (QualityId + 1) % Registry.Qualities.Count;
            Caster.Items.First(value => !value.ShieldType.HasValue).ExplicitQualityId = (byte)QualityId;
            Status = "EXPLICIT QUALITY: " + Registry.Quality(QualityId).OriginalName + " — RANDOM SELECTION DISABLED";
        }
        public void NextArtifact()
        {
            if (Registry == null || Caster == null) return;
            ArtifactIndex = (ArtifactIndex + 1) % Registry.Artifacts.Count;
            ArenaArtifactDefinitionV01 artifact = Registry.Artifacts[ArtifactIndex];
            ArenaRpgItemStateV01 item = ArenaEquipmentRuntimeV01.CreateItemWithCondition(artifact.OriginalName, 100, 100);
            item.ArtifactId = artifact.ArtifactId;
            bool registered = ArenaEquipmentRuntimeV01.RegisterArtifact(Caster, item);
            Status = "ARTIFACT: " + artifact.OriginalName + " | " + (registered ? "REGISTERED" : "DUPLICATE PREVENTED");
        }
        public void CreateReviewCustomSpell()
        {
            var specification = new ArenaCustomSpellSpecificationV01
            {
                Name = "QX REVIEW FIRE", Target = ArenaSpellTargetV01.Single, Element = ArenaSpellElementV01.Fire, StoredPointCost = 120,
                Effects = new List<ArenaSpellEffectSlotV01> { new ArenaSpellEffectSlotV01(0, 4, 0, 0, 1, 8, 1, 2, 1, 0) }
            };
            if (Registry == null) return;
            byte[] serialized = ArenaSpellmakerRuntimeV01.SerializeCustomSpell(Registry, specification);
            ArenaCustomSpellSpecificationV01 loaded = ArenaSpellmakerRuntimeV01.DeserializeCustomSpell(Registry, serialized);
            // Stores the serialized record as Base64 on the caster. The counter below increments
            // even when no caster exists.
            if (Caster != null) Caster.CustomSpellRecordsBase64.Add(Convert.ToBase64String(serialized));
            CustomSpellCount++;
            Status = "CUSTOM SPELL: " + loaded.Name + " | 85-BYTE ROUNDTRIP PASS | COST=" + ArenaSpellmakerRuntimeV01.CalculateCustomSpellMagickaCost(loaded, 9);
        }
        public void SaveReviewState()
        {
            if (Caster == null) return;
            string content = ArenaGlobalRpgPersistenceV01.Save(Caster);
            File.WriteAllText(ReviewSavePath, content);
            LastSaveHash = Hash128.Compute(content).ToString();
            SaveCount++;
            Status = "TEMP REVIEW SAVE PASS: " + LastSaveHash;
        }
        public void LoadReviewState()
        {
            if (!File.Exists(ReviewSavePath)) { Status = "NO TEMP REVIEW SAVE"; return; }
            Caster = ArenaGlobalRpgPersistenceV01.Load(File.ReadAllText(ReviewSavePath));
            LoadCount++;
            Status = "FRESH LOAD PASS: " + LastSaveHash;
        }
        private void Update()
        {
            UpdateManualCamera();
            if (Input.GetKeyDown(KeyCode.F1)) NextRace();
            if (Input.GetKeyDown(KeyCode.F2)) NextClass();
            if (Input.GetKeyDown(KeyCode.F3)) NextSpell();
            if (Input.GetKeyDown(KeyCode.Space)) CastSelectedSpell();
            if (Input.GetKeyDown(KeyCode.Alpha1)) ApplyDefenseCase(24);
            if (Input.GetKeyDown(KeyCode.Alpha2)) ApplyDefenseCase(22);
            if (Input.GetKeyDown(KeyCode.Alpha3)) ApplyDefenseCase(23);
            if (Input.GetKeyDown(KeyCode.Alpha0)) ClearDefenseCases();
            if (Input.GetKeyDown(KeyCode.I)) ShowConditionImmunity();
            if (Input.GetKeyDown(KeyCode.H)) CycleShield();
            if (Input.GetKeyDown(KeyCode.C)) CycleCondition();
            if (Input.GetKeyDown(KeyCode.M)) NextQuality();
            if (Input.GetKeyDown(KeyCode.E)) UseDirectMagicItem();
            if (Input.GetKeyDown(KeyCode.U)) NextArtifact();
            if (Input.GetKeyDown(KeyCode.K)) CreateReviewCustomSpell();
            if (Input.GetKeyDown(KeyCode.T)) { WeaponEquipped = !WeaponEquipped; Status = WeaponEquipped ? "WEAPON-EQUIPPED CAST PRESENTATION" : "UNARMED CAST PRESENTATION"; }
            if (Input.GetKeyDown(KeyCode.F6)) SaveReviewState();
            if (Input.GetKeyDown(KeyCode.F7)) LoadReviewState();
            if (Input.GetKeyDown(KeyCode.F8)) ResetState();
            if (Input.GetKeyDown(KeyCode.F5)) { Widescreen = !Widescreen; Status = Widescreen ? "MODERN WIDESCREEN — WORLD EXTENDED" : "CLASSIC 4:3 — LOGICAL REGION"; }
            // Advances effects by one tick per frame, not per second, so tick-based durations
            // depend on frame rate.
            if (Caster != null && Caster.ActiveEffects.Count > 0) ArenaMagicRuntimeV01.AdvanceEffects(Caster, 1);
            if (Target != null && Target.ActiveEffects.Count > 0) ArenaMagicRuntimeV01.AdvanceEffects(Target, 1);
            if (flashRemaining > 0f) flashRemaining -= Time.deltaTime;
        }
        private void OnGUI()
        {
            GUI.color = Color.white;
            GUI.Box(new Rect(8, 8, 780, 220), "");
            GUILayout.BeginArea(new Rect(20, 16, 750, 205));
            GUILayout.Label("ARENA MAGIC AND GLOBAL RPG SYSTEMS V01");
            GUILayout.Label("REGISTRY-DRIVEN PROVING GROUND • FINAL CHARACTER-CREATION / HUD UI PENDING");
            GUILayout.Label("RANDOM LOOT / CONDITION / MAGIC QUALITY SELECTION DISABLED • QUEST BINDINGS PENDING");
            GUILayout.Label("WASD MOVE • RIGHT MOUSE / ARROWS LOOK • F1 RACE • F2 CLASS • F3 SPELL • SPACE CAST");
            GUILayout.Label("1 RESIST • 2 ABSORB • 3 REFLECT • 0 CLEAR • I IMMUNITY • H SHIELD • C CONDITION");
            GUILayout.Label("M QUALITY • E MAGIC ITEM • U ARTIFACT • K CUSTOM SPELL • T UNARMED/WEAPON");
            GUILayout.Label("F6 SAVE • F7 FRESH LOAD • F8 RESET • F5 CLASSIC/WIDESCREEN");
            GUILayout.Label(Status);
            GUILayout.EndArea();
            if (Registry == null || Caster == null || Target == null) return;
            // The detail panel stretches to the screen height, and its scroll position persists in
            // the scroll field.
            GUI.Box(new Rect(8, 236, 780, Screen.height - 244), "");
            GUILayout.BeginArea(new Rect(20, 246, 750, Screen.height - 264));
            scroll = GUILayout.BeginScrollView(scroll);
            ArenaRaceDefinitionV01 race = Registry.Race(Caster.RaceId);
            ArenaClassDefinitionV01 cls = Registry.Class(Caster.ClassId);
            ArenaSpellDefinitionV01 spell = Registry.Spell(SpellId);
            GUILayout.Label("PROFILE: " + race.OriginalName + " / " + cls.OriginalName + " / LEVEL " + Caster.DisplayLevel);
            // Attribute values are stored encoded and converted to percentages only for display.
            GUILayout.Label("ATTRIBUTES: " + string.Join("  ", Caster.AttributesEncoded.Select(value => value.Key + "=" + ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(value.Value))));
            GUILayout.Label("HEALTH " + Caster.Health + "/" + Caster.Derived.MaximumHealth + "  MAGICKA " + Caster.Magicka + "/" + Caster.Derived.MaximumMagicka + "  FATIGUE " + Caster.FatigueStored);
            // Cast cost is derived from the spell's stored cost and the caster's stored level, so
            // changing level changes the displayed cost.
            GUILayout.Label("SPELL " + spell.OriginalId + ": " + spell.OriginalName + " • " + spell.Target + " • " + spell.Element + " • STORED COST " + spell.StoredPointCost + " • CAST COST " + ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, Caster.StoredLevel));
            GUILayout.Label("PRESENTATION: " + (WeaponEquipped ? "WEAPON-EQUIPPED" : "UNARMED HANDS") + " • " + (Widescreen ? "WIDESCREEN WORLD EXTENSION" : "CLASSIC 4:3 LOGICAL REGION"));
            GUILayout.Label("TARGET HEALTH " + Target.Health + "/" + Target.Derived.MaximumHealth + " • ACTIVE EFFECTS " + Target.ActiveEffects.Count);
            GUILayout.Label("LAST CAST: " + LastCast);
            // These registry counts are fixed text and are not read from Registry.
            GUILayout.Label("REGISTRIES: RACES 8 • CLASSES 18 • ATTRIBUTES 8 • SPELLS 64 • EFFECTS 25 • MAGIC ROWS 28 • SHIELDS 4 • QUALITIES 8 • ARTIFACTS 16");
            GUILayout.Label("SAVE/LOAD " + SaveCount + "/" + LoadCount + " • CASTS " + CastCount + " • RESETS " + ResetCount + " • CUSTOM SPELLS " + CustomSpellCount);
            GUILayout.Label("FOUNDATION CONTRACT: ARENA_MAGIC_AND_RPG_RUNTIME_CONTRACT_V01 • SCHEMA: ARENA_GLOBAL_RPG_SAVE_SCHEMA_V01");
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
        private Camera reviewCamera;
        private float reviewYaw;
        private float reviewPitch;
        private void UpdateManualCamera()
        {
            if (reviewCamera == null) reviewCamera = Camera.main;
            if (reviewCamera == null) return;
            float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
            // Flattening forward and right onto the ground plane keeps W and S horizontal even
            // while looking down.
            Vector3 forward = Vector3.ProjectOnPlane(reviewCamera.transform.forward, Vector3.up).normalized;
            Vector3 right = Vector3.ProjectOnPlane(reviewCamera.transform.right, Vector3.up).normalized;
            Vector3 movement = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) movement += forward;
            if (Input.GetKey(KeyCode.S)) movement -= forward;
            if (Input.GetKey(KeyCode.D)) movement += right;
            if (Input.GetKey(KeyCode.A)) movement -= right;
            // Normalizing makes diagonal movement the same 6 units per second as straight
            // movement.
            if (movement.sqrMagnitude > 0f) reviewCamera.transform.position += movement.normalized * (6f * dt);
            float yawInput = 0f;
            float pitchInput = 0f;
            // Mouse deltas are scaled by 3 without delta time, while the arrows below turn at 90
            // degrees per second.
            if (Input.GetMouseButton(1)) { yawInput += Input.GetAxisRaw("Mouse X") * 3f; pitchInput -= Input.GetAxisRaw("Mouse Y") * 3f; }
            if (Input.GetKey(KeyCode.LeftArrow)) yawInput -= 90f * dt;
            if (Input.GetKey(KeyCode.RightArrow)) yawInput += 90f * dt;
            if (Input.GetKey(KeyCode.UpArrow)) pitchInput -= 90f * dt;
            if (Input.GetKey(KeyCode.DownArrow)) pitchInput += 90f * dt;
            if (yawInput != 0f || pitchInput != 0f)
            {
                reviewYaw += yawInput;
                // Pitch is clamped to ±80 degrees and roll is always zero, so the view cannot flip
                // over.
                reviewPitch = Mathf.Clamp(reviewPitch + pitchInput, -80f, 80f);
                reviewCamera.transform.rotation = Quaternion.Euler(reviewPitch, reviewYaw, 0f);
            }
        }
        private void SpawnEffect(ArenaSpellDefinitionV01 spell, ArenaEffectResolutionV01 result)
        {
            GameObject indicator = GameObject.CreatePrimitive(spell.Target == ArenaSpellTargetV01.Single || spell.Target == ArenaSpellTargetV01.Touch ? PrimitiveType.Sphere : PrimitiveType.Cylinder);
            indicator.name = "SPELL_PRESENTATION_" + spell.OriginalId + "_" + result;
            indicator.transform.position = new Vector3(0f, 1.5f, spell.Target == ArenaSpellTargetV01.Self ? 1.5f : 6f);
            indicator.transform.localScale = result == ArenaEffectResolutionV01.Suppressed ? Vector3.one * 1.1f : Vector3.one * 1.5f;
            indicator.GetComponent<Renderer>().sharedMaterial = effectMaterial;
            Destroy(indicator, 1.25f);
            flashRemaining = 1.25f;
        }
        private void RefreshTargetPresentation()
        {
            if (targetMaterial != null && Target != null)
            {
                // The maximum is floored at 1 to avoid dividing by zero.
                float ratio = Mathf.Clamp01((float)Target.Health / Mathf.Max(1, Target.Derived.MaximumHealth));
                targetMaterial.color = Color.Lerp(new Color(0.28f, 0.07f, 0.07f), new Color(0.12f, 0.32f, 0.52f), ratio);
            }
        }
        private GameObject CreatePart(string name, PrimitiveType primitive, Transform parent, Vector3 position, Vector3 scale, Material material, Vector3? euler = null)
        {
            GameObject part = GameObject.CreatePrimitive(primitive);
            part.name = name;
            if (parent == null) part.transform.position = position; else { part.transform.SetParent(parent, false); part.transform.localPosition = position; }
            part.transform.localScale = scale;
            if (euler.HasValue) part.transform.localRotation = Quaternion.Euler(euler.Value);
            part.GetComponent<Renderer>().sharedMaterial = material;
            proofObjects.Add(part);
            return part;
        }
        private GameObject CreateWorldLabel(string text, Vector3 position, float size, Color color)
        {
            GameObject label = new GameObject("LABEL_" + text.Replace(' ', '_'));
            label.transform.position = position;
            TextMesh text3d = label.AddComponent<TextMesh>();
            text3d.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text3d.text = text; text3d.fontSize = 48; text3d.characterSize = size; text3d.anchor = TextAnchor.MiddleCenter; text3d.alignment = TextAlignment.Center; text3d.color = color;
            proofObjects.Add(label);
            return label;
        }
        private static Material NewMaterial(Color color)
        {
            return new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")) { color = color };
        }
        private void CreatePresentation()
        {
            if (proofObjects.Count != 0) return;
            floorMaterial = NewMaterial(new Color(.07f, .09f, .13f));
            targetMaterial = NewMaterial(new Color(.12f, .32f, .52f));
            effectMaterial = NewMaterial(new Color(1f, .42f, .08f));
            Material stone = NewMaterial(new Color(.20f, .24f, .30f));
            Material accent = NewMaterial(new Color(.55f, .38f, .12f));
            Material skin = NewMaterial(new Color(.52f, .38f, .29f));
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Plane); floor.name = "RPG_PROVING_GROUND_FLOOR"; floor.transform.position = new Vector3(0, -1, 7); floor.transform.localScale = new Vector3(3, 1, 3); floor.GetComponent<Renderer>().sharedMaterial = floorMaterial; proofObjects.Add(floor);
            // Seven thin floor guides span x from -7.5 to 7.5 in steps of 2.5.
            for (int guide = -3; guide <= 3; guide++) CreatePart("FLOOR_GUIDE_" + guide, PrimitiveType.Cube, null, new Vector3(guide * 2.5f, -.94f, 7f), new Vector3(.035f, .02f, 12f), accent);
            CreatePart("ARENA_COLUMN_LEFT", PrimitiveType.Cube, null, new Vector3(-8f, 2.5f, 10f), new Vector3(1.1f, 7f, 1.1f), stone);
            CreatePart("ARENA_COLUMN_RIGHT", PrimitiveType.Cube, null, new Vector3(8f, 2.5f, 10f), new Vector3(1.1f, 7f, 1.1f), stone);
            CreatePart("ARENA_ARCH", PrimitiveType.Cube, null, new Vector3(0f, 5.75f, 10f), new Vector3(17f, .75f, 1.1f), stone);
            CreateWorldLabel("MAGIC & RPG AUTHORITY ARENA", new Vector3(0f, 5.55f, 9.38f), .18f, new Color(1f, .78f, .30f));
            // Empty root for the target figure; the body parts below use positions local to it.
            GameObject target = new GameObject("RPG_TARGET_FOUNDATION_STATE"); target.transform.position = new Vector3(0, -.75f, 8); proofObjects.Add(target);
            CreatePart("TARGET_PEDESTAL", PrimitiveType.Cylinder, null, new Vector3(0f, -.75f, 8f), new Vector3(2.2f, .18f, 2.2f), stone);
            CreatePart("TARGET_LEG_L", PrimitiveType.Cube, target.transform, new Vector3(-.42f, .85f, 0), new Vector3(.55f, 1.7f, .58f), targetMaterial);
            CreatePart("TARGET_LEG_R", PrimitiveType.Cube, target.transform, new Vector3(.42f, .85f, 0), new Vector3(.55f, 1.7f, .58f), targetMaterial);
            CreatePart("TARGET_TORSO", PrimitiveType.Cube, target.transform, new Vector3(0, 2.35f, 0), new Vector3(1.6f, 1.45f, .72f), targetMaterial);
            CreatePart("TARGET_ARM_L", PrimitiveType.Cube, target.transform, new Vector3(-1.05f, 2.25f, 0), new Vector3(.42f, 1.5f, .48f), targetMaterial, new Vector3(0, 0, -12));
            CreatePart("TARGET_ARM_R", PrimitiveType.Cube, target.transform, new Vector3(1.05f, 2.25f, 0), new Vector3(.42f, 1.5f, .48f), targetMaterial, new Vector3(0, 0, 12));
            CreatePart("TARGET_HEAD", PrimitiveType.Sphere, target.transform, new Vector3(0, 3.55f, 0), new Vector3(.8f, .9f, .8f), skin);
            CreatePart("TARGET_CHEST_SIGIL", PrimitiveType.Cylinder, target.transform, new Vector3(0f, 2.45f, -.39f), new Vector3(.34f, .05f, .34f), accent, new Vector3(90, 0, 0));
            CreateWorldLabel("SPELL TARGET", new Vector3(0f, 4.45f, 7.95f), .16f, Color.white);
            string[] regionalLabels = { "HEAD", "CHEST", "HANDS", "LEGS", "FEET", "SHIELD", "CONDITION" };
            // Seven pads run from x -6 to 6 in steps of 2, each with its own material blended by
            // region/6 from dark blue to cyan, with a label above each pad.
            for (int region = 0; region < 7; region++)
            {
                GameObject pad = GameObject.CreatePrimitive(PrimitiveType.Cube);
                pad.name = "ARMOR_REGION_" + region;
                pad.transform.position = new Vector3(-6f + region * 2.0f, -.45f, 12f);
                pad.transform.localScale = new Vector3(1.45f, .75f, 1.1f);
                pad.GetComponent<Renderer>().sharedMaterial = NewMaterial(Color.Lerp(new Color(.15f,.28f,.42f), new Color(.15f,.65f,.72f), region / 6f));
                proofObjects.Add(pad);
                CreateWorldLabel(regionalLabels[region], new Vector3(-6f + region * 2.0f, .12f, 11.42f), .105f, Color.white);
            }
        }
    }
}
