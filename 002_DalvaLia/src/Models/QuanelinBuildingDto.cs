namespace DalvaLia.Models
{
    /// <summary>
    /// Lightweight building summary for the scenario and compare building pickers.
    /// This avoids exposing the full BuildingTwin or ModelTwin graph to UI ViewModels.
    /// </summary>
    internal sealed class QuanelinBuildingDto
    {
        /// <summary>BuildingTwin _id. Empty for leaf/empty-hierarchy models.</summary>
        public string BuildingId { get; set; }

        /// <summary>
        /// Display name for the picker rows.
        /// </summary>
        public string Name { get; set; }

        /// <summary>Solved ModelTwin _id used for geometry loading.</summary>
        public string SolvedModelId { get; set; }

        /// <summary>Conceptual ModelTwin _id used for independent project geometry loading.</summary>
        public string SiteModelId { get; set; }

        /// <summary>
        /// Conceptual BuildingTwin / ElementTwin shape-template for the building,
        /// with Shape.Data.Positions already populated from the GeoJSON polygon.
        /// Stamped onto the imported ModelDto as an extra element so Platform's
        /// PlotPositionLoader can read the building footprint.
        /// </summary>
        public QuanelinElementDto SiteBuildingElement { get; set; }

        /// <summary>Short display id for listbox rows.</summary>
        public string SolvedModelShortText
        {
            // Ids of 12 characters or fewer are shown whole; longer ones show the first 8
            // characters and "...", e.g. 24 characters become 11.
            get
            {
                if (string.IsNullOrWhiteSpace(SolvedModelId))
                {
                    return string.Empty;
                }

                return SolvedModelId.Length <= 12
                    ? SolvedModelId
                    : SolvedModelId.Substring(0, 8) + "...";
            }
        }
    }
}
