/*
 * Rebinds an authored settlement interior map package and its manifest (the template) to the
 * identity of another interior instance built from the same source map. Describe checks that the
 * template and target instances agree on source map, starting level and return binding, then
 * records both identity sets in a descriptor. Materialize rewrites the template ids to the target
 * ids in the raw JSON text and rejects any leftover template id. It then re-reads the result,
 * promotes a palace ruler anchor where one applies, serializes it canonically, validates the
 * target identity and return transition, and hashes the final texts.
 * PromotePalaceRulerForDirectRuntime applies only the ruler promotion to objects that are already
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Stateless apart from the shared read options, so every method can be called concurrently
    /// with independent inputs.
    /// </summary>
    public static class ArenaSettlementInteriorPackageMaterializerV01
    {
        /// <summary>
        /// ValidateDescriptor rejects any descriptor whose Schema is not exactly this string,
        /// ordinally.
        /// </summary>
        public const string Schema = "ARENA_SETTLEMENT_INTERIOR_PACKAGE_MATERIALIZATION_V01";
        public const string MaterializationKind = "SETTLEMENT_INTERIOR_INSTANCE_V01";
        /// <summary>
        /// Used only for reading both packages and manifests: snake_case property names, matched
        /// case-insensitively. Canonical output is produced by the importer and compiler
        /// serializers instead.
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The template contributes only its four identity ids; everything else comes from the
        /// target. The source MIF name and hash are taken from the target, but ValidateCompatible
        /// has already required them to equal the template's (name case-insensitively, hash
        /// ordinally).
        /// </summary>
        public static ArenaSettlementInteriorPackageMaterializationDescriptorV01 Describe(
            ArenaSettlementInteriorInstanceV01 template,
            ArenaSettlementInteriorInstanceV01 target,
            string sourcePrimaryRecordId)
        {
            // Must run first, because the descriptor construction below dereferences both
            // instances and their return bindings.
            ValidateCompatible(template, target);
            return new ArenaSettlementInteriorPackageMaterializationDescriptorV01(
                Schema,
                template.InteriorMapId,
                template.InteriorLocationId,
                template.ParentMapId,
                template.ParentLocationId,
                target.InteriorMapId,
                target.InteriorLocationId,
                target.ParentMapId,
                target.ParentLocationId,
                target.SourceMifName,
                target.SourceMifSha256,
                sourcePrimaryRecordId,
                target.StartingLevelIndex,
                target.EntryArrivalAnchorId,
                target.ReturnBinding.TransitionId,
                target.ReturnBinding.DestinationId);
        }

        /// <summary>
        /// Works on raw JSON text rather than objects, so the renaming reaches every embedded
        /// occurrence of an id. Any failure throws, so a returned payload has passed every check.
        /// </summary>
        public static ArenaSettlementInteriorMaterializedPayloadV01 Materialize(
            string templatePackageJson,
            string templateManifestJson,
            ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
        {
            if (string.IsNullOrWhiteSpace(templatePackageJson) || string.IsNullOrWhiteSpace(templateManifestJson))
            {
                throw new ArgumentException("Template package and manifest JSON are required.");
            }

            // The descriptor is validated before any JSON is parsed, so a bad descriptor is
            // reported ahead of any template content problem.
            ValidateDescriptor(descriptor);
            ArenaNormalizedMapPackage package = DeserializePackage(templatePackageJson);
            ArenaMapPackageManifestV01 manifest = DeserializeManifest(templateManifestJson);
            // Before renaming, the template must really be the template. Package and manifest map
            // ids and the manifest location id must match the descriptor's template ids, and each
            // source list needs exactly one PRIMARY_MAP record matching the descriptor's source id
            // and hash.
            if (!string.Equals(package.Identity.MapId, descriptor.TemplateMapId, StringComparison.Ordinal)
                || !string.Equals(manifest.MapId, descriptor.TemplateMapId, StringComparison.Ordinal)
                || !string.Equals(manifest.LocationId, descriptor.TemplateLocationId, StringComparison.Ordinal)
                || !HasExactPrimarySource(package.SourceRecords, descriptor)
                || !HasExactPrimarySource(manifest.SourceRecords, descriptor))
            {
                throw new InvalidDataException("SETTLEMENT_INTERIOR_TEMPLATE_SOURCE_IDENTITY_MISMATCH");
            }

            // A textual rename also rewrites compound ids. For example, a level id made of the
            // template map id plus ":L0" becomes the target map id plus ":L0", which
            // ValidateMaterialized later requires.
            string canonicalPackage = ReplaceIdentities(templatePackageJson, descriptor);
            string canonicalManifest = ReplaceIdentities(templateManifestJson, descriptor);
            RequireNoStaleTemplateIdentity(canonicalPackage, canonicalManifest, descriptor);
            // Re-read from the renamed text so promotion and validation see the target identity.
            ArenaNormalizedMapPackage rebound = DeserializePackage(canonicalPackage);
            ArenaMapPackageManifestV01 boundManifest = DeserializeManifest(canonicalManifest);
            (rebound, boundManifest) = PromotePalaceRuler(rebound, boundManifest, descriptor);
            canonicalPackage = StartingDungeonNormalizedMapImporter.SerializeCanonical(rebound);
            canonicalManifest = ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(boundManifest);
            // Validation runs after promotion, so it checks the final objects that are hashed and
            // returned.
            ValidateMaterialized(rebound, boundManifest, descriptor);
            // Serializes the same objects a second time and requires identical output, ordinally,
            // so the hashes below are reproducible for these objects.
            string reboundPackage = StartingDungeonNormalizedMapImporter.SerializeCanonical(rebound);
            string reboundManifest = ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(boundManifest);
            if (!string.Equals(reboundPackage, canonicalPackage, StringComparison.Ordinal)
                || !string.Equals(reboundManifest, canonicalManifest, StringComparison.Ordinal))
            {
                // The message carries a diagnostic for both documents. For a document that
                // matched, the first difference equals its length and both codes are EOF.
                throw new InvalidDataException(
                    "SETTLEMENT_INTERIOR_MATERIALIZATION_NOT_CANONICAL:" +
                    DescribeCanonicalMismatch("PACKAGE", canonicalPackage, reboundPackage) + ":" +
                    DescribeCanonicalMismatch("MANIFEST", canonicalManifest, reboundManifest));
            }

            // Hashes are lowercase SHA-256 hex over the UTF-8 bytes. Level ids keep package order,
            // while start anchor ids are sorted ordinally.
            return new ArenaSettlementInteriorMaterializedPayloadV01(
                canonicalPackage,
                canonicalManifest,
                Hashing.Sha256Hex(Encoding.UTF8.GetBytes(canonicalPackage)).ToLowerInvariant(),
                Hashing.Sha256Hex(Encoding.UTF8.GetBytes(canonicalManifest)).ToLowerInvariant(),
                rebound.Levels.Select(value => value.LevelId).ToArray(),
                rebound.PlayerStartAnchors.Select(value => value.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray());
        }

        /// <summary>
        /// Promotes the palace ruler for an already loaded package without any renaming. The target
        /// instance still has to pass the compatibility and activation checks.
        /// </summary>
        public static (ArenaNormalizedMapPackage Value, ArenaMapPackageManifestV01 Manifest) PromotePalaceRulerForDirectRuntime(
            ArenaNormalizedMapPackage package,
            ArenaMapPackageManifestV01 manifest,
            ArenaSettlementInteriorInstanceV01 target,
            string sourcePrimaryRecordId)
        {
            // Passing the target as its own template makes the identity pairs equal. Promotion
            // only reads the source MIF name and the target map id from the descriptor.
            ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor = Describe(target, target, sourcePrimaryRecordId);
            return PromotePalaceRuler(package, manifest, descriptor);
        }

        /// <summary>
        /// Moves a palace ruler from the quest anchors into the NPC anchors and rebuilds the
        /// dependent manifest counts and lists. Calling it again on its own output returns that
        /// output unchanged.
        /// </summary>
        private static (ArenaNormalizedMapPackage Value, ArenaMapPackageManifestV01 Manifest) PromotePalaceRuler(
            ArenaNormalizedMapPackage package,
            ArenaMapPackageManifestV01 manifest,
            ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
        {
            // Matching is on the upper-cased file name without extension, so a name such as
            // "townpal.mif" is tested as "TOWNPAL".
            string sourceMifName = Path.GetFileNameWithoutExtension(descriptor.SourceMifName).ToUpperInvariant();
            if (!(sourceMifName.StartsWith("PALACE", StringComparison.Ordinal)
                || sourceMifName.StartsWith("TOWNPAL", StringComparison.Ordinal)
                || sourceMifName.StartsWith("VILPAL", StringComparison.Ordinal)))
            {
                // Only these three prefixes count as palace maps; any other interior passes
                // through untouched.
                return (package, manifest);
            }

            // Rulers that an earlier promotion already produced.
            ArenaNormalizedAnchor[] existingRulers = package.NpcAnchors
                .Where(value => value.Role == "PALACE_RULER_NPC_ANCHOR")
                .ToArray();
            // Unpromoted ruler candidates are quest anchors with no original entity index whose
            // source record id starts with either prefix, compared case-insensitively.
            ArenaNormalizedAnchor[] legacyRulers = package.QuestAnchors
                .Where(value => value.OriginalEntityIndex is null
                    && (value.SourceRecordId.StartsWith("KING.IMG#flat:0", StringComparison.OrdinalIgnoreCase)
                        || value.SourceRecordId.StartsWith("QUEEN.IMG#flat:1", StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            // Exactly one promoted ruler and no leftover candidate means promotion already
            // happened, which makes the method idempotent.
            if (existingRulers.Length == 1 && legacyRulers.Length == 0)
            {
                return (package, manifest);
            }
            // Every other combination throws. That includes a palace with no ruler at all (0/0),
            // two candidates (0/2), or a promoted ruler alongside a leftover candidate (1/1).
            if (existingRulers.Length != 0 || legacyRulers.Length != 1)
            {
                throw new InvalidDataException(
                    "PALACE_RULER_ANCHOR_CARDINALITY_INVALID:" + descriptor.TargetMapId + ":" +
                    $"npc={existingRulers.Length}:legacy={legacyRulers.Length}");
            }

            ArenaNormalizedAnchor source = legacyRulers[0];
            // Only this exact ordinal segment is rewritten; an id without it keeps its original
            // value.
            string promotedAnchorId = source.AnchorId.Replace(
                ":anchor:decor_or_runtime:",
                ":anchor:npc:",
                StringComparison.Ordinal);
            // The record copy keeps position, source id and all unlisted fields. It resets the
            // fixture, attachment, billboard and collision settings and appends an explanation to
            // the authority text.
            ArenaNormalizedAnchor promoted = source with
            {
                AnchorId = promotedAnchorId,
                Role = "PALACE_RULER_NPC_ANCHOR",
                Family = "NPC_CITIZENNPC",
                EntityTemplateId = "ARENA-ENTITY-PALACE-RULER-NPC-V01",
                ImportDisposition = "GENERATED_EXACT",
                FixtureEligible = false,
                FixtureFamilyId = null,
                AttachmentMode = null,
                BillboardMode = null,
                CollisionMode = null,
                Authority = source.Authority + "; source palace interior flat zero plus destination ruler seed/gender; original ruler has no INF *ITEM entity index"
            };
            // Re-sorting ordinally by anchor id keeps the output order independent of where the
            // promoted anchor came from.
            ArenaNormalizedAnchor[] npcAnchors = package.NpcAnchors
                .Append(promoted)
                .OrderBy(value => value.AnchorId, StringComparer.Ordinal)
                .ToArray();
            // The candidate is removed by anchor id, which leaves the quest list one shorter.
            ArenaNormalizedAnchor[] questAnchors = package.QuestAnchors
                .Where(value => value.AnchorId != source.AnchorId)
                .OrderBy(value => value.AnchorId, StringComparer.Ordinal)
                .ToArray();
            package = package with
            {
                NpcAnchors = npcAnchors,
                QuestAnchors = questAnchors
            };

            // Copies the existing counts with an ordinal comparer and overwrites only two keys.
            // For example, 4 monster spawns and 2 NPCs before promotion give population_anchors =
            // 4 + 3 = 7 afterward, while quest_anchors drops by one.
            Dictionary<string, int> counts = new Dictionary<string, int>(manifest.StructuralCounts, StringComparer.Ordinal)
            {
                ["population_anchors"] = package.MonsterSpawnAnchors.Count + package.NpcAnchors.Count,
                ["quest_anchors"] = package.QuestAnchors.Count
            };
            // The manifest lists are rebuilt from the updated package so they stay consistent with
            // it. Population references are the distinct source record ids of monster and NPC
            // anchors, and all three lists are sorted ordinally.
            manifest = manifest with
            {
                StructuralCounts = counts,
                PopulationReferences = package.MonsterSpawnAnchors.Concat(package.NpcAnchors)
                    .Select(value => value.SourceRecordId)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray(),
                QuestAnchors = package.QuestAnchors
                    .Select(value => value.AnchorId)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray(),
                NpcRoleAnchors = package.NpcAnchors
                    .Select(value => value.AnchorId)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray()
            };
            return (package, manifest);
        }

        /// <summary>
        /// Builds a one-line diagnostic from the first differing UTF-16 index, the char codes there
        /// as four hex digits, both lengths and both hashes. For "abc" and "abd" it reports index 2
        /// with codes 0063 and 0064; when one string is a prefix of the other, the shorter side
        /// shows EOF.
        /// </summary>
        private static string DescribeCanonicalMismatch(string label, string input, string canonical)
        {
            int limit = Math.Min(input.Length, canonical.Length);
            int first = 0;
            while (first < limit && input[first] == canonical[first])
            {
                first++;
            }
            string inputCode = first < input.Length ? ((int)input[first]).ToString("X4") : "EOF";
            string canonicalCode = first < canonical.Length ? ((int)canonical[first]).ToString("X4") : "EOF";
            return $"{label}_INPUT_LENGTH={input.Length};{label}_CANONICAL_LENGTH={canonical.Length};" +
                   $"{label}_FIRST_DIFFERENCE={first};{label}_INPUT_CODE={inputCode};" +
                   $"{label}_CANONICAL_CODE={canonicalCode};{label}_INPUT_SHA256={Hashing.Sha256Hex(Encoding.UTF8.GetBytes(input)).ToLowerInvariant()};" +
                   $"{label}_CANONICAL_SHA256={Hashing.Sha256Hex(Encoding.UTF8.GetBytes(canonical)).ToLowerInvariant()}";
        }

        /// <summary>
        /// Identity pairs whose template and target are equal are skipped, since replacing them
        /// would change nothing. Pairs of equal source length keep their array order, because the
        /// descending sort is stable.
        /// </summary>
        private static string ReplaceIdentities(
            string value,
            ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
        {
            (string Source, string Target)[] replacements =
            {
                (descriptor.TemplateMapId, descriptor.TargetMapId),
                (descriptor.TemplateLocationId, descriptor.TargetLocationId),
                (descriptor.TemplateParentMapId, descriptor.TargetParentMapId),
                (descriptor.TemplateParentLocationId, descriptor.TargetParentLocationId)
            };
            string result = value;
            foreach (var pair in replacements
                .Where(pair => !string.Equals(pair.Source, pair.Target, StringComparison.Ordinal))
                // Replace superstrings such as TOWN-L0 before their LOCATION-L0 substring.
                .OrderByDescending(pair => pair.Source.Length))
            {
                // Replaces every ordinal occurrence anywhere in the text, including inside longer
                // ids, property values and keys.
                result = result.Replace(pair.Source, pair.Target, StringComparison.Ordinal);
            }

            return result;
        }

        /// <summary>
        /// Renaming an authored interior to its instance identity must not leave any template
        /// identity in the package/manifest JSON.
        /// </summary>
        private static void RequireNoStaleTemplateIdentity(
            string packageJson,
            string manifestJson,
            ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
        {
            // Checks the renamed texts for the first template id, among pairs that actually
            // change, still present in either document. As a consequence, a target id that
            // contains its own template id as a substring always fails here.
            string stale = new[]
                {
                    (descriptor.TemplateMapId, descriptor.TargetMapId),
                    (descriptor.TemplateLocationId, descriptor.TargetLocationId),
                    (descriptor.TemplateParentMapId, descriptor.TargetParentMapId),
                    (descriptor.TemplateParentLocationId, descriptor.TargetParentLocationId)
                }
                .Where(pair => !string.Equals(pair.Item1, pair.Item2, StringComparison.Ordinal))
                .Select(pair => pair.Item1)
                .FirstOrDefault(value =>
                    packageJson.Contains(value, StringComparison.Ordinal) ||
                    manifestJson.Contains(value, StringComparison.Ordinal));
            // Only the first stale id found is reported, in the order map, location, parent map,
            // parent location.
            if (stale is not null)
            {
                throw new InvalidDataException("SETTLEMENT_INTERIOR_STALE_TEMPLATE_IDENTITY:" + stale);
            }
        }

        /// <summary>
        /// Checks the materialized package against the descriptor's target side: identity, starting
        /// level, level and transition id prefixes, arrival anchor and return transition.
        /// </summary>
        private static void ValidateMaterialized(
            ArenaNormalizedMapPackage package,
            ArenaMapPackageManifestV01 manifest,
            ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
        {
            // Single throws InvalidOperationException rather than InvalidDataException when there
            // is no starting level or more than one.
            if (!string.Equals(package.Identity.MapId, descriptor.TargetMapId, StringComparison.Ordinal)
                || !string.Equals(manifest.MapId, descriptor.TargetMapId, StringComparison.Ordinal)
                || !string.Equals(manifest.LocationId, descriptor.TargetLocationId, StringComparison.Ordinal)
                || package.Levels.Single(value => value.IsStartingLevel).LevelIndex != descriptor.StartingLevelIndex
                || package.Levels.Any(value => !value.LevelId.StartsWith(descriptor.TargetMapId + ":L", StringComparison.Ordinal))
                || !package.PlayerStartAnchors.Any(value => string.Equals(value.AnchorId, descriptor.TargetEntryArrivalAnchorId, StringComparison.Ordinal)))
            {
                throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZED_PACKAGE_IDENTITY_MISMATCH");
            }

            // More than one INTERIOR_EXIT makes SingleOrDefault throw InvalidOperationException.
            // Having none reaches the RETURN_MISSING error.
            ArenaNormalizedTransition returnTransition = package.LevelTransitions.SingleOrDefault(value =>
                string.Equals(value.Kind, "INTERIOR_EXIT", StringComparison.Ordinal))
                ?? throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZED_RETURN_MISSING");
            // Every transition id in both the package and the manifest must be scoped under the
            // target map id followed by ":".
            if (!string.Equals(returnTransition.TransitionId, descriptor.TargetReturnTransitionId, StringComparison.Ordinal)
                || !string.Equals(returnTransition.DestinationId, descriptor.TargetReturnDestinationId, StringComparison.Ordinal)
                || !string.Equals(returnTransition.ActivationPolicy, "CONTACT_INTERACT", StringComparison.Ordinal)
                || package.LevelTransitions.Any(value => !value.TransitionId.StartsWith(descriptor.TargetMapId + ":", StringComparison.Ordinal))
                || manifest.TransitionIds.Any(value => !value.StartsWith(descriptor.TargetMapId + ":", StringComparison.Ordinal)))
            {
                throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZED_RETURN_IDENTITY_MISMATCH");
            }
        }

        /// <summary>
        /// Template and target must share the source MIF (name case-insensitively, hash ordinally,
        /// so hex case matters) and the starting level. Their return bindings must match in level,
        /// position and source asset, and both must activate by contact interaction.
        /// </summary>
        private static void ValidateCompatible(
            ArenaSettlementInteriorInstanceV01 template,
            ArenaSettlementInteriorInstanceV01 target)
        {
            if (template is null || target is null)
            {
                // Thrown without a parameter name, whichever argument is null.
                throw new ArgumentNullException();
            }

            if (!string.Equals(template.SourceMifName, target.SourceMifName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(template.SourceMifSha256, target.SourceMifSha256, StringComparison.Ordinal)
                || template.StartingLevelIndex != target.StartingLevelIndex
                || template.ReturnBinding.LevelIndex != target.ReturnBinding.LevelIndex
                || template.ReturnBinding.X != target.ReturnBinding.X
                || template.ReturnBinding.Y != target.ReturnBinding.Y
                || !string.Equals(template.ReturnBinding.SourceAssetId, target.ReturnBinding.SourceAssetId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(template.ReturnBinding.ActivationMode, "CONTACT_INTERACT", StringComparison.Ordinal)
                || !string.Equals(target.ReturnBinding.ActivationMode, "CONTACT_INTERACT", StringComparison.Ordinal))
            {
                throw new InvalidDataException("SETTLEMENT_INTERIOR_TEMPLATE_INSTANCE_INCOMPATIBLE");
            }
        }

        /// <summary>
        /// A descriptor is accepted only if all eight identity ids are non-blank and the source id
        /// matches one of the two accepted forms. It also needs a 64-character hash, the length of
        /// hex SHA-256, a non-negative starting level, and arrival and return ids scoped under the
        /// target map id.
        /// </summary>
        private static void ValidateDescriptor(ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
        {
            if (descriptor is null
                || !string.Equals(descriptor.Schema, Schema, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(descriptor.TemplateMapId)
                || string.IsNullOrWhiteSpace(descriptor.TemplateLocationId)
                || string.IsNullOrWhiteSpace(descriptor.TemplateParentMapId)
                || string.IsNullOrWhiteSpace(descriptor.TemplateParentLocationId)
                || string.IsNullOrWhiteSpace(descriptor.TargetMapId)
                || string.IsNullOrWhiteSpace(descriptor.TargetLocationId)
                || string.IsNullOrWhiteSpace(descriptor.TargetParentMapId)
                || string.IsNullOrWhiteSpace(descriptor.TargetParentLocationId)
                || string.IsNullOrWhiteSpace(descriptor.SourceMifName)
                || !IsExactPrimarySourceId(descriptor.SourcePrimaryRecordId, descriptor.SourceMifName)
                || descriptor.SourceMifSha256.Length != 64
                || descriptor.StartingLevelIndex < 0
                || !descriptor.TargetEntryArrivalAnchorId.StartsWith(descriptor.TargetMapId + ":", StringComparison.Ordinal)
                || !descriptor.TargetReturnTransitionId.StartsWith(descriptor.TargetMapId + ":", StringComparison.Ordinal))
            {
                throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZATION_DESCRIPTOR_INVALID");
            }

            // The return destination id must parse to a parent map equal to the target parent and
            // an interior equal to the target map.
            ArenaMapRuntimeReturnDestinationV01 parentedDestination =
                ArenaMapTransitionDestinationRuntimeV01.ParseRuntimeReturn(descriptor.TargetReturnDestinationId);
            if (!string.Equals(parentedDestination.ParentMapId, descriptor.TargetParentMapId, StringComparison.Ordinal)
                || !string.Equals(parentedDestination.InteriorMapId, descriptor.TargetMapId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZATION_RETURN_INVALID");
            }
        }

        /// <summary>
        /// Role is compared ordinally, so a differently cased "PRIMARY_MAP" is not counted. A
        /// second PRIMARY_MAP record fails even when one of them matches.
        /// </summary>
        private static bool HasExactPrimarySource(
            IReadOnlyList<ArenaNormalizedSourceRecord> sourceRecords,
            ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
        {
            return sourceRecords.Count(value => value.Role == "PRIMARY_MAP") == 1
                && sourceRecords.Any(value => value.Role == "PRIMARY_MAP"
                    && string.Equals(value.SourceId, descriptor.SourcePrimaryRecordId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(value.Sha256, descriptor.SourceMifSha256, StringComparison.Ordinal));
        }

        /// <summary>
        /// Accepts the MIF name either qualified by the GLOBAL.BSA archive or directly under
        /// ARENA_ORIGINAL, case-insensitively. For "X.MIF", both "ARENA_ORIGINAL/GLOBAL.BSA#X.MIF"
        /// and "arena_original/x.mif" match.
        /// </summary>
        private static bool IsExactPrimarySourceId(string value, string sourceMifName)
        {
            return string.Equals(value, "ARENA_ORIGINAL/GLOBAL.BSA#" + sourceMifName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "ARENA_ORIGINAL/" + sourceMifName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A JSON null literal deserializes to null and is turned into a data error here. Malformed
        /// JSON still surfaces as the serializer's JsonException.
        /// </summary>
        private static ArenaNormalizedMapPackage DeserializePackage(string value)
        {
            return JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(value, ReadOptions)
                ?? throw new InvalidDataException("SETTLEMENT_INTERIOR_TEMPLATE_PACKAGE_NULL");
        }

        /// <summary>
        /// Same null handling as DeserializePackage, with the manifest-specific error code.
        /// </summary>
        private static ArenaMapPackageManifestV01 DeserializeManifest(string value)
        {
            return JsonSerializer.Deserialize<ArenaMapPackageManifestV01>(value, ReadOptions)
                ?? throw new InvalidDataException("SETTLEMENT_INTERIOR_TEMPLATE_MANIFEST_NULL");
        }
    }
}
