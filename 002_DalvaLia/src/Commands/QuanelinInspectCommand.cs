using DalvaLia.Services;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;

namespace DalvaLia.Commands
{
    /// <summary>
    /// Simple command that lets the user click any Rhino object and view its QUANELIN metadata.
    /// </summary>
    public sealed class QuanelinInspectCommand : Command
    {
        public override string EnglishName => "QuanelinInspect";

        /// <summary>
        /// Lets the user pick one object and shows its QUANELIN metadata in the log and in a dialog.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef objRef;
            // Any object type is accepted, so non-generated objects can be picked too.
            Result result = RhinoGet.GetOneObject("Select a generated QUANELIN object", false, ObjectType.AnyObject, out objRef);

            // Cancel or other non-success results from the picker are passed through unchanged.
            if (result != Result.Success)
            {
                return result;
            }

            var rhinoObject = objRef.Object();

            // The reference can resolve to no object, which is reported as Failure.
            if (rhinoObject == null)
            {
                return Result.Failure;
            }

            // The 500 passed here bounds the printable metadata built for the dialog.
            string metadata = QuanelinMetadataService.BuildPrintableMetadata(rhinoObject, 500);

            QuanelinLogger.Info(metadata);

            System.Windows.MessageBox.Show(
                metadata,
                "QUANELIN Object Metadata",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information
            );

            return Result.Success;
        }
    }
}
