/*
 * Carries a project's id, name, type, typology and status, with the last-modified value held as
 * text.
 */
namespace DalvaLia.Models
{
    internal sealed class QuanelinProjectDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string LastModifiedText { get; set; }
        public string Typology { get; set; }
        public string Type { get; set; }
        public string ProjectStatus { get; set; }
    }
}
