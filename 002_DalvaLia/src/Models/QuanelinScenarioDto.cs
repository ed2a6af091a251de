/*
 * Describes one scenario with its owning project and model ids, name, status and last-modified
 * text.
 */
namespace DalvaLia.Models
{
    internal sealed class QuanelinScenarioDto
    {
        public string Id { get; set; }
        public string ProjectId { get; set; }
        public string ModelId { get; set; }
        public string Name { get; set; }
        public string LastModifiedText { get; set; }
        public string Status { get; set; }
    }
}
