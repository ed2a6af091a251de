using System;
using Rhino;
using Rhino.Commands;
using DalvaLia.Services;

namespace DalvaLia.Commands
{
    public sealed class QuanelinClearCommand : Command
    {
        public override string EnglishName => "QuanelinClear";

        /// <summary>
        /// Deletes generated QUANELIN objects. An exception is logged and returned as Failure instead
        /// of being passed to Rhino.
        /// </summary>
        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            try
            {
                RhinoGeometryMapper mapper = new RhinoGeometryMapper();
                int deleted = mapper.ClearGeneratedObjects(doc);
                QuanelinLogger.Info($"Deleted {deleted} generated QUANELIN object(s).");
                return Result.Success;
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("Failed to clear generated QUANELIN objects.", ex);
                return Result.Failure;
            }
        }
    }
}
