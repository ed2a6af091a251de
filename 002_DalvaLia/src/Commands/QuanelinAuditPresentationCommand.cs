/*
 * Runs the layers and materials audit on the document, then logs its summary and shows it in a
 * modal information dialog.
 */
using Rhino.Commands;
using DalvaLia.Services;

namespace DalvaLia.Commands
{
    public sealed class QuanelinAuditPresentationCommand : Command
    {
        public override string EnglishName => "QuanelinAuditPresentation";

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            QuanelinPresentationService.PresentationAuditResult result = QuanelinPresentationService.Audit(doc);
            string text = result.ToSummaryText();
            QuanelinLogger.Info(text);
            System.Windows.MessageBox.Show(
                text,
                "QUANELIN Layers / Materials Audit",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            // The dialog appears in every case; only a positive GeneratedObjectCount turns the
            // result into Success rather than Nothing.
            return result.GeneratedObjectCount > 0 ? Result.Success : Result.Nothing;
        }
    }
}
