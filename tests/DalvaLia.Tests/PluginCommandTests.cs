/*
 * Drives the plug-in's commands through RhinoApp.RunScript inside the in-process host, then checks
 * what lands in the active document (objects, layers, materials, user strings) or on the captured
 * console. Most tests begin with StartWithSampleModel, which loads the plug-in and resets the
 * process-wide runtime state so the generate command works from the sample model, with the
 * requested filter and IdOnly metadata, and not from what earlier tests left. Bounds turns an
 * object's points into a "min .. max" string so placements compare as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalvaLia.Models;
using DalvaLia.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace DalvaLia.Tests
{
    public class PluginCommandTests
    {
        /// <summary>
        /// Read from RhinoDoc.ActiveDoc on each access rather than stored, so it follows whichever
        /// document is active after the latest StartHost.
        /// </summary>
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        /// <summary>A new document and the sample model, as the command finds them on first use.</summary>
        private static void StartWithSampleModel(QuanelinGenerationDisciplineFilter filter = QuanelinGenerationDisciplineFilter.All)
        {
            TestPlatform.StartHost();
            QuanelinRuntimeState state = QuanelinRuntimeState.Current;
            // Cleared so the command falls back to the sample model instead of a model an earlier
            // test installed, such as the loaded-array test's.
            state.CurrentModel = null;
            // With no active options, the requested filter and metadata mode below decide the run;
            // the Spatial test relies on this to generate nothing.
            state.ActiveGenerationOptions = null;
            state.RequestedGenerationDisciplineFilter = filter;
            state.RequestedGenerationMetadataMode = QuanelinMetadataMode.IdOnly;
        }

        [Fact]
        public void HostLoadsThePlugInWhichLogsAndRegistersSixCommands()
        {
            // Attached before the host starts so load-time messages are caught, and detached in
            // finally because the static event would keep collecting in later tests.
            var logged = new List<string>();
            Action<string> listener = logged.Add;
            QuanelinLogger.MessageLogged += listener;
            string console;
            try
            {
                console = TestPlatform.CaptureConsole(TestPlatform.StartHost);
            }
            finally
            {
                QuanelinLogger.MessageLogged -= listener;
            }

            // Assert.Equal compares count and order, so any extra, missing or reordered message
            // during loading fails.
            Assert.Equal(new[]
            {
                "[Quanelin][Info] DalvaLia loaded. Version=1.0.0",
                "[Quanelin][Info] Run command: Quanelin",
                "[Quanelin][Info] P4D-32328 toolbar command registration: LoadTime=AtStartup."
            }, logged);
            // Takes the single line starting "Commands: ", drops that ten-character prefix, trims
            // a trailing carriage return and splits on ", "; Single fails if the line is absent or
            // repeated.
            string[] commands = console.Split('\n').Single(l => l.StartsWith("Commands: ")).Substring(10).Trim().Split(new[] { ", " }, StringSplitOptions.None);
            Assert.Equal(new[] { "Quanelin", "QuanelinAuditMetadata", "QuanelinAuditPresentation", "QuanelinClear", "QuanelinGenerateModel", "QuanelinInspect" }, commands.OrderBy(c => c));
        }

        [Fact]
        public void GenerateModelTurnsTheSampleModelIntoLayeredObjects_AndRegeneratingReplacesThem()
        {
            StartWithSampleModel();

            string console = TestPlatform.CaptureConsole(() => Assert.True(RhinoApp.RunScript("_QuanelinGenerateModel", false)));

            Assert.Contains("Command QuanelinGenerateModel: Success", console);
            List<RhinoObject> objects = Doc.Objects.ToList();
            // Sorting ignores creation order, and the equality also proves exactly five objects,
            // one per id.
            Assert.Equal(new[] { "poc-beam-01", "poc-column-01", "poc-column-02", "poc-slab-01", "poc-wall-01" },
                objects.Select(o => o.Attributes.GetUserString("quanelin:id")).OrderBy(id => id));
            Assert.All(objects, o =>
            {
                Assert.Equal("true", o.Attributes.GetUserString("quanelin:generated"));
                Assert.StartsWith("QUANELIN", Doc.Layers[o.Attributes.LayerIndex].Name);
                Assert.Equal(ObjectMaterialSource.MaterialFromObject, o.Attributes.MaterialSource);
                Assert.False(string.IsNullOrWhiteSpace(Doc.Materials[o.Attributes.MaterialIndex].Name));
            });

            // A second run replaces the first run's objects, so the count stays at five, not ten.
            RhinoApp.RunScript("_QuanelinGenerateModel", false);
            Assert.Equal(5, Doc.Objects.Count());
        }

        /// <summary>The bounding box of the generated object with this quanelin:id, as "min .. max".</summary>
        private static string Bounds(string id)
        {
            // Single fails unless exactly one object has the id. Min and max are taken per axis,
            // and Point3d prints as "x,y,z", giving for example "0,0,0 .. 3,1,2".
            List<Point3d> points = Doc.Objects.Single(o => o.Attributes.GetUserString("quanelin:id") == id).Geometry.Points.ToList();
            return new Point3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)) + " .. " +
                new Point3d(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
        }

        [Fact]
        public void GenerateModelBuildsALoadedElementArrayWhereItsProfilesAndFramesPutIt()
        {
            // Four elements, each aimed at one case: upper-case X/Y/Z keys with no placement, a
            // plane3d frame whose Z axis is world X, a wall frame given only an origin and a Z
            // axis, and a zero-depth pile cap with no placement at all.
            QuanelinModelDto model = QuanelinJsonModelLoader.LoadFromJson(@"[
                { 'id': 'upper', 'type': 'equipment', 'nature': 'services', 'geometry': { 'primary': { 'type': 'extrusion', 'value': { 'depth': 2,
                    'profile': { 'outerLoop': [ { 'X': 0, 'Y': 0, 'Z': 0 }, { 'X': 3, 'Y': 0, 'Z': 0 }, { 'X': 3, 'Y': 1, 'Z': 0 }, { 'X': 0, 'Y': 1, 'Z': 0 } ] } } } } },
                { 'id': 'sideways', 'type': 'equipment', 'nature': 'services', 'geometry': { 'primary': { 'type': 'extrusion2d', 'value': { 'depth': 1,
                    'profile': { 'outerLoop': [ { 'x': 0, 'y': 0 }, { 'x': 0, 'y': 1 }, { 'x': 1, 'y': 1 }, { 'x': 1, 'y': 0 } ] } } },
                    'placement': { 'type': 'plane3d', 'value': { 'origin': { 'x': 10, 'y': 0, 'z': 0 }, 'xAxis': { 'x': 0, 'y': 1, 'z': 0 }, 'yAxis': { 'x': 0, 'y': 0, 'z': 1 }, 'zAxis': { 'x': 1, 'y': 0, 'z': 0 } } } } },
                { 'id': 'wall', 'type': 'wall', 'nature': 'structural', 'geometry': { 'primary': { 'type': 'extrusion2d', 'value': { 'depth': 3,
                    'profile': { 'outerLoop': [ { 'x': 0, 'y': 0 }, { 'x': 4, 'y': 0 }, { 'x': 4, 'y': 0.2 }, { 'x': 0, 'y': 0.2 } ] } } },
                    'placement': { 'type': 'plane3d', 'value': { 'origin': { 'x': 20, 'y': 5, 'z': 0 }, 'zAxis': { 'x': 0, 'y': 0, 'z': 1 } } } } },
                { 'id': 'cap', 'type': 'pileCap', 'nature': 'structural', 'geometry': { 'primary': { 'type': 'extrusion2d', 'value': { 'depth': 0,
                    'profile': { 'outerLoop': [ { 'x': 0, 'y': 0 }, { 'x': 2, 'y': 0 }, { 'x': 2, 'y': 1 }, { 'x': 0, 'y': 1 } ] } } } } }
            ]");
            StartWithSampleModel();
            QuanelinRuntimeState.Current.CurrentModel = model;

            // Traced: "sideways" lays its 1×1 profile along the frame's X and Y axes (world Y and
            // Z) at x=10 and extrudes 1 along its Z, world X, giving 10..11 in X; "wall" puts its
            // 4×0.2 profile at (20, 5, 0) and extrudes 3 up, giving 20..24, 5..5.2 and 0..3.
            Assert.True(RhinoApp.RunScript("_QuanelinGenerateModel", false));
            // Upper-case coordinates are read.
            Assert.Equal("0,0,0 .. 3,1,2", Bounds("upper"));
            // A sideways frame whose profile winds against its Z still extrudes along that Z.
            Assert.Equal("10,0,0 .. 11,1,1", Bounds("sideways"));
            // A wall with only a placement frame stands in it, here and in the Structural wall flow.
            Assert.Equal("20,5,0 .. 24,5.2,3", Bounds("wall"));
            // The cap's length runs along X, as its profile does.
            Assert.Equal("-1,-0.5,-0.5 .. 1,0.5,0", Bounds("cap"));

            // Only the requested filter changes while ActiveGenerationOptions stays null, so this
            // run is Structural and the wall must land in the same box.
            QuanelinRuntimeState.Current.RequestedGenerationDisciplineFilter = QuanelinGenerationDisciplineFilter.Structural;
            RhinoApp.RunScript("_QuanelinGenerateModel", false);
            Assert.Equal("20,5,0 .. 24,5.2,3", Bounds("wall"));
        }

        [Fact]
        public void GenerateModelReportsNothingWhenTheDisciplineFilterMatchesNoElement()
        {
            // None of the five sample elements is Spatial, so the command reports Nothing and the
            // new document stays empty.
            StartWithSampleModel(QuanelinGenerationDisciplineFilter.Spatial);

            string console = TestPlatform.CaptureConsole(() => RhinoApp.RunScript("_QuanelinGenerateModel", false));

            Assert.Contains("Command QuanelinGenerateModel: Nothing", console);
            Assert.Empty(Doc.Objects);
        }

        [Fact]
        public void ClearDeletesOnlyGeneratedObjects()
        {
            StartWithSampleModel();
            // A user object without QUANELIN user strings, added before generation, which Clear
            // must leave in place.
            Guid own = Doc.Objects.AddBrep(new Box(Plane.WorldXY, new Interval(0, 1), new Interval(0, 1), new Interval(0, 1)).ToBrep(), new ObjectAttributes { Name = "mine" });
            RhinoApp.RunScript("_QuanelinGenerateModel", false);

            string console = TestPlatform.CaptureConsole(() => RhinoApp.RunScript("_QuanelinClear", false));

            Assert.Contains("Deleted 5 generated QUANELIN object(s).", console);
            Assert.Equal(new[] { own }, Doc.Objects.Select(o => o.Id));
        }

        [Fact]
        public void AuditsAndInspectionDescribeTheGeneratedObjects()
        {
            StartWithSampleModel();
            RhinoApp.RunScript("_QuanelinGenerateModel", false);

            string metadata = QuanelinMetadataService.Audit(Doc).ToSummaryText();
            Assert.Contains("Generated objects: 5", metadata);
            Assert.Contains("With quanelin:id: 5", metadata);
            Assert.Contains("Missing quanelin:id: 0", metadata);

            string presentation = QuanelinPresentationService.Audit(Doc).ToSummaryText();
            // The expected counts are the distinct layer and material indices the objects actually
            // use.
            Assert.Contains("QUANELIN layers: " + Doc.Objects.Select(o => o.Attributes.LayerIndex).Distinct().Count(), presentation);
            Assert.Contains("QUANELIN materials: " + Doc.Objects.Select(o => o.Attributes.MaterialIndex).Distinct().Count(), presentation);

            RhinoObject column = Doc.Objects.Single(o => o.Attributes.GetUserString("quanelin:id") == "poc-column-01");
            // Blank lines are dropped, so the first entry is the header with the object's name and
            // the second the id; the generated flag may come anywhere after.
            string[] lines = QuanelinMetadataService.BuildPrintableMetadata(column, 500).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("QUANELIN metadata for object: " + column.Attributes.Name, lines[0]);
            Assert.Equal("quanelin:id = poc-column-01", lines[1]);
            Assert.Contains("quanelin:generated = true", lines);
        }

        [Fact]
        public void RememberMeKeepsTheLoginForNextTime_AndWithoutItNoPasswordIsKept()
        {
            // A unique temporary directory per run, set as XDG_CONFIG_HOME and deleted with its
            // contents in finally.
            string configHome = Path.Combine(Path.GetTempPath(), "dalvalia-config-" + Guid.NewGuid().ToString("N"));
            string previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            try
            {
                QuanelinCredentialManager.PersistLoginPreferences(TestPlatform.Url, "anna@company.example", true, "anna-pass-1");
                QuanelinLoginDefaults remembered = QuanelinCredentialManager.LoadLoginDefaults();
                Assert.Equal(TestPlatform.Url, remembered.QuanelinUrl);
                Assert.Equal("anna@company.example", remembered.Username);
                Assert.Equal("anna-pass-1", remembered.Password);
                Assert.True(remembered.RememberMe);
                // The password comes back from LoadLoginDefaults yet must appear as plain text in
                // neither the config file nor the credentials file.
                Assert.DoesNotContain("anna-pass-1", File.ReadAllText(QuanelinCredentialManager.GetConfigPath()));
                Assert.DoesNotContain("anna-pass-1", File.ReadAllText(QuanelinCredentialManager.GetCredentialsPath()));

                // Saving with remember-me off keeps the URL, clears user name and password, and
                // removes the credentials file.
                QuanelinCredentialManager.PersistLoginPreferences(TestPlatform.Url, "anna@company.example", false, "anna-pass-1");
                QuanelinLoginDefaults forgotten = QuanelinCredentialManager.LoadLoginDefaults();
                Assert.Equal(TestPlatform.Url, forgotten.QuanelinUrl);
                Assert.Equal(string.Empty, forgotten.Username);
                Assert.Equal(string.Empty, forgotten.Password);
                Assert.False(forgotten.RememberMe);
                Assert.False(File.Exists(QuanelinCredentialManager.GetCredentialsPath()));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
                if (Directory.Exists(configHome)) Directory.Delete(configHome, true);
            }
        }
    }
}
