/*
 * Holds one imported model: its project, scenario and model identity, an optional scenario base
 * placement, and flat lists of elements and relationships. Lookups by element id and by
 * relationship source or target id go through case-insensitive dictionaries built on first use.
 * These are rebuilt whenever the list counts differ from the counts recorded at the last build.
 * Each lookup method calls EnsureLookupIndexes first, so callers can append to the lists and query
 * afterwards without a separate rebuild step.
 */
using System;
using System.Collections.Generic;

namespace DalvaLia.Models
{
    internal sealed class QuanelinModelDto
    {
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ScenarioId { get; set; }
        public string ScenarioName { get; set; }
        public string ModelId { get; set; }
        public string SourcePath { get; set; }
        public string SourceKind { get; set; }

        /// <summary>
        /// Elevation/base-offset delta from the active scenario BuildingTwin to the
        /// solved ModelTwin. Solved geometry is shifted by this delta in Rhino,
        /// matching Revit's scenario-overrides-model display semantics.
        /// </summary>
        public bool HasScenarioBasePlacement { get; set; }
        public QuanelinPlacementFrameDto ScenarioBasePlacement { get; set; }
        public List<QuanelinElementDto> Elements { get; } = new List<QuanelinElementDto>();
        public List<QuanelinRelationshipDto> Relationships { get; } = new List<QuanelinRelationshipDto>();
        /// <summary>
        /// Indexes built by EnsureLookupIndexes; they stay null until the first lookup.
        /// </summary>
        private Dictionary<string, QuanelinElementDto> _elementsById;
        private Dictionary<string, List<QuanelinRelationshipDto>> _relationshipsByTargetId;
        private Dictionary<string, List<QuanelinRelationshipDto>> _relationshipsBySourceId;
        /// <summary>
        /// Counts recorded at the last index build. The value -1 can never equal a list count, so
        /// the first check forces a build.
        /// </summary>
        private int _indexedElementCount = -1;
        private int _indexedRelationshipCount = -1;

        /// <summary>
        /// Staleness is judged only by the two counts. Replacing an element, changing an Id, or
        /// removing one item and adding another between lookups therefore keeps the earlier
        /// indexes.
        /// </summary>
        public void EnsureLookupIndexes()
        {
            if (_elementsById != null
                && _relationshipsByTargetId != null
                && _relationshipsBySourceId != null
                && _indexedElementCount == Elements.Count
                && _indexedRelationshipCount == Relationships.Count)
            {
                return;
            }

            // Ids compare case-insensitively, and null, blank and repeated ids are skipped. For
            // example, with elements "A" then "a", only the first is indexed, and both ids return
            // it.
            Dictionary<string, QuanelinElementDto> elementsById = new Dictionary<string, QuanelinElementDto>(StringComparer.OrdinalIgnoreCase);
            foreach (QuanelinElementDto element in Elements)
            {
                if (element != null
                    && !string.IsNullOrWhiteSpace(element.Id)
                    && !elementsById.ContainsKey(element.Id))
                {
                    elementsById.Add(element.Id, element);
                }
            }

            Dictionary<string, List<QuanelinRelationshipDto>> relationshipsByTargetId =
                new Dictionary<string, List<QuanelinRelationshipDto>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<QuanelinRelationshipDto>> relationshipsBySourceId =
                new Dictionary<string, List<QuanelinRelationshipDto>>(StringComparer.OrdinalIgnoreCase);
            // A relationship with both ids set lands in both maps, and one with a single blank id
            // lands only in the other map. Each list keeps the order of Relationships.
            foreach (QuanelinRelationshipDto relationship in Relationships)
            {
                if (relationship == null)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(relationship.TargetId))
                {
                    List<QuanelinRelationshipDto> list;
                    if (!relationshipsByTargetId.TryGetValue(relationship.TargetId, out list))
                    {
                        list = new List<QuanelinRelationshipDto>();
                        relationshipsByTargetId.Add(relationship.TargetId, list);
                    }

                    list.Add(relationship);
                }

                if (!string.IsNullOrWhiteSpace(relationship.SourceId))
                {
                    List<QuanelinRelationshipDto> list;
                    if (!relationshipsBySourceId.TryGetValue(relationship.SourceId, out list))
                    {
                        list = new List<QuanelinRelationshipDto>();
                        relationshipsBySourceId.Add(relationship.SourceId, list);
                    }

                    list.Add(relationship);
                }
            }

            // The new maps and counts are assigned only after both loops finish, so an exception
            // partway through leaves the previous indexes in place.
            _elementsById = elementsById;
            _relationshipsByTargetId = relationshipsByTargetId;
            _relationshipsBySourceId = relationshipsBySourceId;
            _indexedElementCount = Elements.Count;
            _indexedRelationshipCount = Relationships.Count;
        }

        public QuanelinElementDto GetElementById(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            EnsureLookupIndexes();
            QuanelinElementDto element;
            return _elementsById.TryGetValue(id, out element) ? element : null;
        }

        public IReadOnlyList<QuanelinRelationshipDto> GetRelationshipsByTargetId(string targetId)
        {
            if (string.IsNullOrWhiteSpace(targetId))
            {
                // Blank ids yield a shared empty array instead of null, so callers can iterate the
                // result without a null check.
                return Array.Empty<QuanelinRelationshipDto>();
            }

            EnsureLookupIndexes();
            List<QuanelinRelationshipDto> relationships;
            // The result is the index's own list, seen through IReadOnlyList, not a copy.
            return _relationshipsByTargetId.TryGetValue(targetId, out relationships)
                ? relationships
                : Array.Empty<QuanelinRelationshipDto>();
        }

        public IReadOnlyList<QuanelinRelationshipDto> GetRelationshipsBySourceId(string sourceId)
        {
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                return Array.Empty<QuanelinRelationshipDto>();
            }

            EnsureLookupIndexes();
            List<QuanelinRelationshipDto> relationships;
            return _relationshipsBySourceId.TryGetValue(sourceId, out relationships)
                ? relationships
                : Array.Empty<QuanelinRelationshipDto>();
        }

        /// <summary>
        /// Returns the first relationship pointing at targetId whose Type matches
        /// case-insensitively, in Relationships order. The source element is never examined, and
        /// false means no match or a blank argument.
        /// </summary>
        public bool TryFindParentRelationship(string targetId, string relationshipType, out QuanelinRelationshipDto relationship)
        {
            relationship = null;
            if (string.IsNullOrWhiteSpace(targetId) || string.IsNullOrWhiteSpace(relationshipType))
            {
                return false;
            }

            foreach (QuanelinRelationshipDto candidate in GetRelationshipsByTargetId(targetId))
            {
                if (candidate != null
                    && string.Equals(candidate.Type, relationshipType, StringComparison.OrdinalIgnoreCase))
                {
                    relationship = candidate;
                    return true;
                }
            }

            return false;
        }
    }
}
