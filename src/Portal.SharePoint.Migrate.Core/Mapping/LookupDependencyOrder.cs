/*
 * Works out the order in which lists are migrated, so that a list reached by another list's lookup
 * column is moved first, and writes user-facing notes that explain this order. Sort indexes the
 * lists, turns the lookup edges into a dependency graph, and then repeatedly places every list
 * whose dependencies are already placed, in input order. When no list is ready, it uses
 * ReachesItself to find a list on a cycle and drops that list's remaining dependencies. It records
 * each dropped pair with PairKey, so the notes report a cycle instead of an ordering. ListLabel
 * formats list names inside the notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Portal.SharePoint.Migrate.Core.Mapping
{
    public sealed record LookupListRef(string Id, string Title, string WebTitle);

    public sealed record LookupEdge(string SourceListId, string TargetListId, string FieldTitle);

    public sealed class LookupOrderResult
    {
        /// <summary>
        /// Holds the original Id strings of the input lists in migration order, with each kept list
        /// appearing once.
        /// </summary>
        public required IReadOnlyList<string> Order { get; init; }

        /// <summary>
        /// Notes come in this order: a general lookup line, one line per ordered edge, a cycle
        /// line, then the self-reference lines and the out-of-scope lines.
        /// </summary>
        public required IReadOnlyList<string> Notes { get; init; }
    }

    public static class LookupDependencyOrder
    {
        public static LookupOrderResult Sort(IReadOnlyList<LookupListRef> lists, IReadOnlyList<LookupEdge> edges)
        {
            // Keys are normalized ids, and the first list with a given id wins. Lists whose id
            // normalizes to empty are left out of both the order and the notes. The index
            // dictionary keeps each list's input position for tie-breaking.
            var byId = new Dictionary<string, LookupListRef>(StringComparer.OrdinalIgnoreCase);
            var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < lists.Count; i++)
            {
                string id = SharePointId.Normalize(lists[i].Id);
                if (id.Length != 0 && !byId.ContainsKey(id))
                {
                    byId[id] = lists[i];
                    index[id] = i;
                }
            }

            // dependsOn maps a list to the lists it looks up into, and dependents holds the
            // reverse. Both are sets, so a second column between the same two lists adds no extra
            // dependency.
            var dependsOn = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var dependents = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string id in byId.Keys)
            {
                dependsOn[id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                dependents[id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            var selfNotes = new List<string>();
            var missingNotes = new List<string>();
            var resolvedEdges = new List<(LookupEdge Edge, string Source, string Target)>();

            foreach (LookupEdge edge in edges)
            {
                string source = SharePointId.Normalize(edge.SourceListId);
                // An edge from a list outside the input is dropped without a note.
                if (!byId.TryGetValue(source, out LookupListRef sourceList))
                {
                    continue;
                }

                string target = SharePointId.Normalize(edge.TargetListId);
                if (target.Length == 0)
                {
                    continue;
                }

                if (target == source)
                {
                    selfNotes.Add($"Список {ListLabel(sourceList)}, колонка «{edge.FieldTitle}», ссылается на этот же список. Строки переносятся сразу, а ссылки проставляются следующим этапом, когда строки уже на месте.");
                    continue;
                }

                if (!byId.ContainsKey(target))
                {
                    missingNotes.Add($"Список {ListLabel(sourceList)}, колонка «{edge.FieldTitle}», ссылается на список, которого нет в области переноса. Колонка не создаётся, пока этот список не войдёт в перенос.");
                    continue;
                }

                // Each edge is still kept in resolvedEdges, so every column gets its own note even
                // when its list pair is already counted.
                if (dependsOn[source].Add(target))
                {
                    dependents[target].Add(source);
                }

                resolvedEdges.Add((edge, source, target));
            }

            // indegree counts the distinct lists that each list still waits for; a count of zero
            // means the list is ready.
            var indegree = dependsOn.ToDictionary(kv => kv.Key, kv => kv.Value.Count, StringComparer.OrdinalIgnoreCase);
            var remaining = new HashSet<string>(byId.Keys, StringComparer.OrdinalIgnoreCase);
            var order = new List<string>(byId.Count);
            var brokenPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int guard = 0;

            // Each pass either places at least one list or clears one list's dependencies, so a
            // cap of twice the list count plus two bounds the loop. Any lists left when the cap is
            // reached are appended further down.
            while (remaining.Count > 0 && guard++ < byId.Count * 2 + 2)
            {
                // Ready lists are taken in input order. Example: with inputs [A, B, C] and C
                // looking up into A, the first pass places A and B, and the second places C.
                var ready = remaining
                    .Where(id => indegree[id] == 0)
                    .OrderBy(id => index[id])
                    .ToList();

                if (ready.Count == 0)
                {
                    // Break a cycle at the earliest remaining list that lies on one: its lookups to other remaining lists are filled later.
                    string cycleStart = remaining.OrderBy(id => index[id]).First(id => ReachesItself(id, dependsOn, remaining));
                    foreach (string target in dependsOn[cycleStart].ToList())
                    {
                        if (remaining.Contains(target))
                        {
                            dependsOn[cycleStart].Remove(target);
                            dependents[target].Remove(cycleStart);
                            brokenPairs.Add(PairKey(cycleStart, target));
                        }
                    }

                    // Setting the count to zero lets the next pass place cycleStart. Lists that
                    // depend on it still wait for it as usual.
                    indegree[cycleStart] = 0;
                }
                else
                {
                    foreach (string id in ready)
                    {
                        order.Add(byId[id].Id);
                        remaining.Remove(id);
                        foreach (string dependent in dependents[id])
                        {
                            // This check keeps a count from going below zero.
                            if (indegree[dependent] > 0)
                            {
                                indegree[dependent]--;
                            }
                        }
                    }
                }
            }

            if (order.Count < byId.Count)
            {
                // Leftover lists are appended in input order, so no kept list is missing from the
                // result.
                foreach (string id in remaining.OrderBy(id => index[id]))
                {
                    order.Add(byId[id].Id);
                }
            }

            var notes = new List<string>();
            var edgeNotes = new List<string>();
            bool hasCycle = false;

            foreach (var (edge, source, target) in resolvedEdges)
            {
                LookupListRef sourceList = byId[source];
                LookupListRef targetList = byId[target];
                // PairKey ignores direction. Once A→B is cut, an edge B→A is also folded into the
                // single cycle note and gets no line of its own.
                if (brokenPairs.Contains(PairKey(source, target)))
                {
                    hasCycle = true;
                }
                else
                {
                    edgeNotes.Add($"Список {ListLabel(sourceList)}, колонка «{edge.FieldTitle}», ссылается на {ListLabel(targetList)}. Сначала переносится {ListLabel(targetList)}.");
                }
            }

            if (edgeNotes.Count > 0 || hasCycle)
            {
                notes.Add("Подстановки между списками, в том числе на разных дочерних сайтах, учитываются: список, на который ссылаются, переносится раньше списка с этой колонкой.");
            }

            notes.AddRange(edgeNotes);

            if (hasCycle)
            {
                notes.Add("Несколько списков ссылаются друг на друга по кругу. Они переносятся, а значения подстановки заполняются после строк, файлов и папок.");
            }

            notes.AddRange(selfNotes);
            notes.AddRange(missingNotes);

            return new LookupOrderResult { Order = order, Notes = notes };
        }

        /// <summary>
        /// True when the list's lookups, followed through lists still remaining, lead back to it.
        /// Every remaining list waits on another, so at least one of them does.
        /// </summary>
        private static bool ReachesItself(string start, Dictionary<string, HashSet<string>> dependsOn, HashSet<string> remaining)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The search starts from the direct targets of start, so meeting start again means a
            // cycle. Lists that are already placed are not expanded, and the seen set stops repeat
            // visits.
            var pending = new Stack<string>(dependsOn[start]);
            while (pending.Count > 0)
            {
                string id = pending.Pop();
                if (string.Equals(id, start, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (remaining.Contains(id) && seen.Add(id))
                {
                    foreach (string next in dependsOn[id])
                    {
                        pending.Push(next);
                    }
                }
            }

            return false;
        }

        private static string PairKey(string left, string right)
        {
            string first = SharePointId.Normalize(left);
            string second = SharePointId.Normalize(right);
            // Sorting the two ids makes the key independent of direction: ("b", "a") and ("a",
            // "b") both give "a|b", provided they normalize unchanged.
            if (string.Compare(first, second, StringComparison.OrdinalIgnoreCase) > 0)
            {
                return second + "|" + first;
            }

            return first + "|" + second;
        }

        private static string ListLabel(LookupListRef list)
        {
            // A list on a named site shows the site title after the list title.
            if (!string.IsNullOrWhiteSpace(list.WebTitle))
            {
                return $"«{list.Title}» (сайт «{list.WebTitle}»)";
            }

            return "«" + list.Title + "»";
        }
    }
}
