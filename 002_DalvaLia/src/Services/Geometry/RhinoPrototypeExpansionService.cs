/*
 * Expands occurrence elements, meaning those with a non-blank prototype reference, into
 * world-placed instances of the prototype's geometry-bearing descendants. The constructor indexes
 * elements by id, keeping the first element for each id case-insensitively. It also groups
 * "isDecomposedBy" and "contains" relationships by source id. For each prototype root,
 * GetPrototypeItems walks that hierarchy breadth-first, accumulates placement transforms and
 * caches the kept items. Both Expand and GetPrototypeGeometryItemCount go through that cache.
 * Expand then puts the occurrence's hierarchy transform in front of each cached relative
 * transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry
{
    /// <summary>
    /// Resolves IfcOccurrence roots into prototype children and reusable geometry.
    /// </summary>
    internal sealed class RhinoPrototypeExpansionService
    {
        /// <summary>
        /// A prototype descendant paired with its transform relative to the prototype root.
        /// </summary>
        private sealed class PrototypeRelativeItem
        {
            public QuanelinElementDto Element { get; set; }
            public Transform RelativeTransform { get; set; }
        }

        /// <summary>
        /// A queue entry holding an element id and the transform accumulated from the prototype
        /// root down to it.
        /// </summary>
        private sealed class TraversalItem
        {
            public string Id { get; set; }
            public Transform Transform { get; set; }
        }

        private readonly Dictionary<string, QuanelinElementDto> _elementsById;
        private readonly Dictionary<string, List<QuanelinRelationshipDto>> _childrenBySource;
        /// <summary>
        /// Filled lazily, keyed case-insensitively by prototype root id, and never cleared for the
        /// lifetime of the service.
        /// </summary>
        private readonly Dictionary<string, List<PrototypeRelativeItem>> _prototypeCache =
            new Dictionary<string, List<PrototypeRelativeItem>>(StringComparer.OrdinalIgnoreCase);

        public RhinoPrototypeExpansionService(QuanelinModelDto model)
        {
            var elements = model == null ? Enumerable.Empty<QuanelinElementDto>() : model.Elements;
            // Ids that differ only in letter case collapse into one entry, and the first element
            // in model order is kept.
            _elementsById = elements
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Id))
                .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var relationships = model == null ? Enumerable.Empty<QuanelinRelationshipDto>() : model.Relationships;
            // Each source keeps all its hierarchy relationships in model order, and that order
            // sets the order in which children are visited.
            _childrenBySource = relationships
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.SourceId) && IsHierarchyRelationship(r.Type))
                .GroupBy(r => r.SourceId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        }

        public bool IsOccurrence(QuanelinElementDto element)
        {
            return element != null && !string.IsNullOrWhiteSpace(element.OccurrencePrototypeObjectRefId);
        }

        /// <summary>
        /// Returns 0 for a non-occurrence or a missing prototype. Otherwise it runs the walk, or
        /// reuses the cached one, and counts the kept items.
        /// </summary>
        public int GetPrototypeGeometryItemCount(QuanelinElementDto occurrenceRoot)
        {
            if (!IsOccurrence(occurrenceRoot))
            {
                return 0;
            }

            QuanelinElementDto prototypeRoot;
            if (!_elementsById.TryGetValue(occurrenceRoot.OccurrencePrototypeObjectRefId, out prototypeRoot) || prototypeRoot == null)
            {
                return 0;
            }

            return GetPrototypeItems(prototypeRoot.Id).Count;
        }

        public IList<RhinoPrototypeGeometryInstance> Expand(QuanelinElementDto occurrenceRoot)
        {
            var result = new List<RhinoPrototypeGeometryInstance>();
            if (!IsOccurrence(occurrenceRoot))
            {
                return result;
            }

            QuanelinElementDto prototypeRoot;
            if (!_elementsById.TryGetValue(occurrenceRoot.OccurrencePrototypeObjectRefId, out prototypeRoot) || prototypeRoot == null)
            {
                QuanelinLogger.Warn("[P4D-33389][Prototype] occurrence could not find prototype root. occurrence=" + (occurrenceRoot.Name ?? occurrenceRoot.Id) + "; prototype=" + occurrenceRoot.OccurrencePrototypeObjectRefId);
                return result;
            }

            // The occurrence transform goes on the left, so each item's prototype-relative
            // placement is applied first.
            Transform occurrenceTransform = RhinoGeometryTransform.ForHierarchy(occurrenceRoot);
            foreach (PrototypeRelativeItem item in GetPrototypeItems(prototypeRoot.Id))
            {
                result.Add(new RhinoPrototypeGeometryInstance
                {
                    SourceElement = item.Element,
                    WorldTransform = occurrenceTransform * item.RelativeTransform,
                    OccurrenceId = occurrenceRoot.Id,
                    PrototypeRootId = prototypeRoot.Id
                });
            }

            return result;
        }

        /// <summary>
        /// Breadth-first walk from the root, which itself starts at identity and is kept if it
        /// qualifies.
        /// </summary>
        private List<PrototypeRelativeItem> GetPrototypeItems(string prototypeRootId)
        {
            List<PrototypeRelativeItem> cached;
            if (_prototypeCache.TryGetValue(prototypeRootId, out cached))
            {
                return cached;
            }

            var result = new List<PrototypeRelativeItem>();
            var queue = new Queue<TraversalItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            queue.Enqueue(new TraversalItem { Id = prototypeRootId, Transform = Transform.Identity });
            while (queue.Count > 0)
            {
                TraversalItem current = queue.Dequeue();
                // An id reached along two paths is processed only on its first arrival, using the
                // transform of that shallowest path. The same check ends cycles.
                if (!seen.Add(current.Id))
                {
                    continue;
                }

                QuanelinElementDto element;
                // An id with no matching element is not kept, but its children are still
                // traversed.
                if (_elementsById.TryGetValue(current.Id, out element) && element != null)
                {
                    bool hasGeometry = element.PrimaryGeometryJson != null || element.DisplayGeometryJson != null;
                    bool structural = QuanelinStructuralClassifier.IsStructuralCandidate(element);
                    string semanticType = QuanelinStructuralClassifier.Normalize(element.Type);
                    // An element without geometry is kept only if it is a structural candidate and
                    // not semantic-only. For example, a geometry-less structural element whose
                    // type normalises to "structuralnode" is dropped. Any element with primary or
                    // display geometry is kept regardless of its type.
                    bool semanticOnly = semanticType.Contains("prototype") || semanticType == "structuralnode" || semanticType.EndsWith("criteria");

                    if (hasGeometry || (structural && !semanticOnly))
                    {
                        result.Add(new PrototypeRelativeItem
                        {
                            Element = element,
                            RelativeTransform = current.Transform
                        });
                    }
                }

                List<QuanelinRelationshipDto> children;
                if (_childrenBySource.TryGetValue(current.Id, out children) && children != null)
                {
                    foreach (QuanelinRelationshipDto relationship in children)
                    {
                        // A relationship without a placement adds no offset.
                        Transform step = relationship.Placement == null
                            ? Transform.Identity
                            : RhinoGeometryTransform.FromFrame(relationship.Placement);
                        // The step is applied before the parent's accumulated transform. For root
                        // → A (move x 10) → B (move y 5), B ends up with T(10,0,0)·T(0,5,0).
                        queue.Enqueue(new TraversalItem { Id = relationship.TargetId, Transform = current.Transform * step });
                    }
                }
            }

            // The cached list is the same object that callers receive. Expand copies its entries
            // into new instances, and the count method only reads it.
            _prototypeCache[prototypeRootId] = result;
            return result;
        }

        private static bool IsHierarchyRelationship(string type)
        {
            return string.Equals(type, "isDecomposedBy", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "contains", StringComparison.OrdinalIgnoreCase);
        }
    }
}
