/*
 * Classifies model elements for spatial visibility by comparing loosely normalized type, product
 * type and name strings against fixed vocabularies, and finds the storey an element sits on. The
 * predicates go through Normalize, so casing, spaces and punctuation in source data do not change
 * a match, and a null element yields false. FindPlacementStorey climbs parent links through the
 * model's relationships and, if that finds no storey, falls back to storey ids stored on the
 * element itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvaLia.Models;

namespace DalvaLia.Services
{
    internal static class QuanelinSpatialVisibilityRules
    {
        public const string SiteContextKey = "quanelin:siteContext";

        public static bool IsSiteContext(QuanelinElementDto element)
        {
            return element != null &&
                   IsSiteContext(element.Type, element.ProductType, element.Name);
        }

        /// <summary>
        /// Matches if any one of the three normalized strings hits the list, so a name alone is
        /// enough. For example, a name of "Boundary Buffer 5m" normalizes to "boundarybuffer5m" and
        /// passes the prefix test. Empty values never match because none of the terms is empty.
        /// </summary>
        public static bool IsSiteContext(string type, string productType, string name)
        {
            string[] values =
            {
                Normalize(type),
                Normalize(productType),
                Normalize(name)
            };

            return values.Any(value =>
                value == "site" ||
                value == "siteboundary" ||
                value == "plotboundary" ||
                value == "projectboundary" ||
                value == "parcelboundary" ||
                value == "siteoutline" ||
                value == "boundarybuffer" ||
                value == "siteboundarybuffer" ||
                value.StartsWith("boundarybuffer", StringComparison.Ordinal));
        }

        public static bool IsApartmentConfiguration(QuanelinElementDto element)
        {
            return element != null && Normalize(element.Type) == "apartmentconfiguration";
        }

        /// <summary>
        /// Nature is compared by exact case-insensitive equality rather than through Normalize, so
        /// a value with spaces or punctuation around "spatial" is rejected before the type is
        /// checked.
        /// </summary>
        public static bool IsRoofCoreVolume(QuanelinElementDto element)
        {
            if (element == null ||
                !string.Equals(element.Nature, "spatial", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            switch (Normalize(element.Type))
            {
                case "riser":
                case "stair":
                case "shaft":
                case "riserzone":
                case "stairzone":
                case "riserarea":
                case "stairarea":
                case "staircore":
                case "lift":
                case "liftarea":
                case "liftzone":
                case "liftcore":
                case "elevator":
                case "elevatorarea":
                case "elevatorcore":
                case "verticalshaft":
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsStorey(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            string normalized = Normalize(element.Type);
            return normalized == "storey" ||
                   normalized == "level" ||
                   normalized == "rooflevel";
        }

        /// <summary>
        /// Only storeys qualify. After that, either the type is rooflevel or the normalized name
        /// looks like a roof marker: "Level RF" becomes "levelrf", and "Roof Terrace" contains
        /// "roof".
        /// </summary>
        public static bool IsRoofStorey(QuanelinElementDto element)
        {
            if (!IsStorey(element))
            {
                return false;
            }

            string normalizedName = Normalize(element.Name);
            return Normalize(element.Type) == "rooflevel" ||
                   normalizedName.Contains("roof") ||
                   normalizedName == "r" ||
                   normalizedName == "rf" ||
                   normalizedName == "storeyr" ||
                   normalizedName == "storeyrf" ||
                   normalizedName == "levelr" ||
                   normalizedName == "levelrf";
        }

        /// <summary>
        /// Returns the nearest ancestor that passes IsStorey; the element itself is never tested,
        /// only its parents.
        /// </summary>
        public static QuanelinElementDto FindPlacementStorey(
            QuanelinModelDto model,
            QuanelinElementDto element)
        {
            if (model == null || element == null)
            {
                return null;
            }

            // An id already visited stops the walk, so a cycle in the parent links ends the loop
            // instead of repeating forever; ids are compared ignoring case.
            HashSet<string> visited =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string currentId = element.Id;
            while (!string.IsNullOrWhiteSpace(currentId) && visited.Add(currentId))
            {
                QuanelinRelationshipDto parent;
                // An isDecomposedBy relationship is preferred; contains is tried only when the
                // first lookup fails.
                if (!model.TryFindParentRelationship(
                        currentId,
                        "isDecomposedBy",
                        out parent))
                {
                    model.TryFindParentRelationship(
                        currentId,
                        "contains",
                        out parent);
                }

                // When neither lookup yields a relationship, the current element's own ParentId is
                // used; otherwise the relationship's source is taken as the parent.
                string parentId = parent == null
                    ? model.GetElementById(currentId)?.ParentId
                    : parent.SourceId;
                if (string.IsNullOrWhiteSpace(parentId))
                {
                    break;
                }

                QuanelinElementDto parentElement = model.GetElementById(parentId);
                if (parentElement == null)
                {
                    break;
                }

                if (IsStorey(parentElement))
                {
                    return parentElement;
                }

                // A non-storey parent becomes the next element to climb from.
                currentId = parentElement.Id;
            }

            // Used only when the walk ends without a storey; the Revit parent storey wins over
            // StoreyId when it is a storey, and the result must still pass IsStorey.
            QuanelinElementDto fallbackStorey = model.GetElementById(
                element.RevitParentStoreyId);
            if (!IsStorey(fallbackStorey))
            {
                fallbackStorey = model.GetElementById(element.StoreyId);
            }

            return IsStorey(fallbackStorey) ? fallbackStorey : null;
        }

        /// <summary>
        /// Keeps only letters and digits and lowercases them invariantly, e.g. "Site-Boundary"
        /// becomes "siteboundary"; null or whitespace gives an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : new string(value
                    .Where(char.IsLetterOrDigit)
                    .Select(char.ToLowerInvariant)
                    .ToArray());
        }
    }
}
