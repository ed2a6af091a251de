/*
 * Runs a Rhino command that reads the shared runtime state and makes sure a model exists, loading
 * the sample model if none is set. It copies the requested discipline filter and metadata mode
 * into the generation options and passes the model and options to the geometry mapper. The number
 * of created objects decides the command result. Cancellation maps to Cancel, and any other
 * exception maps to Failure.
 */
using System;
using DalvaLia.Services;
using Rhino;
using Rhino.Commands;

namespace DalvaLia.Commands
{
    /// <summary>
    /// Rhino command that turns the current QUANELIN model into document geometry, substituting the
    /// sample model when none is loaded.
    /// </summary>
    public sealed class QuanelinGenerateModelCommand : Command
    {
        public override string EnglishName => "QuanelinGenerateModel";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                var runtimeState = QuanelinRuntimeState.Current;

                if (runtimeState.CurrentModel == null)
                {
                    QuanelinLogger.Error("QUANELIN generation command started without CurrentModel. Falling back to the sample POC model; discipline output may be empty.");
                    // The fallback is written into the shared state, so later commands also see
                    // the sample model as CurrentModel.
                    runtimeState.CurrentModel = QuanelinSampleModelFactory.CreateSampleModel();
                }

                // When ActiveGenerationOptions is set, the two assignments below change that same
                // shared object, so the requested filter and mode stay in it after this command
                // ends.
                var options = runtimeState.ActiveGenerationOptions ?? new QuanelinGenerationOptions();
                options.DisciplineFilter = runtimeState.RequestedGenerationDisciplineFilter;
                options.MetadataMode = runtimeState.RequestedGenerationMetadataMode;

                QuanelinLogger.Info($"P4D-32022 Rhino generation command started. Discipline={options.DisciplineFilter}; MetadataMode={options.MetadataMode}; SourceElements={runtimeState.CurrentModel.Elements.Count}; ActiveOptions={runtimeState.ActiveGenerationOptions != null}");

                var mapper = new RhinoGeometryMapper();
                int created = mapper.Generate(doc, runtimeState.CurrentModel, options);

                QuanelinLogger.Info(
                    $"DalvaLia generation completed. Discipline={options.DisciplineFilter}; MetadataMode={options.MetadataMode}; Created={created}; SourceElements={runtimeState.CurrentModel.Elements.Count}"
                );

                // A run that throws nothing but creates zero objects reports Nothing rather than
                // Failure.
                return created > 0 ? Result.Success : Result.Nothing;
            }
            catch (OperationCanceledException)
            {
                // This handler sits ahead of the general one, so a cancellation reports Cancel
                // instead of being logged as a failure.
                QuanelinLogger.Warn("DalvaLia generation cancelled by user.");
                return Result.Cancel;
            }
            catch (Exception ex)
            {
                QuanelinLogger.Error("DalvaLia generation failed.", ex);
                return Result.Failure;
            }
        }
    }
}
