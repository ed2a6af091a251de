/*
 * Opens the main window through a static call and reports Success once it returns; the document
 * and run mode go unused.
 */
using Rhino;
using Rhino.Commands;
using DalvaLia.UI;

namespace DalvaLia.Commands
{
    public sealed class QuanelinCommand : Command
    {
        public override string EnglishName => "Quanelin";

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            QuanelinMainWindow.ShowQuanelinWindow();
            return Result.Success;
        }
    }
}
