/*
 * Holds the process-wide session state: authentication details, the lists of projects, scenarios
 * and buildings, and the chain of current selections. The selections form a hierarchy: project,
 * then scenario and model, then building. A selection that changes one level clears the loaded
 * data below it. A real login stores the auth object that CreateApiClient needs, while the POC
 * login only sets display fields and sample projects. Everything is reached through the single
 * Current instance.
 */
using System;
using System.Collections.Generic;
using Quanelin.Core.Models;
using Quanelin.Core.Services;
using DalvaLia.Models;

namespace DalvaLia.Services
{
    internal sealed class QuanelinRuntimeState
    {
        /// <summary>
        /// The private constructor makes Current the only way to reach this state.
        /// </summary>
        private static readonly QuanelinRuntimeState _current = new QuanelinRuntimeState();
        public static QuanelinRuntimeState Current => _current;
        /// <summary>
        /// The lists are get-only, so the methods below change their contents in place instead of
        /// replacing the list.
        /// </summary>
        public List<QuanelinProjectDto> Projects { get; } = new List<QuanelinProjectDto>();
        public List<QuanelinScenarioDto> Scenarios { get; } = new List<QuanelinScenarioDto>();
        public List<QuanelinBuildingDto> Buildings { get; } = new List<QuanelinBuildingDto>();
        /// <summary>
        /// Starts unauthenticated, with a default base URL and an empty user email.
        /// </summary>
        private QuanelinRuntimeState()
        {
            BaseUrl = "https://platform.example/p4d";
            UserEmail = "";
        }
        public bool IsAuthenticated { get; set; }
        public string EnvironmentName { get; set; }
        public string TenantName { get; set; }
        public string UserEmail { get; set; }
        public string AccessToken { get; set; }
        public string BaseUrl { get; set; }
        public AuthDto Auth { get; private set; }
        public string SelectedProjectId { get; set; }
        public string SelectedProjectName { get; set; }
        public string SelectedScenarioId { get; set; }
        public string SelectedScenarioName { get; set; }
        public string SelectedModelId { get; set; }
        public string SelectedBuildingId { get; set; }
        public string SelectedBuildingName { get; set; }
        public string SelectedBuildingSolvedModelId { get; set; }
        public QuanelinModelDto CurrentModel { get; set; }
        public QuanelinModelDto CurrentSiteModel { get; set; }
        public QuanelinGenerationOptions ActiveGenerationOptions { get; set; }
        public QuanelinGenerationDisciplineFilter RequestedGenerationDisciplineFilter { get; set; }
        public QuanelinMetadataMode RequestedGenerationMetadataMode { get; set; }
        /// <summary>
        /// For example, an authenticated session with a blank user and a blank environment reads
        /// 'Authenticated as user unknown (environment unknown)'.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (!IsAuthenticated)
                    return "Not authenticated";
                string env = string.IsNullOrWhiteSpace(EnvironmentName) ? "environment unknown" : EnvironmentName;
                string user = string.IsNullOrWhiteSpace(UserEmail) ? "user unknown" : UserEmail;
                return $"Authenticated as {user} ({env})";
            }
        }
        /// <summary>
        /// Only an auth object stored by CompleteRealLogin satisfies this check. CompletePocLogin
        /// sets IsAuthenticated but leaves Auth as it was, so after a POC login alone this still
        /// throws.
        /// </summary>
        public QuanelinApiClient CreateApiClient()
        {
            if (Auth == null)
                throw new InvalidOperationException("Not authenticated. Please login first.");
            return new QuanelinApiClient(Auth);
        }
        /// <summary>
        /// Stores the auth here and in the session manager, then resets every list and selection so
        /// nothing from an earlier session carries over. Environment and tenant read 'unknown' when
        /// the auth carries no tenant info.
        /// </summary>
        public void CompleteRealLogin(AuthDto auth, string baseUrl)
        {
            if (auth == null)
                throw new ArgumentNullException(nameof(auth));
            Auth = auth;
            SessionManager.Instance.SetAuth(auth);
            IsAuthenticated = true;
            EnvironmentName = auth.TenantInfo == null ? "unknown" : auth.TenantInfo.Environment;
            TenantName = auth.TenantInfo == null ? "unknown" : auth.TenantInfo.TenantId;
            UserEmail = auth.Email;
            // Base URL precedence: a nonblank argument first, then the tenant's URL, and the value
            // already held only when there is no tenant info.
            BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ?
                (auth.TenantInfo == null ? BaseUrl : auth.TenantInfo.BaseUrl) : baseUrl;
            AccessToken = auth.IdToken;
            Projects.Clear();
            Scenarios.Clear();
            SelectedProjectId = null;
            SelectedProjectName = null;
            SelectedScenarioId = null;
            SelectedScenarioName = null;
            SelectedModelId = null;
            CurrentModel = null;
            CurrentSiteModel = null;
            Buildings.Clear();
            SelectedBuildingId = null;
            SelectedBuildingName = null;
            SelectedBuildingSolvedModelId = null;
        }
        /// <summary>
        /// Marks the session authenticated with fixed display values and adds sample projects only
        /// if the list is empty. Unlike the real login, it clears no selection and stores no Auth.
        /// </summary>
        public void CompletePocLogin(string baseUrl, string userEmail)
        {
            IsAuthenticated = true;
            EnvironmentName = "POC / Local";
            TenantName = "POC Tenant";
            UserEmail = string.IsNullOrWhiteSpace(userEmail) ? "poc.user@company.example" : userEmail;
            BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://platform.example/p4d" : baseUrl;
            AccessToken = "poc-token";
            EnsureSampleProjects();
        }
        /// <summary>
        /// Rebuilds the project list from core models, and a null input leaves it empty. Names fall
        /// back to the id, and the status is the first nonblank of ProjectStatus and Status,
        /// otherwise WorkflowStage as it is. Current selections are left untouched.
        /// </summary>
        public void SetProjectsFromCore(IEnumerable<Project> projects)
        {
            Projects.Clear();
            if (projects == null)
                return;
            foreach (Project project in projects)
            {
                Projects.Add(new QuanelinProjectDto
                {
                    Id = project.Id,
                    Name = string.IsNullOrWhiteSpace(project.Name) ? project.Id : project.Name,
                    LastModifiedText = FormatDate(project.Updated),
                    Typology = project.Typology,
                    Type = project.Type,
                    ProjectStatus = !string.IsNullOrWhiteSpace(project.ProjectStatus) ?
                        project.ProjectStatus :
                        !string.IsNullOrWhiteSpace(project.Status) ? project.Status : project.WorkflowStage
                });
            }
        }
        /// <summary>
        /// Works like SetProjectsFromCore: the list is rebuilt, names fall back to the id, and a
        /// null input leaves the list empty.
        /// </summary>
        public void SetScenariosFromCore(IEnumerable<Scenario> scenarios)
        {
            Scenarios.Clear();
            if (scenarios == null)
                return;
            foreach (Scenario scenario in scenarios)
            {
                Scenarios.Add(new QuanelinScenarioDto
                {
                    Id = scenario.Id,
                    ProjectId = scenario.ProjectId,
                    ModelId = scenario.ModelId,
                    Name = string.IsNullOrWhiteSpace(scenario.Name) ? scenario.Id : scenario.Name,
                    LastModifiedText = FormatDate(scenario.Updated),
                    Status = scenario.Status
                });
            }
        }
        /// <summary>
        /// A missing value gives an empty string. No format provider is passed, so the AM/PM
        /// designator follows the current culture, and 'zzz' appends the offset as +hh:mm.
        /// </summary>
        private static string FormatDate(DateTimeOffset? value)
        {
            if (!value.HasValue)
                return string.Empty;
            return value.Value.ToString("M/d/yyyy h:mm tt zzz");
        }
        /// <summary>
        /// Adds two fixed projects only when the list is empty, so repeated POC logins do not
        /// duplicate them.
        /// </summary>
        public void EnsureSampleProjects()
        {
            if (Projects.Count > 0)
                return;
            Projects.Add(new QuanelinProjectDto
            {
                Id = "project-2026081047",
                Name = "Project 2026081047",
                LastModifiedText = "6/16/2026 12:26 PM +00:00"
            });
            Projects.Add(new QuanelinProjectDto
            {
                Id = "project-2025033875",
                Name = "Project 2025033875",
                LastModifiedText = "4/28/2026 6:12 AM +00:00"
            });
        }
        public void SelectProject(QuanelinProjectDto project)
        {
            if (project == null)
                return;
            // The id comparison ignores case. Reselecting the same project keeps the loaded
            // scenarios, model and buildings, while switching projects clears them.
            bool changed = !string.Equals(SelectedProjectId, project.Id, StringComparison.OrdinalIgnoreCase);
            SelectedProjectId = project.Id;
            SelectedProjectName = project.Name;
            if (changed)
            {
                Scenarios.Clear();
                SelectedScenarioId = null;
                SelectedScenarioName = null;
                SelectedModelId = null;
                CurrentModel = null;
                CurrentSiteModel = null;
                Buildings.Clear();
                SelectedBuildingId = null;
                SelectedBuildingName = null;
                SelectedBuildingSolvedModelId = null;
            }
        }
        /// <summary>
        /// Always discards the existing scenarios and adds one per entry in the array, 13 in all.
        /// Their ids run from 'scenario-1' to 'scenario-13', each has the given project id, and
        /// none has a model id.
        /// </summary>
        public void EnsureSampleScenarios(string projectId)
        {
            Scenarios.Clear();
            string[] dates = new[]
            {
                "6/3/2026 6:46 AM +00:00",
                "2/24/2026 10:20 PM +00:00",
                "3/8/2026 8:52 PM +00:00",
                "3/8/2026 8:50 PM +00:00",
                "3/9/2026 10:08 PM +00:00",
                "3/11/2026 8:49 PM +00:00",
                "3/12/2026 4:33 AM +00:00",
                "4/7/2026 3:53 AM +00:00",
                "4/10/2026 3:49 AM +00:00",
                "4/10/2026 4:35 AM +00:00",
                "4/15/2026 12:12 AM +00:00",
                "4/28/2026 6:12 AM +00:00",
                "4/16/2026 10:47 PM +00:00"
            };
            for (int i = 0; i < dates.Length; i++)
            {
                Scenarios.Add(new QuanelinScenarioDto
                {
                    Id = "scenario-" + (i + 1),
                    ProjectId = projectId,
                    ModelId = null,
                    Name = "Scenario " + (i + 1),
                    LastModifiedText = dates[i]
                });
            }
        }
        public void SelectScenario(QuanelinScenarioDto scenario)
        {
            if (scenario == null)
                return;
            // Either id differing, compared without case, counts as a change. Two null model ids
            // compare equal, so reselecting a sample scenario keeps the loaded models and
            // buildings.
            bool changed = !string.Equals(SelectedScenarioId, scenario.Id, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(SelectedModelId, scenario.ModelId, StringComparison.OrdinalIgnoreCase);
            SelectedScenarioId = scenario.Id;
            SelectedScenarioName = scenario.Name;
            SelectedModelId = scenario.ModelId;
            if (changed)
            {
                CurrentModel = null;
                CurrentSiteModel = null;
                Buildings.Clear();
                SelectedBuildingId = null;
                SelectedBuildingName = null;
                SelectedBuildingSolvedModelId = null;
            }
        }
        /// <summary>
        /// Replaces the buildings and clears the building selection, since the old pick may not be
        /// in the new list. For a null input the method returns right after clearing the list, so
        /// the old selection stays.
        /// </summary>
        public void SetBuildings(IEnumerable<QuanelinBuildingDto> buildings)
        {
            Buildings.Clear();
            if (buildings == null)
                return;
            foreach (QuanelinBuildingDto building in buildings)
                Buildings.Add(building);
            SelectedBuildingId = null;
            SelectedBuildingName = null;
            SelectedBuildingSolvedModelId = null;
        }
        /// <summary>
        /// Copies the id, name and solved model id from the given building without checking that it
        /// is in Buildings; null is ignored.
        /// </summary>
        public void SelectBuilding(QuanelinBuildingDto building)
        {
            if (building == null)
                return;
            SelectedBuildingId = building.BuildingId;
            SelectedBuildingName = building.Name;
            SelectedBuildingSolvedModelId = building.SolvedModelId;
        }
    }
}
