using Rhino;
using Rhino.Commands;
using DalvaLia.Services;

namespace DalvaLia.Commands
{
    public sealed class QuanelinAuditMetadataCommand : Command
    {
        public override string EnglishName => "QuanelinAuditMetadata";

        /// <summary>
        /// Audits QUANELIN metadata in the document, then logs and shows the summary. Reports Nothing
        /// when no generated objects exist.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            QuanelinMetadataService.MetadataAuditResult result = QuanelinMetadataService.Audit(doc);
            string text = result.ToSummaryText();
            QuanelinLogger.Info(text);
            System.Windows.MessageBox.Show(
                text,
                "QUANELIN Metadata Audit",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return result.GeneratedObjectCount > 0 ? Result.Success : Result.Nothing;
        }
    }
}
