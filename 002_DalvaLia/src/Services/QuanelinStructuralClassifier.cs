/*
 * Decides whether a model element should be treated as a structural member, and which kind of
 * member it resembles, from its nature, type, product type, name and source mapping fields.
 * IsStructuralCandidate applies ordered overrides first and only then falls back to the shape
 * predicates, which are public and can also be called on their own. All comparisons run on
 * Normalize output, so the vocabularies below are written in lowercase with no spaces or
 * punctuation.
 */
using System;
using System.Text;
using DalvaLia.Models;

namespace DalvaLia.Services
{
    internal static class QuanelinStructuralClassifier
    {
        /// <summary>
        /// The order of checks decides conflicts: nature wins over everything, then type
        /// exclusions, then the Revit source category, then shape. For example, Nature "Spatial"
        /// with Type "Slab" is rejected, while an empty nature with Type "Floor" reaches IsSlabLike
        /// and is accepted.
        /// </summary>
        public static bool IsStructuralCandidate(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            string nature = Normalize(element.Nature);
            if (nature == "structural")
            {
                return true;
            }

            if (nature == "spatial" ||
                nature == "services" ||
                nature == "service" ||
                nature == "criteria" ||
                nature == "context" ||
                nature == "system" ||
                nature == "skeletal")
            {
                return false;
            }

            string type = Normalize(element.Type);
            // Structural nodes and any type ending in criteria, such as "Load Criteria" normalized
            // to "loadcriteria", are excluded even where a later shape test would match them.
            if (type == "structuralnode" ||
                type.EndsWith("criteria", StringComparison.Ordinal))
            {
                return false;
            }

            string sourceCategory =
                Normalize(element.MapperConfigSourceRevitCategory);
            // Both the plural and singular foundation spellings are accepted here, while
            // IsPileCapLike recognizes only the plural category.
            if (sourceCategory == "structuralcolumns" ||
                sourceCategory == "structuralframing" ||
                sourceCategory == "structuralfoundations" ||
                sourceCategory == "structuralfoundation")
            {
                return true;
            }

            return IsPileLike(element) ||
                   IsPileCapLike(element) ||
                   IsColumnLike(element) ||
                   IsBeamLike(element) ||
                   IsSlabLike(element) ||
                   IsWallLike(element);
        }

        public static bool IsPileLike(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            string type = Normalize(element.Type);
            string productType = Normalize(element.ProductType);
            string resolutionType =
                Normalize(element.SourceFamilyMappingTypeResolution);
            string sourceFamily =
                Normalize(element.SourceFamilyMappingFamily);
            // Any one field is enough. ProductType "RC Bored Pile" normalizes to "rcboredpile" and
            // passes the suffix test, and a mapping family containing bored pile passes the
            // containment test.
            return type == "pile" ||
                   type == "boredpile" ||
                   productType == "boredpile" ||
                   productType.EndsWith("boredpile", StringComparison.Ordinal) ||
                   resolutionType == "pile" ||
                   sourceFamily.Contains("boredpile");
        }

        public static bool IsPileCapLike(QuanelinElementDto element)
        {
            // Piles are excluded first so that an element is never both pile-like and
            // pile-cap-like, even if its family or category names a pile cap.
            if (element == null || IsPileLike(element))
            {
                return false;
            }

            string type = Normalize(element.Type);
            string productType = Normalize(element.ProductType);
            string sourceFamily =
                Normalize(element.SourceFamilyMappingFamily);
            string sourceCategory =
                Normalize(element.MapperConfigSourceRevitCategory);
            return type == "pilecap" ||
                   type == "foundation" ||
                   type == "foundationpad" ||
                   type == "footing" ||
                   productType == "rcpilecap" ||
                   productType.Contains("pilecap") ||
                   sourceFamily.Contains("pilecap") ||
                   sourceCategory == "structuralfoundations";
        }

        public static bool IsColumnLike(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            string type = Normalize(element.Type);
            string productType = Normalize(element.ProductType);
            string sourceCategory =
                Normalize(element.MapperConfigSourceRevitCategory);
            // Suffix matching catches product types like "Precast RC Column". A product type with
            // text after column, such as "columnbase", does not match.
            return type == "column" ||
                   sourceCategory == "structuralcolumns" ||
                   productType == "precastrccolumn" ||
                   productType.EndsWith("column", StringComparison.Ordinal);
        }

        public static bool IsBeamLike(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            string type = Normalize(element.Type);
            string productType = Normalize(element.ProductType);
            string sourceCategory =
                Normalize(element.MapperConfigSourceRevitCategory);
            string name = Normalize(element.Name);
            // Generic elements are accepted only through a beam product type or a joist name. For
            // example, Type "Generic" with Name "Timber Joist 1" normalizes to "timberjoist1" and
            // passes.
            return type == "beam" ||
                   type == "joist" ||
                   sourceCategory == "structuralframing" ||
                   productType.EndsWith("beam", StringComparison.Ordinal) ||
                   (type == "generic" &&
                    (productType.Contains("beam") ||
                     name.Contains("joist")));
        }

        public static bool IsSlabLike(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            string type = Normalize(element.Type);
            string productType = Normalize(element.ProductType);
            // Product type uses containment, so any product type mentioning slab, floor or roof
            // anywhere, like "Roof Panel", counts; staircase types are grouped with slabs.
            return type == "slab" ||
                   type == "structuralslab" ||
                   type == "floor" ||
                   type == "roof" ||
                   type == "stairlandingslab" ||
                   type == "staircase" ||
                   productType.Contains("slab") ||
                   productType.Contains("floor") ||
                   productType.Contains("roof");
        }

        public static bool IsWallLike(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            string type = Normalize(element.Type);
            string productType = Normalize(element.ProductType);
            // Suffix match on product type, so "Curtain Wall", normalized to "curtainwall", counts
            // as wall-like.
            return type == "wall" ||
                   type == "structuralwall" ||
                   productType.EndsWith("wall", StringComparison.Ordinal);
        }

        /// <summary>
        /// Letters and digits are kept and lowercased with the invariant culture, and everything
        /// else is dropped; e.g. "Structural Columns" becomes "structuralcolumns". Null or
        /// whitespace returns an empty string, which matches none of the non-empty terms used
        /// above.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                if (char.IsLetterOrDigit(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                }
            }

            return builder.ToString();
        }
    }
}
