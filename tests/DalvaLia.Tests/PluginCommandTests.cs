using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalvaLia.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace DalvaLia.Tests
{
    public class PluginCommandTests
    {
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        /// <summary>A new document and the sample model, as the command finds them on first use.</summary>
        private static void StartWithSampleModel(QuanelinGenerationDisciplineFilter filter = QuanelinGenerationDisciplineFilter.All)
        {
            TestPlatform.StartHost();
            QuanelinRuntimeState state = QuanelinRuntimeState.Current;
            state.CurrentModel = null;
            state.ActiveGenerationOptions = null;
            state.RequestedGenerationDisciplineFilter = filter;
            state.RequestedGenerationMetadataMode = QuanelinMetadataMode.IdOnly;
        }

        [Fact]
        public void HostLoadsThePlugInWhichLogsAndRegistersSixCommands()
        {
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

            Assert.Equal(new[]
            {
                "[Quanelin][Info] DalvaLia loaded. Version=1.0.0",
                "[Quanelin][Info] Run command: Quanelin",
                "[Quanelin][Info] P4D-32328 toolbar command registration: LoadTime=AtStartup."
            }, logged);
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
            Assert.Equal(new[] { "poc-beam-01", "poc-column-01", "poc-column-02", "poc-slab-01", "poc-wall-01" },
                objects.Select(o => o.Attributes.GetUserString("quanelin:id")).OrderBy(id => id));
            Assert.All(objects, o =>
            {
                Assert.Equal("true", o.Attributes.GetUserString("quanelin:generated"));
                Assert.StartsWith("QUANELIN", Doc.Layers[o.Attributes.LayerIndex].Name);
                Assert.Equal(ObjectMaterialSource.MaterialFromObject, o.Attributes.MaterialSource);
                Assert.False(string.IsNullOrWhiteSpace(Doc.Materials[o.Attributes.MaterialIndex].Name));
            });

            RhinoApp.RunScript("_QuanelinGenerateModel", false);
            Assert.Equal(5, Doc.Objects.Count());
        }

        [Fact]
        public void GenerateModelReportsNothingWhenTheDisciplineFilterMatchesNoElement()
        {
            StartWithSampleModel(QuanelinGenerationDisciplineFilter.Spatial);

            string console = TestPlatform.CaptureConsole(() => RhinoApp.RunScript("_QuanelinGenerateModel", false));

            Assert.Contains("Command QuanelinGenerateModel: Nothing", console);
            Assert.Empty(Doc.Objects);
        }

        [Fact]
        public void ClearDeletesOnlyGeneratedObjects()
        {
            StartWithSampleModel();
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
            Assert.Contains("QUANELIN layers: " + Doc.Objects.Select(o => o.Attributes.LayerIndex).Distinct().Count(), presentation);
            Assert.Contains("QUANELIN materials: " + Doc.Objects.Select(o => o.Attributes.MaterialIndex).Distinct().Count(), presentation);

            RhinoObject column = Doc.Objects.Single(o => o.Attributes.GetUserString("quanelin:id") == "poc-column-01");
            string[] lines = QuanelinMetadataService.BuildPrintableMetadata(column, 500).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("QUANELIN metadata for object: " + column.Attributes.Name, lines[0]);
            Assert.Equal("quanelin:id = poc-column-01", lines[1]);
            Assert.Contains("quanelin:generated = true", lines);
        }

        [Fact]
        public void RememberMeKeepsTheLoginForNextTime_AndWithoutItNoPasswordIsKept()
        {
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
                Assert.DoesNotContain("anna-pass-1", File.ReadAllText(QuanelinCredentialManager.GetConfigPath()));
                Assert.DoesNotContain("anna-pass-1", File.ReadAllText(QuanelinCredentialManager.GetCredentialsPath()));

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
