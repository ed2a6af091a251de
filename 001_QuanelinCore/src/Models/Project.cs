/*
 * Models projects returned by the API and builds the filtered, paged request body used to list
 * them. ProjectPayload.Create turns a ProjectQuery into four fixed filters (type, owner, typology,
 * name) plus an optional status filter. It translates display status labels to API codes through
 * ProjectStatus.ToApiValue. Default wraps Create for page 1 of 20, choosing the scope from whether
 * an owner is given. A new ProjectQuery starts with Active, On Hold and Completed, so Archived
 * projects are left out unless a caller adds that status.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quanelin.Core.Models
{
    public sealed class Project
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("typology")]
        public string Typology { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("projectStatus")]
        public string ProjectStatus { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("workflowStage")]
        public string WorkflowStage { get; set; }

        [JsonProperty("created")]
        public DateTimeOffset? Created { get; set; }

        [JsonProperty("updated")]
        public DateTimeOffset? Updated { get; set; }

        [JsonProperty("createdBy")]
        public string CreatedBy { get; set; }

        [JsonProperty("updatedBy")]
        public string UpdatedBy { get; set; }
    }

    public sealed class ProjectPayload
    {
        [JsonProperty("filters")]
        public List<ProjectFilter> Filters { get; set; }

        [JsonProperty("sort")]
        public string Sort { get; set; }

        [JsonProperty("page")]
        public int Page { get; set; }

        [JsonProperty("perPage")]
        public int PerPage { get; set; }

        public static ProjectPayload Default(string owner)
        {
            // A blank owner gives All scope, which sends no owner filter, and a non-blank owner
            // gives OwnedByMe, which restricts owners to that id.
            var query = new ProjectQuery
            {
                Scope = string.IsNullOrWhiteSpace(owner) ? ProjectPortfolioScope.All : ProjectPortfolioScope.OwnedByMe
            };

            return Create(owner, query, 1, 20, includeStatusFilter: true);
        }

        public static ProjectPayload Create(string userId, ProjectQuery query, int page, int perPage, bool includeStatusFilter)
        {
            // A null query takes ProjectQuery defaults: OwnedByMe scope (the enum's zero value),
            // no typology and the three default statuses.
            query = query ?? new ProjectQuery();
            List<string> types;
            switch (query.Scope)
            {
                case ProjectPortfolioScope.Private:
                    types = new List<string> { "private" };
                    break;
                case ProjectPortfolioScope.SharedWithMe:
                    types = new List<string> { "shared" };
                    break;
                // OwnedByMe and All both land here, so the two scopes differ only in the owner
                // filter built below.
                default:
                    types = new List<string> { "private", "shared" };
                    break;
            }

            // OwnedByMe with a blank userId sends an empty owner list, producing the same request
            // as All.
            var owners = query.Scope == ProjectPortfolioScope.OwnedByMe && !string.IsNullOrWhiteSpace(userId)
                ? new List<string> { userId }
                : new List<string>();

            // Without a typology, both known typologies are listed explicitly rather than leaving
            // the filter empty.
            var typologies = !string.IsNullOrWhiteSpace(query.Typology)
                ? new List<string> { query.Typology }
                : new List<string> { "Industrial", "Residential" };

            // Filters with empty value lists, such as name and often owner, are still sent.
            var filters = new List<ProjectFilter>
            {
                new ProjectFilter { Key = "type", Values = types },
                new ProjectFilter { Key = "owner", Values = owners },
                new ProjectFilter { Key = "typology", Values = typologies },
                new ProjectFilter { Key = "name", Values = new List<string>() }
            };

            // Skipped when includeStatusFilter is false or the list is null or empty, so no status
            // restriction is sent. An unknown label makes ToApiValue throw ArgumentException.
            // Example: "On Hold" and "on-hold" both map to ON_HOLD, and Distinct keeps one copy.
            if (includeStatusFilter && query.Statuses != null && query.Statuses.Count > 0)
            {
                filters.Add(new ProjectFilter
                {
                    Key = "projectStatus",
                    Values = query.Statuses.Select(ProjectStatus.ToApiValue).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                });
            }

            // Page and PerPage are clamped to at least 1, so page 0 or -3 becomes 1. Results are
            // always sorted by most recently updated first.
            return new ProjectPayload
            {
                Filters = filters,
                Sort = "updated desc",
                Page = Math.Max(1, page),
                PerPage = Math.Max(1, perPage)
            };
        }
    }

    public sealed class ProjectFilter
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("values")]
        public List<string> Values { get; set; }
    }

    public sealed class ProjectQuery
    {
        public ProjectPortfolioScope Scope { get; set; }

        public string Typology { get; set; }

        public List<string> Statuses { get; set; } = new List<string>
        {
            ProjectStatus.Active,
            ProjectStatus.OnHold,
            ProjectStatus.Completed
        };

        /// <summary>
        /// Copies the status list so changes to the clone leave the original untouched. A null list
        /// becomes empty, which drops the status filter in Create.
        /// </summary>
        public ProjectQuery Clone()
        {
            return new ProjectQuery
            {
                Scope = Scope,
                Typology = Typology,
                Statuses = Statuses == null ? new List<string>() : new List<string>(Statuses)
            };
        }
    }

    /// <summary>
    /// Display labels and their API codes, with ToApiValue mapping the first set to the second.
    /// </summary>
    public static class ProjectStatus
    {
        public const string Active = "Active";
        public const string OnHold = "On Hold";
        public const string Completed = "Completed";
        public const string Archived = "Archived";

        public const string ApiActive = "ACTIVE";
        public const string ApiOnHold = "ON_HOLD";
        public const string ApiCompleted = "COMPLETED";
        public const string ApiArchived = "ARCHIVED";

        public static string ToApiValue(string status)
        {
            // Keeps only lowercased letters and digits, so "On Hold", "ON_HOLD" and "on-hold" all
            // become onhold. Null becomes an empty string and throws below.
            var normalized = new string((status ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
            switch (normalized)
            {
                case "active":
                    return ApiActive;
                case "onhold":
                    return ApiOnHold;
                case "completed":
                    return ApiCompleted;
                case "archived":
                    return ApiArchived;
                default:
                    throw new ArgumentException("Unsupported project status: " + status, nameof(status));
            }
        }
    }

    /// <summary>
    /// OwnedByMe is the zero value, so it is the scope of a freshly constructed ProjectQuery.
    /// </summary>
    public enum ProjectPortfolioScope
    {
        OwnedByMe,
        Private,
        All,
        SharedWithMe
    }
}
