/*
 * A typed link from SourceId to TargetId with an optional placement frame; the model indexes it by
 * both ids.
 */
namespace DalvaLia.Models
{
    internal sealed class QuanelinRelationshipDto
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string SourceId { get; set; }
        public string TargetId { get; set; }
        public QuanelinPlacementFrameDto Placement { get; set; }
    }
}
