/*
 * Turns a set of discovered mod packages into a load order in four passes over shared local state:
 * a candidate map keyed by mod id, a rejected list and a diagnostics list. The first pass drops
 * disabled mods and rejects invalid or duplicate ones. The second repeatedly rejects mods with
 * missing dependencies, out-of-range dependency versions or conflicts until nothing more is
 * removed. The third orders the remaining mods so that dependencies and load-after/load-before
 * targets come first, breaking ties by preferred order and then by id. The fourth rejects every
 * candidate the ordering could not place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.Modding
{
    public static class ArenaModLoadOrderResolverV01
    {
        public static ArenaModLoadOrderResolutionV01 Resolve(
            IEnumerable<ArenaLoadedModPackageV01> discovered,
            ISet<string>? enabledIds = null,
            IReadOnlyList<string>? preferredOrder = null)
        {
            var diagnostics = new List<ArenaModDiagnosticV01>();
            var rejected = new List<ArenaLoadedModPackageV01>();
            // Ids are compared without regard to case everywhere, so "ModA" and "moda" count as
            // the same mod.
            var candidates = new Dictionary<string, ArenaLoadedModPackageV01>(StringComparer.OrdinalIgnoreCase);

            // Step 1: prefilter by enabled + validity + duplicates.
            foreach (var mod in discovered)
            {
                // A null enabled set means every discovered mod is enabled; a disabled mod is
                // skipped without a diagnostic and is not added to the rejected list.
                if (enabledIds is not null && !enabledIds.Contains(mod.Manifest.Id))
                {
                    continue; // user disabled
                }

                // An invalid mod carries its own diagnostics, which are copied into the result
                // unchanged.
                if (!mod.IsValid)
                {
                    rejected.Add(mod);
                    diagnostics.AddRange(mod.Diagnostics);
                    continue;
                }

                // The first mod seen with an id wins; any later one with the same id is rejected,
                // so the result depends on the enumeration order of the discovered mods.
                if (candidates.ContainsKey(mod.Manifest.Id))
                {
                    rejected.Add(mod);
                    diagnostics.Add(new ArenaModDiagnosticV01(
                        "DUPLICATE_MOD_ID",
                        "ERROR",
                        mod.Manifest.Id,
                        $"Duplicate mod id '{mod.Manifest.Id}' at '{mod.SourcePath}'."));
                    continue;
                }

                candidates[mod.Manifest.Id] = mod;
            }

            // Step 2: dependency/version/conflict checks, fail-closed per mod.
            var changed = true;
            // Removing a mod can break the mods that depend on it, so the checks repeat until a
            // full pass removes nothing.
            while (changed)
            {
                changed = false;
                // The keys are copied and sorted, so removing entries while looping is allowed and
                // each pass visits mods in a fixed order; a mod removed earlier in the same pass
                // is skipped by the lookup below.
                foreach (var id in candidates.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray())
                {
                    if (!candidates.TryGetValue(id, out var mod))
                    {
                        continue;
                    }

                    var fail = false;

                    foreach (var dep in mod.Manifest.Dependencies)
                    {
                        if (!candidates.TryGetValue(dep.Id, out var depMod))
                        {
                            diagnostics.Add(new ArenaModDiagnosticV01(
                                "MISSING_DEPENDENCY",
                                "ERROR",
                                id,
                                $"Mod '{id}' requires missing/disabled dependency '{dep.Id}' (>= {dep.MinVersion})."));
                            fail = true;
                            break;
                        }

                        // If either version string fails to parse, the range check is skipped and
                        // the dependency is accepted as long as it is present.
                        if (ArenaSemVerV01.TryParse(depMod.Manifest.Version, out var depVersion) &&
                            ArenaSemVerV01.TryParse(dep.MinVersion, out var minVersion))
                        {
                            if (depVersion.CompareTo(minVersion) < 0)
                            {
                                diagnostics.Add(new ArenaModDiagnosticV01(
                                    "DEPENDENCY_VERSION_MISMATCH",
                                    "ERROR",
                                    id,
                                    $"Mod '{id}' requires '{dep.Id}' >= {minVersion}, found {depVersion}."));
                                fail = true;
                                break;
                            }

                            // A missing or blank maximum means there is no upper bound.
                            if (!string.IsNullOrWhiteSpace(dep.MaxVersion) &&
                                ArenaSemVerV01.TryParse(dep.MaxVersion, out var maxVersion) &&
                                depVersion.CompareTo(maxVersion) > 0)
                            {
                                diagnostics.Add(new ArenaModDiagnosticV01(
                                    "DEPENDENCY_VERSION_MISMATCH",
                                    "ERROR",
                                    id,
                                    $"Mod '{id}' requires '{dep.Id}' <= {maxVersion}, found {depVersion}."));
                                fail = true;
                                break;
                            }
                        }
                    }

                    if (!fail)
                    {
                        // A conflict only counts against mods that are still candidates. Because
                        // mods are visited in id order, if A and B both list each other, A is
                        // checked first and removed, and B then survives because A is gone.
                        foreach (var conflict in mod.Manifest.Conflicts)
                        {
                            if (!candidates.ContainsKey(conflict))
                            {
                                continue;
                            }

                            diagnostics.Add(new ArenaModDiagnosticV01(
                                "CONFLICT_DETECTED",
                                "ERROR",
                                id,
                                $"Mod '{id}' conflicts with active mod '{conflict}'."));
                            fail = true;
                            break;
                        }
                    }

                    // A failed mod gets exactly one diagnostic, for the first problem found,
                    // because each check loop breaks on its first failure.
                    if (fail)
                    {
                        candidates.Remove(id);
                        rejected.Add(mod);
                        changed = true;
                    }
                }
            }

            // Step 3: deterministic topological order.
            var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only the first occurrence of an id in the preferred order sets its rank, so a later
            // repeat does not move it.
            if (preferredOrder is not null)
            {
                for (var i = 0; i < preferredOrder.Count; i++)
                {
                    if (!rank.ContainsKey(preferredOrder[i]))
                    {
                        rank[preferredOrder[i]] = i;
                    }
                }
            }

            // Ids missing from the preferred order get the largest rank and sort after every
            // ranked id.
            int RankOf(string id) => rank.TryGetValue(id, out var idx) ? idx : int.MaxValue;
            int Compare(string left, string right)
            {
                var rankCompare = RankOf(left).CompareTo(RankOf(right));
                // Ranks decide first and case-insensitive id order breaks ties, so for example
                // unranked "beta" and "Alpha" come out as "Alpha", "beta".
                return rankCompare != 0 ? rankCompare : StringComparer.OrdinalIgnoreCase.Compare(left, right);
            }

            // An edge from X to Y means X must load before Y; the in-degree counts how many mods
            // must load before a given mod.
            var edges = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var indegree = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var id in candidates.Keys)
            {
                edges[id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                indegree[id] = 0;
            }

            // Self-edges and edges that name a mod which is not a candidate are ignored, so
            // load-after or load-before hints naming absent mods have no effect.
            void AddEdge(string before, string after)
            {
                if (string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (!candidates.ContainsKey(before) || !candidates.ContainsKey(after))
                {
                    return;
                }
                // The edge set ignores duplicates, so a dependency that is also listed as
                // load-after raises the in-degree only once.
                if (edges[before].Add(after))
                {
                    indegree[after]++;
                }
            }

            foreach (var mod in candidates.Values)
            {
                // dependency must precede dependent
                foreach (var dep in mod.Manifest.Dependencies)
                {
                    AddEdge(dep.Id, mod.Manifest.Id);
                }

                foreach (var after in mod.Manifest.LoadAfter)
                {
                    AddEdge(after, mod.Manifest.Id);
                }

                foreach (var before in mod.Manifest.LoadBefore)
                {
                    AddEdge(mod.Manifest.Id, before);
                }
            }

            // Mods that need nothing loaded before them seed the queue.
            var ready = new List<string>(indegree.Where(kv => kv.Value == 0).Select(kv => kv.Key));
            var ordered = new List<ArenaLoadedModPackageV01>();

            while (ready.Count > 0)
            {
                // Re-sorting on each step picks the lowest-ranked ready mod, which makes the order
                // deterministic whatever the dictionary ordering is.
                ready.Sort(Compare);
                var currentId = ready[0];
                ready.RemoveAt(0);

                ordered.Add(candidates[currentId]);

                // Placing a mod releases its successors; a successor becomes ready once every mod
                // it waits on has been placed.
                foreach (var downstream in edges[currentId])
                {
                    indegree[downstream]--;
                    if (indegree[downstream] == 0)
                    {
                        ready.Add(downstream);
                    }
                }
            }

            // Step 4: fail cycles closed.
            if (ordered.Count != candidates.Count)
            {
                // Every candidate left unplaced, whether on a cycle or waiting behind one, is
                // rejected in id order with a cycle diagnostic.
                foreach (var id in candidates.Keys
                             .Where(id => ordered.All(m => !string.Equals(m.Manifest.Id, id, StringComparison.OrdinalIgnoreCase)))
                             .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                             .ToArray())
                {
                    diagnostics.Add(new ArenaModDiagnosticV01(
                        "DEPENDENCY_CYCLE",
                        "ERROR",
                        id,
                        $"Mod '{id}' participates in a dependency/load-order cycle and was rejected."));
                    rejected.Add(candidates[id]);
                }
            }

            // Only the ordered mods become active; rejected mods appear in the order they were
            // rejected across the passes.
            return new ArenaModLoadOrderResolutionV01(ordered, rejected, diagnostics);
        }
    }
}
