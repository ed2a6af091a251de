/*
 * Builds a fixed in-memory model with five elements on one storey: two columns, a beam, a slab and
 * a wall. Every element carries an explicit colour, so ResolveColor returns that colour directly
 * instead of matching keywords.
 */
using System.Drawing;
using DalvaLia.Models;

namespace DalvaLia.Services
{
    internal static class QuanelinSampleModelFactory
    {
        /// <summary>
        /// Each call returns a new model. Its scenario name appears in every object name, for
        /// example 'QUANELIN | Rhino POC Scenario | Physical | column | POC Column 01 | poc-colu'.
        /// </summary>
        public static QuanelinModelDto CreateSampleModel()
        {
            // The numbers line up. The beam's Z of 3.20 equals the column height, and its X of 2.5
            // lies midway between columns placed 5.0 apart, which matches its length of 5.0. The
            // slab's Z of 3.60 is 3.20 plus the beam's 0.40 height.
            return new QuanelinModelDto
            {
                ProjectId = "rhino-poc-project",
                ProjectName = "Rhino POC Project",
                ScenarioId = "rhino-poc-scenario",
                ScenarioName = "Rhino POC Scenario",
                ModelId = "rhino-poc-model",
                SourceKind = "sample",
                Elements =
                {
                    new QuanelinElementDto
                    {
                        // The nature "physical" is not one of the known categories, so these
                        // elements appear under a humanised "Physical" layer group, such as
                        // "QUANELIN - Physical - Column".
                        Id = "poc-column-01",
                        Name = "POC Column 01",
                        Type = "column",
                        Nature = "physical",
                        ProductType = "column",
                        StoreyId = "Storey 01",
                        Position = new QuanelinVector3Dto { X = 0.0, Y = 0.0, Z = 0.0 },
                        Width = 0.45,
                        Depth = 0.45,
                        Height = 3.20,
                        Color = Color.FromArgb(150, 170, 190)
                    },
                    new QuanelinElementDto
                    {
                        Id = "poc-column-02",
                        Name = "POC Column 02",
                        Type = "column",
                        Nature = "physical",
                        ProductType = "column",
                        StoreyId = "Storey 01",
                        Position = new QuanelinVector3Dto { X = 5.0, Y = 0.0, Z = 0.0 },
                        Width = 0.45,
                        Depth = 0.45,
                        Height = 3.20,
                        Color = Color.FromArgb(150, 170, 190)
                    },
                    new QuanelinElementDto
                    {
                        Id = "poc-beam-01",
                        Name = "POC Beam 01",
                        Type = "beam",
                        Nature = "physical",
                        ProductType = "beam",
                        StoreyId = "Storey 01",
                        Position = new QuanelinVector3Dto { X = 2.5, Y = 0.0, Z = 3.20 },
                        Length = 5.0,
                        Width = 0.30,
                        Height = 0.40,
                        Color = Color.FromArgb(120, 140, 160)
                    },
                    new QuanelinElementDto
                    {
                        Id = "poc-slab-01",
                        Name = "POC Slab 01",
                        Type = "slab",
                        Nature = "physical",
                        ProductType = "slab",
                        StoreyId = "Storey 01",
                        Position = new QuanelinVector3Dto { X = 2.5, Y = 2.5, Z = 3.60 },
                        Length = 6.0,
                        Width = 5.0,
                        Thickness = 0.25,
                        Color = Color.FromArgb(210, 210, 210)
                    },
                    new QuanelinElementDto
                    {
                        Id = "poc-wall-01",
                        Name = "POC Wall 01",
                        Type = "wall",
                        Nature = "physical",
                        ProductType = "wall",
                        StoreyId = "Storey 01",
                        Position = new QuanelinVector3Dto { X = 2.5, Y = 4.8, Z = 0.0 },
                        Length = 5.0,
                        Thickness = 0.20,
                        Height = 3.00,
                        Color = Color.FromArgb(200, 185, 175)
                    }
                }
            };
        }
    }
}
