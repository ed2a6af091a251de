/*
 * Replays the main window's flows in the window's own call order against the in-process platform
 * server and host, then checks the document, the runtime state and the events the server received.
 * OpenScenario must run first: it signs in, stores the session in QuanelinRuntimeState.Current and
 * selects a project and scenario, whose SelectedModelId the other helpers read. LoadModel fetches
 * and parses a model, Stamp copies the selection onto it, and RunGeneration runs the generate
 * command. GenerateScenario, AccessBuildings and GenerateBuilding chain these steps, and the two
 * generation helpers end by posting a scenario_loaded event that WaitForEvent polls for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalvaLia.Models;
using DalvaLia.Services;
using DalvaLia.Services.Events;
using Newtonsoft.Json.Linq;
using Quanelin.Core.Models;
using Quanelin.Core.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace DalvaLia.Tests
{
    /// <summary>
    /// The main window's flows, made through the same calls in the same order as the window makes
    /// them, against the platform and host stand-ins.
    /// </summary>
    public class WindowFlowTests
    {
        private static QuanelinRuntimeState State => QuanelinRuntimeState.Current;

        /// <summary>Log in, fetch projects, open the project and select its scenario.</summary>
        private static void OpenScenario(string projectId, string scenarioId)
        {
            TestPlatform.StartHost();
            // Signs in through the auth service configured for the platform URL, blocking on the
            // task; GetResult rethrows a failure directly rather than wrapped in an
            // AggregateException.
            AuthDto auth = new QuanelinAuthService(TestPlatform.LoginConfig("anna@company.example"))
                .AuthenticateAsync("anna@company.example", "anna-pass-1").GetAwaiter().GetResult();
            // Stores the session and URL in the runtime state, which CreateApiClient then uses for
            // every call below.
            State.CompleteRealLogin(auth, TestPlatform.Url);
            // Projects from every portfolio scope; Single below fails if the id is missing or
            // repeated.
            State.SetProjectsFromCore(State.CreateApiClient().GetProjectsAsync(new ProjectQuery { Scope = ProjectPortfolioScope.All }, CancellationToken.None).GetAwaiter().GetResult());
            State.SelectProject(State.Projects.Single(p => p.Id == projectId));
            // Scenarios are fetched only after the project is selected, and selecting the scenario
            // fixes the SelectedModelId the later helpers use.
            State.SetScenariosFromCore(State.CreateApiClient().GetScenariosAsync(projectId).GetAwaiter().GetResult());
            State.SelectScenario(State.Scenarios.Single(s => s.Id == scenarioId));
        }

        private static QuanelinModelDto LoadModel(string modelId)
        {
            string raw = State.CreateApiClient().GetModelRawJsonAsync(modelId).GetAwaiter().GetResult();
            return QuanelinJsonModelLoader.LoadFromJsonAsync(raw, CancellationToken.None).GetAwaiter().GetResult();
        }

        private static void Stamp(QuanelinModelDto model, string modelId, string sourceKind)
        {
            // Copies the current selection plus the given model id and source kind onto the model
            // before it is generated.
            model.ProjectId = State.SelectedProjectId;
            model.ProjectName = State.SelectedProjectName;
            model.ScenarioId = State.SelectedScenarioId;
            model.ScenarioName = State.SelectedScenarioName;
            model.ModelId = modelId;
            model.SourceKind = sourceKind;
        }

        /// <summary>Runs the generation command as the window does, with its options in the runtime state.</summary>
        private static void RunGeneration(QuanelinGenerationDisciplineFilter filter, QuanelinMetadataMode metadataMode)
        {
            // The requested values and the active options carry the same filter and mode, so the
            // command sees one consistent set whichever it reads.
            State.RequestedGenerationDisciplineFilter = filter;
            State.RequestedGenerationMetadataMode = metadataMode;
            State.ActiveGenerationOptions = new QuanelinGenerationOptions
            {
                CancellationToken = CancellationToken.None,
                ProgressInterval = 50,
                PumpRhinoMessages = true,
                DisciplineFilter = filter,
                MetadataMode = metadataMode
            };
            try
            {
                Assert.True(RhinoApp.RunScript("_QuanelinGenerateModel", false));
            }
            finally
            {
                // Cleared in finally so no later command run, here or in another test class,
                // reuses these options, even when the assertion fails.
                State.ActiveGenerationOptions = null;
            }
        }

        /// <summary>GenerateSelectedScenarioModelAsync with a session.</summary>
        private static void GenerateScenario(QuanelinMetadataMode metadataMode)
        {
            QuanelinModelDto model = LoadModel(State.SelectedModelId);
            Stamp(model, State.SelectedModelId, "api-site-model");
            // Also kept as CurrentSiteModel, where GenerateBuilding later looks for the scenario
            // base placement.
            State.CurrentSiteModel = model;
            State.CurrentModel = model;
            RunGeneration(QuanelinGenerationDisciplineFilter.All, metadataMode);
            // The import mode follows the metadata mode: MapperConfigExtended gives
            // "create-geometry-plus" and anything else "create-geometry", which the event test
            // reads back for IdOnly.
            new ScenarioEventService().TrackScenarioLoaded(
                State.SelectedProjectId, State.SelectedProjectName, State.SelectedScenarioId, State.SelectedScenarioName, State.SelectedModelId,
                metadataMode == QuanelinMetadataMode.MapperConfigExtended ? "create-geometry-plus" : "create-geometry",
                "site",
                new Dictionary<string, object> { { "metadataMode", metadataMode.ToString() }, { "siteModelId", State.SelectedModelId } });
        }

        /// <summary>AccessSelectedScenarioBuildingsAsync, behind its licence gate.</summary>
        private static void AccessBuildings()
        {
            // One download serves both steps: the parsed and stamped site model, and the solved
            // buildings extracted from the same raw JSON with that model and the site model id.
            string raw = State.CreateApiClient().GetModelRawJsonAsync(State.SelectedModelId).GetAwaiter().GetResult();
            QuanelinModelDto siteModel = QuanelinJsonModelLoader.LoadFromJsonAsync(raw, CancellationToken.None).GetAwaiter().GetResult();
            Stamp(siteModel, State.SelectedModelId, "api-site-model");
            State.SetBuildings(QuanelinJsonModelLoader.ExtractSolvedBuildingsFromJson(raw, siteModel, State.SelectedModelId));
            State.CurrentSiteModel = siteModel;
            State.CurrentModel = siteModel;
        }

        /// <summary>GenerateSelectedBuildingModelAsync for the selected building.</summary>
        private static void GenerateBuilding(string generationMode, QuanelinGenerationDisciplineFilter filter)
        {
            // Matched case-insensitively to the selected building; First fails if none matches.
            QuanelinBuildingDto building = State.Buildings.First(b => string.Equals(b.BuildingId, State.SelectedBuildingId, StringComparison.OrdinalIgnoreCase));
            QuanelinModelDto buildingModel = LoadModel(building.SolvedModelId);
            QuanelinModelDto siteModel = State.CurrentSiteModel;
            // Placement precedence: the site model's scenario base placement wins, then the
            // building element's own placement, else the model stays as loaded. In the river
            // scenario the first branch applies and shifts each object by +100 in X and +50 in Y.
            if (siteModel != null && siteModel.HasScenarioBasePlacement)
                QuanelinJsonModelLoader.ApplyParentPlacement(buildingModel, siteModel.ScenarioBasePlacement);
            else if (building.SiteBuildingElement != null && building.SiteBuildingElement.HasPlacement)
                QuanelinJsonModelLoader.ApplyParentPlacement(buildingModel, building.SiteBuildingElement);
            Stamp(buildingModel, building.SolvedModelId, generationMode);
            State.CurrentModel = buildingModel;
            // Building runs always use IdOnly metadata; only the discipline filter varies.
            RunGeneration(filter, QuanelinMetadataMode.IdOnly);
            // The event's discipline is the filter name in lower case, for example Structural
            // gives "structural", alongside the site model and building ids.
            new ScenarioEventService().TrackScenarioLoaded(
                State.SelectedProjectId, State.SelectedProjectName, State.SelectedScenarioId, State.SelectedScenarioName, building.SolvedModelId,
                generationMode, "building",
                new Dictionary<string, object> { { "discipline", filter.ToString().ToLowerInvariant() }, { "siteModelId", State.SelectedModelId }, { "buildingId", building.BuildingId } });
        }

        private static Dictionary<string, int> CountsById()
        {
            // Keyed by quanelin:id with the object count per id; ToDictionary rejects a null key,
            // so every object in the document must carry an id.
            return RhinoDoc.ActiveDoc.Objects.GroupBy(o => o.Attributes.GetUserString("quanelin:id")).ToDictionary(g => g.Key, g => g.Count());
        }

        private static Point3d Min(RhinoObject rhinoObject)
        {
            // The per-axis minimum of the object's points, used as a position to compare before
            // and after placement.
            List<Point3d> points = rhinoObject.Geometry.Points.ToList();
            return new Point3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
        }

        private static JObject WaitForEvent(int before)
        {
            // Polls up to 100 times at 50 ms, about five seconds, until more events than before
            // have arrived; Single then requires exactly one new event and fails on none or
            // several.
            for (int i = 0; i < 100 && TestPlatform.Platform.ReceivedEvents.Count <= before; i++)
                Thread.Sleep(50);
            return TestPlatform.Platform.ReceivedEvents.Skip(before).Single();
        }

        [Fact]
        public void ScenarioGenerationCreatesTheSiteModel_WithStandardPropertiesOnlyForCreateGeometryPlusPlus()
        {
            OpenScenario("prj-river", "scn-river-base");

            // IdOnly yields only the two site elements, each tagged with the model id and without
            // name or facet strings.
            GenerateScenario(QuanelinMetadataMode.IdOnly);
            Assert.Equal(new[] { "parking-1", "site-boundary" }, CountsById().Keys.OrderBy(k => k));
            Assert.All(RhinoDoc.ActiveDoc.Objects, o =>
            {
                Assert.Equal("site-river-01", o.Attributes.GetUserString("quanelin:modelId"));
                Assert.Null(o.Attributes.GetUserString("quanelin:name"));
                Assert.Null(o.Attributes.GetUserString("quanelin:facets"));
            });

            // Regenerating with extended metadata adds name, type and dynamic facets; the count
            // stays at two, so the IdOnly objects were replaced rather than kept.
            GenerateScenario(QuanelinMetadataMode.MapperConfigExtended);
            RhinoObject parking = Assert.Single(RhinoDoc.ActiveDoc.Objects, o => o.Attributes.GetUserString("quanelin:id") == "parking-1");
            Assert.Equal("Visitor parking", parking.Attributes.GetUserString("quanelin:name"));
            Assert.Equal("parking", parking.Attributes.GetUserString("quanelin:type"));
            Assert.Contains("\"area\"", parking.Attributes.GetUserString("quanelin:dynamicFacets"));
            Assert.Equal(2, RhinoDoc.ActiveDoc.Objects.Count());
        }

        [Fact]
        public async Task AccessBuildingsIsRefusedByTheGate_AndBehindItTheSolvedBuildingsAreListed()
        {
            OpenScenario("prj-river", "scn-river-base");

            // The gate refuses this user, but AccessBuildings below performs the data steps
            // directly, so the building listing is checked on its own.
            Assert.False((await new AccessBuildingConfigService().EvaluateAccessAsync(State.Auth)).CanAccess);

            AccessBuildings();
            QuanelinBuildingDto building = Assert.Single(State.Buildings);
            Assert.Equal("bld-a", building.BuildingId);
            Assert.Equal("Block A", building.Name);
            Assert.Equal("building-river-a", building.SolvedModelId);
            Assert.Equal("site-river-01", building.SiteModelId);
            Assert.True(State.CurrentSiteModel.HasScenarioBasePlacement);
        }

        [Fact]
        public void BuildingGenerationIsPlacedByTheSiteModelAndFollowsEachDisciplineFilter()
        {
            OpenScenario("prj-river", "scn-river-base");
            AccessBuildings();
            // The scenario has a single building, which becomes the selected building
            // GenerateBuilding looks up.
            State.SelectBuilding(State.Buildings.Single());

            // The same model unplaced, as the reference for the SITE base placement.
            QuanelinModelDto unplaced = LoadModel("building-river-a");
            Stamp(unplaced, "building-river-a", "building-geometry");
            State.CurrentModel = unplaced;
            RunGeneration(QuanelinGenerationDisciplineFilter.All, QuanelinMetadataMode.IdOnly);
            // Minimum point of the first object for each id, from the run without placement, as
            // the reference for the placed run.
            Dictionary<string, Point3d> unplacedMin = RhinoDoc.ActiveDoc.Objects.GroupBy(o => o.Attributes.GetUserString("quanelin:id")).ToDictionary(g => g.Key, g => Min(g.First()));

            GenerateBuilding("building-geometry", QuanelinGenerationDisciplineFilter.All);
            Dictionary<string, int> all = CountsById();
            Assert.Equal(new[] { "apt-101", "beam-1", "cap-1", "col-1", "corr-1", "duct-1", "equip-1", "found-1", "pile-1", "proto-dock-leveller", "tray-1", "wall-1" }, all.Keys.OrderBy(k => k));
            // Two ids produce two objects each; every other id produces one.
            Assert.Equal(2, all["equip-1"]);
            Assert.Equal(2, all["found-1"]);
            foreach (RhinoObject placed in RhinoDoc.ActiveDoc.Objects.GroupBy(o => o.Attributes.GetUserString("quanelin:id")).Select(g => g.First()))
            {
                Point3d before = unplacedMin[placed.Attributes.GetUserString("quanelin:id")];
                // Each first object must sit at its unplaced minimum shifted by (100, 50, 0),
                // within 1e-6: a minimum at (2, 3, 0) must now be at (102, 53, 0).
                Assert.True(Min(placed).EpsilonEquals(new Point3d(before.X + 100, before.Y + 50, before.Z), 1e-6), placed.Attributes.Name + " was not moved by the SITE placement");
            }

            GenerateBuilding("building-spatial", QuanelinGenerationDisciplineFilter.Spatial);
            GenerateBuilding("building-structural", QuanelinGenerationDisciplineFilter.Structural);
            GenerateBuilding("building-services", QuanelinGenerationDisciplineFilter.Services);
            // Each filtered run replaces its own discipline's objects and leaves the others.
            Assert.Equal(all, CountsById());

            // After each Clear a single filter yields only its discipline: 6 structural, 2 spatial
            // and 4 services ids, together the twelve ids of the All run.
            RhinoApp.RunScript("_QuanelinClear", false);
            GenerateBuilding("building-structural", QuanelinGenerationDisciplineFilter.Structural);
            Assert.Equal(new[] { "beam-1", "cap-1", "col-1", "found-1", "pile-1", "wall-1" }, CountsById().Keys.OrderBy(k => k));
            RhinoApp.RunScript("_QuanelinClear", false);
            GenerateBuilding("building-spatial", QuanelinGenerationDisciplineFilter.Spatial);
            Assert.Equal(new[] { "apt-101", "corr-1" }, CountsById().Keys.OrderBy(k => k));
            RhinoApp.RunScript("_QuanelinClear", false);
            GenerateBuilding("building-services", QuanelinGenerationDisciplineFilter.Services);
            Assert.Equal(new[] { "duct-1", "equip-1", "proto-dock-leveller", "tray-1" }, CountsById().Keys.OrderBy(k => k));
        }

        [Fact]
        public void EachGenerationPostsAScenarioLoadedEvent_AndNoneIsSentWithoutASession()
        {
            OpenScenario("prj-river", "scn-river-base");
            // Counted beforehand so WaitForEvent only looks at events posted after this point.
            int before = TestPlatform.Platform.ReceivedEvents.Count;

            GenerateScenario(QuanelinMetadataMode.IdOnly);

            JObject received = WaitForEvent(before);
            Assert.Equal("scenario_loaded", (string)received["eventName"]);
            Assert.Equal("rhino", (string)received["source"]);
            Assert.Equal("user-anna", (string)received["userId"]);
            Assert.Equal("prj-river", (string)received["projectId"]);
            Assert.Equal("scn-river-base", (string)received["scenarioId"]);
            Assert.Equal("site-river-01", (string)received["modelId"]);
            Assert.Equal("create-geometry", (string)received["properties"]["importMode"]);
            Assert.Equal("site", (string)received["properties"]["modelType"]);
            Assert.Equal("Riverside Flats", (string)received["properties"]["projectName"]);
            Assert.Equal("IdOnly", (string)received["properties"]["metadataMode"]);

            var logged = new List<string>();
            // Messages are added under a lock and read through ToArray snapshots while polling,
            // since logging may arrive from another thread.
            Action<string> listener = message => { lock (logged) logged.Add(message); };
            QuanelinLogger.MessageLogged += listener;
            // With the session cleared, tracking must log the warning polled for below and post
            // nothing, so the server's event count stays the same.
            SessionManager.Instance.SetAuth(null);
            try
            {
                int count = TestPlatform.Platform.ReceivedEvents.Count;
                new ScenarioEventService().TrackScenarioLoaded("prj-river", "Riverside Flats", "scn-river-base", "Baseline", "site-river-01", "create-geometry", "site");
                for (int i = 0; i < 100 && !logged.ToArray().Any(m => m.Contains("No active authenticated QUANELIN session")); i++)
                    Thread.Sleep(50);
                Assert.Contains(logged.ToArray(), m => m.Contains("No active authenticated QUANELIN session"));
                Assert.Equal(count, TestPlatform.Platform.ReceivedEvents.Count);
            }
            finally
            {
                QuanelinLogger.MessageLogged -= listener;
            }
        }

        [Fact]
        public void WithoutASessionTheSampleProjectsAndScenariosAreShown()
        {
            TestPlatform.StartHost();
            // Projects and session are reset first, since earlier tests leave a real login in the
            // shared state and CompletePocLogin must show the sample lists.
            State.SetProjectsFromCore(null);
            SessionManager.Instance.SetAuth(null);

            State.CompletePocLogin(TestPlatform.Url, "poc.user@company.example");
            Assert.Equal(new[] { "project-2026081047", "project-2025033875" }, State.Projects.Select(p => p.Id));

            // OpenSelectedProjectAsync without a session.
            State.SelectProject(State.Projects[1]);
            // EnsureSampleScenarios fills the second project's scenarios: 13 of them, all tagged
            // with its id, the first named "Scenario 1".
            State.EnsureSampleScenarios(State.SelectedProjectId);
            Assert.Equal(13, State.Scenarios.Count);
            Assert.All(State.Scenarios, s => Assert.Equal("project-2025033875", s.ProjectId));
            Assert.Equal("Scenario 1", State.Scenarios[0].Name);
        }
    }
}
