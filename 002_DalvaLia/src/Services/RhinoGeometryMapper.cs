/*
 * Turns a solved QuanelinModelDto into Rhino document objects and logs diagnostics about it along
 * the way. Generate first runs the summary logs, then opens one undo record, deletes objects from
 * an earlier run of the same model and discipline, and walks every element through a fixed chain
 * of filters before building geometry. Geometry builders try pile, wall, slab and spatial-volume
 * shapes, then the shared dispatcher, then pile cap and box fallbacks, placing points through
 * hierarchy, placement or Position frames. Some builders write metadata keys onto the element, and
 * attributes are built after the geometry, so those keys exist when CreateAttributes runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace DalvaLia.Services
{
    /// <summary>
    /// Instances carry no fields; every Generate call keeps its counters, caches and timers in
    /// locals, and the only shared state is the static dispatcher below.
    /// </summary>
    internal sealed class RhinoGeometryMapper
    {
        /// <summary>
        /// One dispatcher is shared by every call and every instance. It serves CanConvert checks
        /// in ShouldGenerate and the coverage log, and ConvertElement in both the prototype and the
        /// plain geometry paths.
        /// </summary>
        private static readonly DalvaLia.Services.Geometry.RhinoGeometryDispatcher GeometryDispatcher =
            new DalvaLia.Services.Geometry.RhinoGeometryDispatcher();

        /// <summary>
        /// Wraps BeginUndoRecord and EndUndoRecord in IDisposable, so a using block closes the
        /// record even when cancellation or another exception leaves the block early.
        /// </summary>
        private sealed class RhinoUndoRecord : System.IDisposable
        {
            private readonly RhinoDoc _doc;
            private readonly uint _serialNumber;

            /// <summary>
            /// The record is opened at construction, so everything done to the document until
            /// Dispose is grouped under the given name.
            /// </summary>
            public RhinoUndoRecord(RhinoDoc doc, string name)
            {
                _doc = doc;
                _serialNumber = doc.BeginUndoRecord(name);
            }

            /// <summary>
            /// Dispose is what the using statement calls; it ends the record once and holds no
            /// other resource.
            /// </summary>
            public void Dispose()
            {
                // A zero serial is treated as no record opened, so there is nothing to end.
                if (_serialNumber > 0)
                {
                    _doc.EndUndoRecord(_serialNumber);
                }
            }
        }

        /// <summary>
        /// Takes its options from the active runtime state. Those options may be null, and every
        /// options-reading helper below treats null as "all disciplines, id-only metadata, no
        /// message pumping".
        /// </summary>
        public int Generate(RhinoDoc doc, QuanelinModelDto model)
        {
            return Generate(doc, model, QuanelinRuntimeState.Current.ActiveGenerationOptions);
        }

        /// <summary>
        /// Returns the number of document objects actually added, counting each Brep or curve that
        /// received a non-empty id, not the number of source elements.
        /// </summary>
        public int Generate(RhinoDoc doc, QuanelinModelDto model, QuanelinGenerationOptions options)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (model == null) throw new ArgumentNullException(nameof(model));

            // Total wall time covers diagnostics, deletion and generation; the two tick counters
            // below separate geometry building and document adds from it.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var lookupStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The model's lookup indexes are built once up front and timed on their own, before
            // the diagnostics and filters that look up elements and parent relationships.
            model.EnsureLookupIndexes();
            lookupStopwatch.Stop();
            int createdCount = 0;
            int skippedCount = 0;
            int processedElementCount = 0;
            int totalElementCount = model.Elements.Count;
            int skippedUnplacedPrototypes = 0;
            int skippedByDiscipline = 0;
            // Case-insensitive set of signatures from BuildUnplacedPrototypeSignature: the first
            // unplaced element with a given signature is generated, later ones with the same
            // signature are skipped.
            var seenUnplacedPrototypeSignatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Layer and material caches live for this call only and are handed to the presentation
            // service, so each layer or material name is resolved once per run.
            var layerCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var materialCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int spatialLoggedCount = 0;
            int roofApartmentObjectsCreated = 0;
            int storeyLoggedCount = 0;
            int minimalMetadataCreated = 0;
            int standardMetadataCreated = 0;
            int foundationPilesCreated = 0;
            int foundationPileCapsCreated = 0;
            // Null options or a non-positive interval give 25. For example an interval of 50 stays
            // 50 for 1,000 elements but drops to 20 for 3,000 elements because of the cap below.
            int progressInterval = options == null || options.ProgressInterval <= 0 ? 25 : options.ProgressInterval;
            if (totalElementCount >= 2000)
            {
                progressInterval = Math.Min(progressInterval, 20);
            }
            // The expander is built from this model and is used both to recognise occurrences and
            // to expand them into per-child instances with world transforms.
            var prototypeExpander = new DalvaLia.Services.Geometry.RhinoPrototypeExpansionService(model);
            int expandedPrototypeOccurrences = 0;
            int prototypeChildrenCreated = 0;
            int typeFilteredElements = 0;
            int spatialFilteredElements = 0;
            int prototypeChildrenSkipped = 0;
            // Geometry building and document adds are timed with raw Stopwatch timestamps, summed
            // here and turned into milliseconds only once at the end.
            long createGeometryTicks = 0L;
            long documentAddTicks = 0L;

            // An initial report with zero counts goes out before the diagnostics so a progress UI
            // shows activity at once.
            options?.Report(0, totalElementCount, 0, 0, "Starting Rhino generation");
            PumpRhinoMessages(options);

            // The summaries mostly log, but the pile and pile cap resolvers they call can log
            // warnings and write the pile cap thickness fallback key into element metadata before
            // generation starts.
            var diagnosticsStopwatch = System.Diagnostics.Stopwatch.StartNew();
            LogFoundationPlacementSummary(model);
            LogStructuralPlacementSummary(model, options);
            LogGeometryCoverageSummary(model, options);
            LogSpatialGenerationSummary(model, options);
            diagnosticsStopwatch.Stop();
            PumpRhinoMessages(options);
            QuanelinLogger.Info(string.Format(
                CultureInfo.InvariantCulture,
                "[P4D-33751][Performance] lookupIndexesMs={0:0.###}; diagnosticsMs={1:0.###}; elements={2}; relationships={3}; progressInterval={4}.",
                lookupStopwatch.Elapsed.TotalMilliseconds,
                diagnosticsStopwatch.Elapsed.TotalMilliseconds,
                totalElementCount,
                model.Relationships == null ? 0 : model.Relationships.Count,
                progressInterval));

            // Deletion of old output and every addition share this one undo record, so a single
            // undo restores the document to its state before the run.
            using (new RhinoUndoRecord(doc, "QUANELIN Generate Model"))
            {
                // Runs before any object is added, so objects created in this run can never be
                // deleted by it. Only objects from the same model and matching discipline are
                // removed; output of other disciplines stays.
                int replacedObjects = ClearPreviousGenerationOutput(doc, model, options);
                if (replacedObjects > 0)
                {
                    QuanelinLogger.Info(
                        $"P4D-32021 replacement generation removed {replacedObjects} previous QUANELIN object(s) for ModelId={model.ModelId}; Discipline={GetRequestedDiscipline(options)}.");
                }

                // Per element the checks run in this order: type filter, prototype occurrence
                // expansion, spatial filter, discipline filter, ShouldGenerate, duplicate unplaced
                // prototypes, then geometry and document add.
                foreach (var element in model.Elements)
                {
                    if (options != null)
                    {
                        // Cancellation is checked once per element, before it is counted, so a
                        // cancelled run stops between elements.
                        options.ThrowIfCancellationRequested();
                    }

                    // Counted before any filter, so progress reflects every element looked at,
                    // whether it ends created, skipped or failed.
                    processedElementCount++;

                    try
                    {
                        // The type filter runs before prototype expansion. Excluded
                        // occurrence roots never expand, and their children are filtered the same
                        // way below.
                        if (IsTypeFilteredElement(element))
                        {
                            skippedCount++;
                            typeFilteredElements++;
                            if (typeFilteredElements <= 20 || typeFilteredElements % 100 == 0)
                            {
                                QuanelinLogger.Info("[P4D-33643][Filter] Excluding Rhino element: " + (element.Name ?? element.Id) + " (" + element.Type + "; nature=" + element.Nature + ").");
                            }
                            ReportGenerationProgress(options, processedElementCount, totalElementCount, createdCount, skippedCount, element, progressInterval);
                            continue;
                        }

                        // Only an occurrence root whose text marks it as an expansion target gets
                        // here; its children are placed through the per-instance world transform
                        // instead of the element's own frame.
                        if (ShouldExpandPrototypeOccurrence(element, prototypeExpander))
                        {
                            // Each instance pairs a child source element with the world transform
                            // of this occurrence, so one prototype child can yield objects at many
                            // occurrences.
                            IList<DalvaLia.Services.Geometry.RhinoPrototypeGeometryInstance> prototypeInstances = prototypeExpander.Expand(element);
                            int createdForOccurrence = 0;
                            foreach (DalvaLia.Services.Geometry.RhinoPrototypeGeometryInstance occurrenceGeometry in prototypeInstances)
                            {
                                QuanelinElementDto prototypeSource = occurrenceGeometry.SourceElement;
                                // Children are filtered one by one: a null, hidden, type-filtered
                                // or off-discipline child is dropped without touching any counter.
                                if (prototypeSource == null || prototypeSource.IsHidden || IsTypeFilteredElement(prototypeSource) || !MatchesDisciplineFilter(prototypeSource, options))
                                {
                                    continue;
                                }

                                string prototypeChildSkipReason;
                                // Roof-level prototype rules come first, and their skips are
                                // logged with the reason; the first 30 and every hundredth are
                                // written.
                                if (ShouldSkipPrototypeChild(model, element, prototypeSource, out prototypeChildSkipReason))
                                {
                                    prototypeChildrenSkipped++;
                                    if (prototypeChildrenSkipped <= 30 || prototypeChildrenSkipped % 100 == 0)
                                    {
                                        QuanelinLogger.Info("[P4D-33751][PrototypeFilter] occurrence=" + (element.Name ?? element.Id) + "; child=" + (prototypeSource.Name ?? prototypeSource.Id) + "; reason=" + prototypeChildSkipReason);
                                    }
                                    continue;
                                }

                                string prototypeSkipReason;
                                // Children blocked by the general spatial rule share the
                                // prototype-child counter but are not logged.
                                if (ShouldSkipSpatialElement(model, prototypeSource, out prototypeSkipReason))
                                {
                                    prototypeChildrenSkipped++;
                                    continue;
                                }

                                // Only the time spent building Breps is added to the geometry
                                // counter; attribute building is not included.
                                long prototypeGeometryCreateStart = System.Diagnostics.Stopwatch.GetTimestamp();
                                IList<Brep> prototypeBreps = CreatePrototypeBreps(doc, prototypeSource, occurrenceGeometry.WorldTransform);
                                createGeometryTicks += System.Diagnostics.Stopwatch.GetTimestamp() - prototypeGeometryCreateStart;
                                if (prototypeBreps == null || prototypeBreps.Count == 0)
                                {
                                    continue;
                                }

                                // Attributes are built once per child source and shared by all
                                // Breps produced for it.
                                ObjectAttributes prototypeAttributes = CreateAttributes(doc, model, prototypeSource, layerCache, materialCache, options);
                                foreach (Brep prototypeBrep in prototypeBreps)
                                {
                                    // Null or invalid Breps from a child are dropped silently and
                                    // do not count as skips.
                                    if (prototypeBrep == null || !prototypeBrep.IsValid)
                                    {
                                        continue;
                                    }

                                    long prototypeDocumentAddStart = System.Diagnostics.Stopwatch.GetTimestamp();
                                    Guid prototypeObjectId = doc.Objects.AddBrep(prototypeBrep, prototypeAttributes);
                                    documentAddTicks += System.Diagnostics.Stopwatch.GetTimestamp() - prototypeDocumentAddStart;
                                    // A failed add returns Guid.Empty and is neither created nor
                                    // skipped.
                                    if (prototypeObjectId == Guid.Empty)
                                    {
                                        continue;
                                    }

                                    createdCount++;
                                    createdForOccurrence++;
                                    prototypeChildrenCreated++;
                                    // Foundation counters count document objects, so a child
                                    // producing several Breps adds several to these totals.
                                    if (IsPileLike(prototypeSource))
                                    {
                                        foundationPilesCreated++;
                                    }
                                    if (IsSemanticStructuralPileCap(prototypeSource))
                                    {
                                        foundationPileCapsCreated++;
                                    }
                                    // The metadata counters split each created object by whether
                                    // the metadata service writes standard properties for this
                                    // model and mode.
                                    if (QuanelinMetadataService.ShouldWriteStandardProperties(model, GetMetadataModeValue(options)))
                                    {
                                        standardMetadataCreated++;
                                    }
                                    else
                                    {
                                        minimalMetadataCreated++;
                                    }
                                }
                            }

                            // An occurrence is finished here only if at least one child object was
                            // added; if none was, the element falls through and is treated like
                            // any other element by the filters below.
                            if (createdForOccurrence > 0)
                            {
                                expandedPrototypeOccurrences++;
                                if (expandedPrototypeOccurrences <= 20 || expandedPrototypeOccurrences % 100 == 0)
                                {
                                    QuanelinLogger.Info(
                                        $"[P4D-33389][Prototype] expanded occurrence={element.Name ?? element.Id}; prototype={element.OccurrencePrototypeObjectRefId}; created={createdForOccurrence}.");
                                }
                                // Reporting and continuing here bypasses the report at the loop
                                // end, so each element reports progress once.
                                ReportGenerationProgress(options, processedElementCount, totalElementCount, createdCount, skippedCount, element, progressInterval);
                                continue;
                            }
                        }

                        string spatialSkipReason;
                        // The spatial filter runs before the discipline filter, so its skips are
                        // counted separately even when the discipline would also have excluded the
                        // element.
                        if (ShouldSkipSpatialElement(model, element, out spatialSkipReason))
                        {
                            skippedCount++;
                            spatialFilteredElements++;
                            if (spatialFilteredElements <= 30 || spatialFilteredElements % 100 == 0)
                            {
                                QuanelinLogger.Info($"[P4D-33751][Filter] Excluding Rhino element: {element.Name ?? element.Id} ({element.Type}; nature={element.Nature}). Reason={spatialSkipReason}");
                            }
                            ReportGenerationProgress(options, processedElementCount, totalElementCount, createdCount, skippedCount, element, progressInterval);
                            continue;
                        }

                        // Discipline matching uses the element's nature, or the structural
                        // classifier for the structural filter, after the spatial rules have
                        // already run.
                        if (!MatchesDisciplineFilter(element, options))
                        {
                            skippedCount++;
                            skippedByDiscipline++;
                            // Logging is keyed on the processed position rather than a per-reason
                            // counter: the first 30 elements and every two-hundredth element log
                            // when skipped here.
                            if (processedElementCount <= 30 || processedElementCount % 200 == 0)
                            {
                                QuanelinLogger.Info($"P4D-32021 discipline skip: requested={GetRequestedDiscipline(options)}, elementNature={element.Nature}, element={element.Name ?? element.Id} ({element.Type})");
                            }
                            ReportGenerationProgress(options, processedElementCount, totalElementCount, createdCount, skippedCount, element, progressInterval);
                            continue;
                        }

                        // ShouldGenerate holds the remaining creatability rules: hidden, prototype
                        // and container types, unsupported natures and geometry that no builder
                        // can handle.
                        if (!ShouldGenerate(element, options))
                        {
                            skippedCount++;
                            if (processedElementCount <= 30 || processedElementCount % 200 == 0)
                            {
                                QuanelinLogger.Info($"Skipping unsupported/non-creatable element: {element.Name ?? element.Id} ({element.Type}; nature={element.Nature})");
                            }
                            ReportGenerationProgress(options, processedElementCount, totalElementCount, createdCount, skippedCount, element, progressInterval);
                            continue;
                        }

                        // Only elements without placement whose text names racks, pods,
                        // containment or cooling distribution units are de-duplicated.
                        if (IsUnplacedRepeatedPrototypeCandidate(element))
                        {
                            // HashSet.Add returns false for a signature already seen, so the
                            // second and later copies at the same type, name, extent and depth are
                            // skipped.
                            string signature = BuildUnplacedPrototypeSignature(element);
                            if (!seenUnplacedPrototypeSignatures.Add(signature))
                            {
                                skippedUnplacedPrototypes++;
                                skippedCount++;
                                ReportGenerationProgress(options, processedElementCount, totalElementCount, createdCount, skippedCount, element, progressInterval);
                                continue;
                            }
                        }

                        long createGeometryStart = System.Diagnostics.Stopwatch.GetTimestamp();
                        IList<GeometryBase> geometryOutputs;
                        // Site context goes through the site service, which can return curves as
                        // well as Breps; every other element yields Breps, widened to GeometryBase
                        // so both paths share the add loop.
                        if (QuanelinSpatialVisibilityRules.IsSiteContext(element))
                        {
                            geometryOutputs = DalvaLia.Services.Geometry.RhinoSiteGeometryService.Create(element, doc, GeometryDispatcher);
                        }
                        else
                        {
                            geometryOutputs = CreateBreps(doc, element, options).Cast<GeometryBase>().ToList();
                        }
                        createGeometryTicks += System.Diagnostics.Stopwatch.GetTimestamp() - createGeometryStart;
                        // A null or empty result counts as one skip and is logged as a warning
                        // with the primary and display geometry types.
                        if (geometryOutputs == null || geometryOutputs.Count == 0)
                        {
                            skippedCount++;
                            QuanelinLogger.Warn($"No Rhino geometry created for: {element.Name ?? element.Id} ({element.Type}); primary={element.GeometryType}; display={element.DisplayGeometryType}");
                            ReportGenerationProgress(options, processedElementCount, totalElementCount, createdCount, skippedCount, element, progressInterval);
                            continue;
                        }

                        // Built after the geometry, so metadata keys written by the builders, such
                        // as the spatial placement mode or resolved pile dimensions, are already
                        // on the element.
                        ObjectAttributes attributes = CreateAttributes(doc, model, element, layerCache, materialCache, options);
                        int createdForElement = 0;
                        foreach (GeometryBase geometryOutput in geometryOutputs)
                        {
                            if (geometryOutput == null || !geometryOutput.IsValid)
                            {
                                continue;
                            }

                            long documentAddStart = System.Diagnostics.Stopwatch.GetTimestamp();
                            // Breps go through AddBrep, curves through AddCurve, and any other
                            // geometry type gets Guid.Empty and is dropped by the check below.
                            Brep outputBrep = geometryOutput as Brep;
                            Guid objectId = outputBrep != null
                                ? doc.Objects.AddBrep(outputBrep, attributes)
                                : (geometryOutput is Curve outputCurve ? doc.Objects.AddCurve(outputCurve, attributes) : Guid.Empty);
                            documentAddTicks += System.Diagnostics.Stopwatch.GetTimestamp() - documentAddStart;
                            if (objectId == Guid.Empty)
                            {
                                continue;
                            }

                            createdCount++;
                            createdForElement++;
                            if (QuanelinSpatialVisibilityRules.IsSiteContext(element))
                            {
                                QuanelinLogger.Info($"[P4D-33751][SiteCreated] id={element.Id}; type={element.Type}; name={element.Name}; output={geometryOutput.GetType().Name}");
                            }
                            if (IsPileLike(element))
                            {
                                foundationPilesCreated++;
                            }
                            if (IsSemanticStructuralPileCap(element))
                            {
                                foundationPileCapsCreated++;
                            }
                            if (QuanelinMetadataService.ShouldWriteStandardProperties(model, GetMetadataModeValue(options)))
                            {
                                standardMetadataCreated++;
                            }
                            else
                            {
                                minimalMetadataCreated++;
                            }
                        }

                        // Every output was invalid or failed to add. The element counts as a skip,
                        // and continuing here also bypasses the progress report at the loop end.
                        if (createdForElement == 0)
                        {
                            skippedCount++;
                            continue;
                        }

                        // Counts objects, not elements, for apartment configurations placed on a
                        // roof storey; logging stops once the running object count passes 20.
                        if (QuanelinSpatialVisibilityRules.IsApartmentConfiguration(element) && QuanelinSpatialVisibilityRules.IsRoofStorey(QuanelinSpatialVisibilityRules.FindPlacementStorey(model, element)))
                        {
                            roofApartmentObjectsCreated += createdForElement;
                            if (roofApartmentObjectsCreated <= 20)
                            {
                                QuanelinLogger.Info($"[P4D-33751][RoofApartmentCreated] id={element.Id}; name={element.Name}; objects={createdForElement}");
                            }
                        }

                        // Only the first 40 created spatial elements are logged.
                        if (spatialLoggedCount < 40 && string.Equals(element.Nature, "spatial", StringComparison.OrdinalIgnoreCase))
                        {
                            spatialLoggedCount++;
                            // The placement mode is the key written by CreateSpatialVolumeBrep;
                            // elements built by another path have no key and log as explicit
                            // geometry.
                            string placementMode = GetMetadata(element, "quanelin:spatialPlacementMode") ?? "explicit-geometry";
                            // The logged origin prefers the hierarchy frame, matching the frame
                            // most spatial volumes are placed with.
                            QuanelinVector3Dto createdOrigin = element.HasHierarchyPlacement ? element.HierarchyPlacementOrigin : element.PlacementOrigin;
                            QuanelinLogger.Info(string.Format(
                                CultureInfo.InvariantCulture,
                                "[SpatialGeneration][Created] id={0}; name={1}; type={2}; geometry={3}; depth={4:0.######}; profilePoints={5}; origin=({6:0.######},{7:0.######},{8:0.######}); mode={9}.",
                                element.Id ?? string.Empty,
                                element.Name ?? string.Empty,
                                element.Type ?? string.Empty,
                                element.GeometryType ?? string.Empty,
                                element.ExtrusionDepth,
                                element.ProfileOuterLoop.Count,
                                createdOrigin.X,
                                createdOrigin.Y,
                                createdOrigin.Z,
                                placementMode));
                        }

                        // Storeys that survive the spatial filter get their own log of the first
                        // 20.
                        if (storeyLoggedCount < 20 && IsSpatialStoreyElement(element))
                        {
                            storeyLoggedCount++;
                            QuanelinVector3Dto createdOrigin = element.HasHierarchyPlacement ? element.HierarchyPlacementOrigin : element.PlacementOrigin;
                            QuanelinLogger.Info(string.Format(
                                CultureInfo.InvariantCulture,
                                "[SpatialGeneration][StoreyCreated] id={0}; name={1}; geometry={2}; depth={3:0.######}; profilePoints={4}; origin=({5:0.######},{6:0.######},{7:0.######}); mode=revit-storey-visible-volume.",
                                element.Id ?? string.Empty,
                                element.Name ?? string.Empty,
                                element.GeometryType ?? string.Empty,
                                element.ExtrusionDepth,
                                element.ProfileOuterLoop.Count,
                                createdOrigin.X,
                                createdOrigin.Y,
                                createdOrigin.Z));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation must escape the per-element catch below, which would
                        // otherwise count it as a failed element and carry on; the using block
                        // still ends the undo record.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure costs only this element: it counts as a skip, is
                        // logged with the exception, and the loop continues.
                        skippedCount++;
                        QuanelinLogger.Error($"Failed to generate element {element.Name ?? element.Id}.", ex);
                    }

                    // Reached by created elements and failed ones; every other path has already
                    // reported and continued.
                    ReportGenerationProgress(options, processedElementCount, totalElementCount, createdCount, skippedCount, element, progressInterval);
                }
            }

            // Only elements dropped by the unplaced-prototype de-duplication are counted in this
            // warning.
            if (skippedUnplacedPrototypes > 0)
            {
                QuanelinLogger.Warn(
                    $"Skipped {skippedUnplacedPrototypes} repeated unplaced prototype-like service elements. " +
                    "P4D-33389 now expands referenced CUBS prototype occurrences; this counter only covers legacy service entries that have no usable occurrence placement.");
            }

            sw.Stop();
            // Ticks become milliseconds by dividing by the timer frequency, for example 5,000,000
            // ticks at a frequency of 10,000,000 per second give 500 ms.
            double geometryCreateMs = createGeometryTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            double documentAddMs = documentAddTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            QuanelinLogger.Info(string.Format(
                "P4D-33751 generation summary: discipline={0}; metadataMode={1}; created={2}; minimalMetadataCreated={3}; standardMetadataCreated={4}; foundationPilesCreated={5}; foundationPileCapsCreated={6}; prototypeOccurrencesExpanded={7}; prototypeChildrenCreated={8}; roofApartmentObjectsCreated={9}; p4d33643Filtered={10}; p4d33751Filtered={11}; p4d33751PrototypeChildrenFiltered={12}; skippedByDiscipline={13}; skippedTotal={14}; sourceElements={15}",
                GetRequestedDiscipline(options),
                GetMetadataMode(options),
                createdCount,
                minimalMetadataCreated,
                standardMetadataCreated,
                foundationPilesCreated,
                foundationPileCapsCreated,
                expandedPrototypeOccurrences,
                prototypeChildrenCreated,
                roofApartmentObjectsCreated,
                typeFilteredElements,
                spatialFilteredElements,
                prototypeChildrenSkipped,
                skippedByDiscipline,
                skippedCount,
                totalElementCount));
            // The remaining time is total minus geometry and add time, clamped at zero.
            QuanelinLogger.Info(string.Format(
                CultureInfo.InvariantCulture,
                "[P4D-33751][Performance] totalMs={0:0.###}; geometryCreateMs={1:0.###}; documentAddMs={2:0.###}; otherMs={3:0.###}; created={4}; skipped={5}.",
                sw.Elapsed.TotalMilliseconds,
                geometryCreateMs,
                documentAddMs,
                Math.Max(0.0, sw.Elapsed.TotalMilliseconds - geometryCreateMs - documentAddMs),
                createdCount,
                skippedCount));
            // The final report always passes total for both processed and total, so a progress bar
            // ends full.
            options?.Report(totalElementCount, totalElementCount, createdCount, skippedCount, "Completed Rhino generation");
            PumpRhinoMessages(options);
            // The views are redrawn once, after all additions, instead of per object.
            doc.Views.Redraw();
            return createdCount;
        }

        /// <summary>
        /// Removes every generated object in the document regardless of model or discipline, and
        /// returns how many ids were requested for deletion; the result of each Delete call is not
        /// checked.
        /// </summary>
        public int ClearGeneratedObjects(RhinoDoc doc)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            // Ids are collected first and deleted afterwards, so the object table is not changed
            // while it is being enumerated.
            var idsToDelete = new List<Guid>();
            foreach (var obj in doc.Objects)
            {
                if (QuanelinMetadataService.IsGeneratedQuanelinObject(obj))
                {
                    idsToDelete.Add(obj.Id);
                }
            }

            // Deletions are grouped under one undo record, so a single undo restores everything
            // cleared.
            using (new RhinoUndoRecord(doc, "QUANELIN Clear Generated Objects"))
            {
                foreach (var id in idsToDelete)
                {
                    doc.Objects.Delete(id, quiet: true);
                }
            }

            doc.Views.Redraw();
            return idsToDelete.Count;
        }

        /// <summary>
        /// Runs inside the caller's undo record and does not redraw; Generate does both. An object
        /// is removed only when it is generated, belongs to this model and matches the requested
        /// discipline.
        /// </summary>
        private static int ClearPreviousGenerationOutput(RhinoDoc doc, QuanelinModelDto model, QuanelinGenerationOptions options)
        {
            if (doc == null || model == null)
            {
                return 0;
            }

            // As in ClearGeneratedObjects, ids are gathered first and deleted in a second pass.
            var idsToDelete = new List<Guid>();
            foreach (var obj in doc.Objects)
            {
                if (!QuanelinMetadataService.IsGeneratedQuanelinObject(obj))
                {
                    continue;
                }

                if (!MatchesGenerationModel(obj, model))
                {
                    continue;
                }

                if (!MatchesGeneratedObjectDiscipline(obj, options))
                {
                    continue;
                }

                idsToDelete.Add(obj.Id);
            }

            foreach (var id in idsToDelete)
            {
                doc.Objects.Delete(id, quiet: true);
            }

            return idsToDelete.Count;
        }

        /// <summary>
        /// Decides whether a generated object belongs to the model by its stored user strings.
        /// </summary>
        private static bool MatchesGenerationModel(RhinoObject rhinoObject, QuanelinModelDto model)
        {
            if (rhinoObject == null || rhinoObject.Attributes == null || model == null)
            {
                return false;
            }

            string objectModelId = rhinoObject.Attributes.GetUserString("quanelin:modelId");
            // With a ModelId on the model, only an exact case-insensitive ModelId match counts; an
            // object with no stored modelId then never matches.
            if (!string.IsNullOrWhiteSpace(model.ModelId))
            {
                return string.Equals(objectModelId, model.ModelId, StringComparison.OrdinalIgnoreCase);
            }

            // Legacy fallback: ModelId was added later. Older objects only have ProjectId/ScenarioId.
            string objectProjectId = rhinoObject.Attributes.GetUserString("quanelin:projectId");
            string objectScenarioId = rhinoObject.Attributes.GetUserString("quanelin:scenarioId");
            // A blank project or scenario id on the model matches any object, so a model with all
            // three ids blank claims every generated object.
            bool projectMatches = string.IsNullOrWhiteSpace(model.ProjectId) || string.Equals(objectProjectId, model.ProjectId, StringComparison.OrdinalIgnoreCase);
            bool scenarioMatches = string.IsNullOrWhiteSpace(model.ScenarioId) || string.Equals(objectScenarioId, model.ScenarioId, StringComparison.OrdinalIgnoreCase);
            return projectMatches && scenarioMatches;
        }

        /// <summary>
        /// Uses the strings stored on the object at creation, not the live classifier, so clearing
        /// depends only on what earlier runs wrote.
        /// </summary>
        private static bool MatchesGeneratedObjectDiscipline(RhinoObject rhinoObject, QuanelinGenerationOptions options)
        {
            if (rhinoObject == null || rhinoObject.Attributes == null || options == null || options.DisciplineFilter == QuanelinGenerationDisciplineFilter.All)
            {
                return true;
            }

            string objectNature = (rhinoObject.Attributes.GetUserString("quanelin:nature") ?? string.Empty).Trim();
            switch (options.DisciplineFilter)
            {
                // Spatial clearing includes site context objects through the siteContext flag that
                // CreateAttributes writes.
                case QuanelinGenerationDisciplineFilter.Spatial:
                    return string.Equals(objectNature, "spatial", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(rhinoObject.Attributes.GetUserString("quanelin:siteContext"), "true", StringComparison.OrdinalIgnoreCase);
                // Objects whose stored nature is blank or "generic" are still treated as
                // structural when their normalised type is in this list, for example "Structural
                // Wall" normalises to "structuralwall".
                case QuanelinGenerationDisciplineFilter.Structural:
                    if (string.Equals(objectNature, "structural", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (string.IsNullOrWhiteSpace(objectNature) || string.Equals(objectNature, "generic", StringComparison.OrdinalIgnoreCase))
                    {
                        string objectType = NormalizeSemanticToken(rhinoObject.Attributes.GetUserString("quanelin:type"));
                        return objectType == "beam" || objectType == "joist" || objectType == "column" || objectType == "slab"
                            || objectType == "structuralslab" || objectType == "wall" || objectType == "structuralwall"
                            || objectType == "pile" || objectType == "boredpile" || objectType == "pilecap"
                            || objectType == "foundation" || objectType == "foundationpad" || objectType == "footing";
                    }
                    return false;
                // Both "services" and "service" are accepted as the stored nature.
                case QuanelinGenerationDisciplineFilter.Services:
                    return string.Equals(objectNature, "services", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(objectNature, "service", StringComparison.OrdinalIgnoreCase);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Logs counts for pile and pile cap candidates, details for up to 12 of them, and then
        /// placement frame comparisons for piles.
        /// </summary>
        private static void LogFoundationPlacementSummary(QuanelinModelDto model)
        {
            if (model == null || model.Elements == null)
            {
                return;
            }

            // Distances above one millionth of a model unit count as a frame difference.
            const double frameTolerance = 0.000001;
            // An element can appear in both lists if it is both pile-like and pile-cap-like.
            List<QuanelinElementDto> pileCandidates = model.Elements.Where(IsPileLike).ToList();
            List<QuanelinElementDto> pileCapCandidates = model.Elements.Where(IsSemanticStructuralPileCap).ToList();
            if (pileCandidates.Count == 0 && pileCapCandidates.Count == 0)
            {
                return;
            }

            QuanelinLogger.Info(string.Format(
                CultureInfo.InvariantCulture,
                "[P4D-33389][FoundationInputs] piles={0}; pileCaps={1}; pilesWithSweptDisk={2}; pilesWithResolvedDimensions={3}; pileCapsWithExplicitProfile={4}; pileCapsWithResolvedDimensions={5}.",
                pileCandidates.Count,
                pileCapCandidates.Count,
                pileCandidates.Count(p => p.HasSweptDisk && p.SweptDiskRadius > 0.001),
                pileCandidates.Count(p => TryResolvePileDimensions(p, out _, out _)),
                pileCapCandidates.Count(p => p.ProfileOuterLoop.Count >= 3 || p.FacetedBrepFaces.Count > 0),
                pileCapCandidates.Count(p => TryResolvePileCapDimensions(p, out _, out _, out _))));

            // Piles come first in the sample because they are concatenated ahead of pile caps.
            foreach (var probe in pileCandidates.Concat(pileCapCandidates).Take(12))
            {
                double diameter = 0.0;
                double length = 0.0;
                // Pile dimensions are only resolved for pile-like probes; for pile caps diameter
                // and length stay zero in the log.
                if (IsPileLike(probe))
                {
                    TryResolvePileDimensions(probe, out diameter, out length);
                }

                // Pile cap dimensions are resolved for every probe, piles included, and this call
                // may write the thickness fallback key into the element's metadata.
                bool dimensionsOk = TryResolvePileCapDimensions(probe, out double capL, out double capW, out double capH);
                QuanelinLogger.Info(string.Format(
                    CultureInfo.InvariantCulture,
                    "[P4D-33389][FoundationCandidate] id={0}; name={1}; type={2}; productType={3}; mapperMatched={4}; geometry={5}; sweptDisk={6}; radius={7:0.######}; diameter={8:0.######}; length={9:0.######}; profilePoints={10}; extrusionDepth={11:0.######}; pileCapDims={12}; pileCapL={13:0.######}; pileCapW={14:0.######}; pileCapH={15:0.######}.",
                    probe.Id ?? string.Empty,
                    probe.Name ?? string.Empty,
                    probe.Type ?? string.Empty,
                    probe.ProductType ?? string.Empty,
                    probe.MapperConfigMatched,
                    probe.GeometryType ?? string.Empty,
                    probe.HasSweptDisk,
                    probe.SweptDiskRadius,
                    diameter,
                    length,
                    probe.ProfileOuterLoop.Count,
                    probe.ExtrusionDepth,
                    dimensionsOk,
                    capL,
                    capW,
                    capH));
            }

            // The frame comparison below concerns piles only.
            if (pileCandidates.Count == 0)
            {
                return;
            }

            int hierarchyCount = pileCandidates.Count(p => p.HasHierarchyPlacement);
            int familyPlacementCount = pileCandidates.Count(p => p.HasRevitFamilyPlacement);
            int parentStoreyCount = pileCandidates.Count(p => p.HasRevitParentStorey);
            int sweptDiskCount = pileCandidates.Count(p => p.HasSweptDisk);
            int frameDifferenceCount = 0;
            int levelAdjustedCount = 0;
            double maxLevelZAdjustment = 0.0;
            double maxHierarchyXYOffset = 0.0;
            double maxOriginOffset = 0.0;
            foreach (QuanelinElementDto pile in pileCandidates)
            {
                // Each origin falls back along family, hierarchy, placement, Position, so an
                // element without family placement has familyTop equal to hierarchyTop and shows
                // no level adjustment.
                Point3d familyTop = GetRevitFamilyOrigin(pile);
                Point3d hierarchyTop = GetHierarchyOrigin(pile);
                Point3d geometryTop = GetElementOrigin(pile);
                // Compares the family origin with the element's own placement origin, in three
                // dimensions.
                double offset = familyTop.DistanceTo(geometryTop);
                if (offset > frameTolerance)
                {
                    frameDifferenceCount++;
                }
                if (offset > maxOriginOffset)
                {
                    maxOriginOffset = offset;
                }
                // Only the height difference between family and hierarchy origins counts as a
                // level adjustment.
                double levelAdjustment = Math.Abs(familyTop.Z - hierarchyTop.Z);
                if (levelAdjustment > frameTolerance)
                {
                    levelAdjustedCount++;
                }
                if (levelAdjustment > maxLevelZAdjustment)
                {
                    maxLevelZAdjustment = levelAdjustment;
                }
                // The horizontal offset between the two frames is measured in plan, ignoring Z.
                double dx = familyTop.X - hierarchyTop.X;
                double dy = familyTop.Y - hierarchyTop.Y;
                double xyOffset = Math.Sqrt((dx * dx) + (dy * dy));
                if (xyOffset > maxHierarchyXYOffset)
                {
                    maxHierarchyXYOffset = xyOffset;
                }
            }

            QuanelinLogger.Info(string.Format(
                CultureInfo.InvariantCulture,
                "[FoundationPlacement][Rhino] mappedPiles={0}; hierarchyFrames={1}; exactRevitFamilyFrames={2}; parentStoreys={3}; levelAdjusted={4}; geometryFramesDifferent={5}; sweptDiskPayloads={6}; maxLevelZAdjustment={7:0.######}; maxFamilyHierarchyXYOffset={8:0.######}; maxGeometryOffset={9:0.######}; placementMode=strict-xy-storey-level-z-global-down.",
                pileCandidates.Count,
                hierarchyCount,
                familyPlacementCount,
                parentStoreyCount,
                levelAdjustedCount,
                frameDifferenceCount,
                sweptDiskCount,
                maxLevelZAdjustment,
                maxHierarchyXYOffset,
                maxOriginOffset));

            // Per-pile detail is limited to the first 8 piles.
            foreach (QuanelinElementDto pile in pileCandidates.Take(8))
            {
                Point3d familyTop = GetRevitFamilyOrigin(pile);
                Point3d hierarchyTop = GetHierarchyOrigin(pile);
                Point3d geometryTop = GetElementOrigin(pile);
                QuanelinLogger.Info(string.Format(
                    CultureInfo.InvariantCulture,
                    "[FoundationPlacement][Pile] id={0}; name={1}; storey={2}; baseOffset={3:0.######}; strict=({4:0.######},{5:0.######},{6:0.######}); familyTop=({7:0.######},{8:0.######},{9:0.######}); geometry=({10:0.######},{11:0.######},{12:0.######}).",
                    pile.Id ?? string.Empty,
                    pile.Name ?? string.Empty,
                    pile.RevitParentStoreyName ?? pile.RevitParentStoreyId ?? string.Empty,
                    pile.RevitFamilyBaseOffset,
                    hierarchyTop.X,
                    hierarchyTop.Y,
                    hierarchyTop.Z,
                    familyTop.X,
                    familyTop.Y,
                    familyTop.Z,
                    geometryTop.X,
                    geometryTop.Y,
                    geometryTop.Z));
            }
        }

        /// <summary>
        /// Compares hierarchy and placement frames of structural candidates. It is skipped for the
        /// spatial and services filters; null options count as all disciplines.
        /// </summary>
        private static void LogStructuralPlacementSummary(QuanelinModelDto model, QuanelinGenerationOptions options)
        {
            if (model == null || model.Elements == null)
            {
                return;
            }

            if (options != null
                && options.DisciplineFilter != QuanelinGenerationDisciplineFilter.All
                && options.DisciplineFilter != QuanelinGenerationDisciplineFilter.Structural)
            {
                return;
            }

            const double frameTolerance = 0.000001;
            // Null elements are excluded before classifying.
            List<QuanelinElementDto> structuralElements = model.Elements
                .Where(e => e != null && QuanelinStructuralClassifier.IsStructuralCandidate(e))
                .ToList();
            if (structuralElements.Count == 0)
            {
                return;
            }

            int hierarchyFrameCount = structuralElements.Count(e => e.HasHierarchyPlacement);
            int composedFrameCount = structuralElements.Count(e => e.HasPlacement);
            int differenceCount = 0;
            double maxOriginOffset = 0.0;
            double maxZOffset = 0.0;
            double maxAxisAngleRadians = 0.0;
            foreach (QuanelinElementDto element in structuralElements)
            {
                // Only elements carrying both frames can be compared; the rest are counted in the
                // totals but not in the deltas.
                if (!element.HasHierarchyPlacement || !element.HasPlacement)
                {
                    continue;
                }

                // Both origins go through the fallback chain, but with both frames present they
                // are the hierarchy and placement origins.
                Point3d strictOrigin = GetHierarchyOrigin(element);
                Point3d composedOrigin = GetElementOrigin(element);
                double originOffset = strictOrigin.DistanceTo(composedOrigin);
                double zOffset = Math.Abs(strictOrigin.Z - composedOrigin.Z);
                // Stays zero when either X axis cannot be unitised, so a zero-length axis never
                // counts as rotated.
                double axisAngle = 0.0;
                Vector3d strictXAxis = GetHierarchyXAxis(element);
                Vector3d composedXAxis = GetElementXAxis(element);
                if (strictXAxis.Unitize() && composedXAxis.Unitize())
                {
                    // The cosine is clamped to [-1, 1] so rounding such as 1.0000000002 cannot
                    // make Acos return NaN. For example X axes (1,0,0) and (0,1,0) give a dot
                    // product of 0, an angle of pi/2, logged as 90 degrees.
                    axisAngle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Multiply(strictXAxis, composedXAxis))));
                    if (axisAngle > maxAxisAngleRadians)
                    {
                        maxAxisAngleRadians = axisAngle;
                    }
                }
                // The angle in radians is tested against the same tolerance as the distance.
                if (originOffset > frameTolerance || axisAngle > frameTolerance)
                {
                    differenceCount++;
                }
                if (originOffset > maxOriginOffset)
                {
                    maxOriginOffset = originOffset;
                }
                if (zOffset > maxZOffset)
                {
                    maxZOffset = zOffset;
                }
            }

            // Pile counts here are limited to elements the classifier already calls structural.
            int pileCandidates = structuralElements.Count(IsPileLike);
            int pileCapCandidates = structuralElements.Count(IsSemanticStructuralPileCap);
            QuanelinLogger.Info(string.Format(
                CultureInfo.InvariantCulture,
                "[P4D-33389][StructuralPlacement] structural={0}; hierarchyFrames={1}; composedFrames={2}; strictVsComposedDifferent={3}; maxOriginDelta={4:0.######}; maxZDelta={5:0.######}; maxXAxisAngleDeg={6:0.###}; pileCandidates={7}; pileCapCandidates={8}; generationFrame=strict-hierarchy-plus-site-base.",
                structuralElements.Count,
                hierarchyFrameCount,
                composedFrameCount,
                differenceCount,
                maxOriginOffset,
                maxZOffset,
                maxAxisAngleRadians * 180.0 / Math.PI,
                pileCandidates,
                pileCapCandidates));
        }

        /// <summary>
        /// Summarises the discipline-filtered elements by geometry type, dispatcher support and
        /// prototype relationships.
        /// </summary>
        private static void LogGeometryCoverageSummary(QuanelinModelDto model, QuanelinGenerationOptions options)
        {
            if (model == null)
            {
                return;
            }

            // The same discipline test as the generation loop is applied, so the numbers describe
            // what the filter admits.
            List<QuanelinElementDto> elements = model.Elements.Where(e => e != null && MatchesDisciplineFilter(e, options)).ToList();
            string[] geometryTypes = elements
                .GroupBy(e =>
                {
                    // The type read from the geometry JSON takes precedence over the element's
                    // GeometryType field when JSON is present.
                    string primaryType = e.PrimaryGeometryJson == null
                        ? e.GeometryType
                        : DalvaLia.Services.Geometry.RhinoGeometryJson.TypeOf(e.PrimaryGeometryJson);
                    if (string.IsNullOrWhiteSpace(primaryType))
                    {
                        primaryType = "<none>";
                    }

                    // The display type is appended only when present, so keys look like
                    // "extrusion2d" or "extrusion2d|display:facetedBrep".
                    string displayType = e.DisplayGeometryJson == null
                        ? e.DisplayGeometryType
                        : DalvaLia.Services.Geometry.RhinoGeometryJson.TypeOf(e.DisplayGeometryJson);
                    return string.IsNullOrWhiteSpace(displayType) ? primaryType : primaryType + "|display:" + displayType;
                }, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .Take(20)
                .Select(g => g.Key + "=" + g.Count().ToString(CultureInfo.InvariantCulture))
                .ToArray();
            // Elements naming a prototype they are an occurrence of.
            int occurrenceCount = elements.Count(e => !string.IsNullOrWhiteSpace(e.OccurrencePrototypeObjectRefId));
            int prototypeDescendants = elements.Count(e => e.IsPrototypeDefinition || e.IsPrototypeExcluded);
            // Runs the dispatcher's CanConvert on every filtered element, so its cost grows with
            // model size.
            int converterSupported = elements.Count(e => GeometryDispatcher.CanConvert(e));
            // Counts elements admitted to the structural filter by the classifier although their
            // nature is not "structural"; it stays zero for any other filter.
            int semanticStructuralPromotions = elements.Count(e => options != null
                && options.DisciplineFilter == QuanelinGenerationDisciplineFilter.Structural
                && !string.Equals(e.Nature, "structural", StringComparison.OrdinalIgnoreCase)
                && QuanelinStructuralClassifier.IsStructuralCandidate(e));

            QuanelinLogger.Info(
                "[P4D-33389][GeometryCoverage] discipline=" + GetRequestedDiscipline(options) +
                "; source=" + elements.Count.ToString(CultureInfo.InvariantCulture) +
                "; converterSupported=" + converterSupported.ToString(CultureInfo.InvariantCulture) +
                "; semanticStructuralPromotions=" + semanticStructuralPromotions.ToString(CultureInfo.InvariantCulture) +
                "; occurrenceRefs=" + occurrenceCount.ToString(CultureInfo.InvariantCulture) +
                "; prototypeDefinitionsOrDescendants=" + prototypeDescendants.ToString(CultureInfo.InvariantCulture) +
                "; geometryTypes=" + string.Join(",", geometryTypes) + ".");
        }

        /// <summary>
        /// Reports counts for nature=spatial elements and, for smaller models, the reason each one
        /// would be skipped. It is skipped for structural and services filters.
        /// </summary>
        private static void LogSpatialGenerationSummary(QuanelinModelDto model, QuanelinGenerationOptions options)
        {
            if (model == null || model.Elements == null)
            {
                return;
            }

            // Null options count as all disciplines, so the summary runs.
            if (options != null && options.DisciplineFilter != QuanelinGenerationDisciplineFilter.All && options.DisciplineFilter != QuanelinGenerationDisciplineFilter.Spatial)
            {
                return;
            }

            // Nature is compared case-insensitively as in the generation loop.
            List<QuanelinElementDto> spatialElements = model.Elements.Where(e => e != null && string.Equals(e.Nature, "spatial", StringComparison.OrdinalIgnoreCase)).ToList();
            // An empty spatial set is logged as a warning and ends the summary.
            if (spatialElements.Count == 0)
            {
                QuanelinLogger.Warn("[SpatialGeneration][Rhino] No nature=spatial elements were found in the solved building model.");
                return;
            }

            // These counts are plain property tallies and do not run the filter chain.
            int excludedPrototypeSpatialElements = spatialElements.Count(e => e.IsPrototypeExcluded);
            int hiddenSpatialElements = spatialElements.Count(e => e.IsHidden);
            int extrusionElements = spatialElements.Count(e => string.Equals(e.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase));
            // The 0.001 depth threshold and the three-point minimum match the checks in
            // GetSpatialSkipReason and ShouldGenerate.
            int extrusionWithUsableVolume = spatialElements.Count(e => string.Equals(e.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase) && e.ProfileOuterLoop.Count >= 3 && Math.Abs(e.ExtrusionDepth) > 0.001);
            int extrusionMissingProfile = spatialElements.Count(e => string.Equals(e.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase) && e.ProfileOuterLoop.Count < 3);
            int extrusionZeroDepth = spatialElements.Count(e => string.Equals(e.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase) && e.ProfileOuterLoop.Count >= 3 && Math.Abs(e.ExtrusionDepth) <= 0.001);
            int facetedBrepElements = spatialElements.Count(e => string.Equals(e.GeometryType, "facetedBrep", StringComparison.OrdinalIgnoreCase) && e.FacetedBrepFaces.Count > 0);
            List<QuanelinElementDto> storeyElements = spatialElements.Where(IsSpatialStoreyElement).ToList();

            // Each reason runs the full filter chain, including parent walks, so the per-element
            // preflight is limited to models with fewer than 1,000 spatial elements.
            bool detailedPreflight = spatialElements.Count < 1000;
            // A value of -1 in the log marks counts that were not computed because the preflight
            // was skipped.
            int creatableElements = -1;
            int creatableStoreys = -1;
            var skippedSamples = new List<Tuple<QuanelinElementDto, string>>();
            var spatialSkipReasons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (detailedPreflight)
            {
                creatableElements = 0;
                creatableStoreys = 0;
                foreach (QuanelinElementDto candidate in spatialElements)
                {
                    // A null or blank reason means the element would be created.
                    string reason = GetSpatialSkipReason(model, candidate, options);
                    if (string.IsNullOrWhiteSpace(reason))
                    {
                        creatableElements++;
                        if (IsSpatialStoreyElement(candidate))
                        {
                            creatableStoreys++;
                        }
                    }
                    else if (skippedSamples.Count < 20)
                    {
                        skippedSamples.Add(Tuple.Create(candidate, reason));
                    }

                    // The first 20 storeys with an id keep their reason, including a null reason
                    // for creatable storeys, so the storey log below does not recompute it.
                    if (IsSpatialStoreyElement(candidate) && spatialSkipReasons.Count < 20 && !string.IsNullOrWhiteSpace(candidate.Id))
                    {
                        spatialSkipReasons[candidate.Id] = reason;
                    }
                }
            }

            // Apartment configurations are matched by exact type, case-insensitively.
            List<QuanelinElementDto> apartmentConfigurations = spatialElements.Where(e => string.Equals(e.Type, "apartmentConfiguration", StringComparison.OrdinalIgnoreCase)).ToList();
            int apartmentConfigurationsExcluded = apartmentConfigurations.Count(e => e.IsPrototypeExcluded);
            int apartmentConfigurationsMapperMatched = apartmentConfigurations.Count(e => e.MapperConfigMatched);
            QuanelinLogger.Info(string.Format(
                CultureInfo.InvariantCulture,
                "[SpatialGeneration][Rhino] source={0}; detailedPreflight={1}; creatable={2}; extrusion2d={3}; validVolumes={4}; facetedBrep={5}; storeys={6}; creatableStoreys={7}; prototypeExcluded={8}; hidden={9}; missingProfile={10}; zeroDepth={11}; apartmentConfigurations={12}; apartmentConfigurationsExcluded={13}; apartmentConfigurationsMapperMatched={14}; placementMode=revit-spatial-hierarchy-profile-global-z.",
                spatialElements.Count,
                detailedPreflight,
                creatableElements,
                extrusionElements,
                extrusionWithUsableVolume,
                facetedBrepElements,
                storeyElements.Count,
                creatableStoreys,
                excludedPrototypeSpatialElements,
                hiddenSpatialElements,
                extrusionMissingProfile,
                extrusionZeroDepth,
                apartmentConfigurations.Count,
                apartmentConfigurationsExcluded,
                apartmentConfigurationsMapperMatched));

            // The large-model branch stops here; the storey and skip samples below depend on the
            // preflight results.
            if (!detailedPreflight)
            {
                QuanelinLogger.Info("[P4D-33751][Performance] Detailed spatial preflight skipped for large model; filtering will be evaluated once in the production generation loop.");
                return;
            }

            // Up to 20 storeys are logged, whether creatable or not.
            foreach (QuanelinElementDto candidate in storeyElements.Take(20))
            {
                string skipReason;
                // A storey without an id, or beyond the first 20 cached, has its reason computed
                // here; a cached null reason logs as creatable with reason "none".
                if (string.IsNullOrWhiteSpace(candidate.Id) || !spatialSkipReasons.TryGetValue(candidate.Id, out skipReason))
                {
                    skipReason = GetSpatialSkipReason(model, candidate, options);
                }
                QuanelinLogger.Info(string.Format(
                    CultureInfo.InvariantCulture,
                    "[SpatialGeneration][StoreyCandidate] id={0}; name={1}; geometry={2}; depth={3:0.######}; profilePoints={4}; creatable={5}; reason={6}.",
                    candidate.Id ?? string.Empty,
                    candidate.Name ?? string.Empty,
                    candidate.GeometryType ?? string.Empty,
                    candidate.ExtrusionDepth,
                    candidate.ProfileOuterLoop.Count,
                    string.IsNullOrWhiteSpace(skipReason),
                    skipReason ?? "none"));
            }

            // Up to 20 skipped elements, in model order, are logged as warnings.
            foreach (Tuple<QuanelinElementDto, string> skipped in skippedSamples)
            {
                QuanelinLogger.Warn(string.Format(
                    CultureInfo.InvariantCulture,
                    "[SpatialGeneration][Skip] id={0}; name={1}; type={2}; geometry={3}; depth={4:0.######}; profilePoints={5}; reason={6}.",
                    skipped.Item1.Id ?? string.Empty,
                    skipped.Item1.Name ?? string.Empty,
                    skipped.Item1.Type ?? string.Empty,
                    skipped.Item1.GeometryType ?? string.Empty,
                    skipped.Item1.ExtrusionDepth,
                    skipped.Item1.ProfileOuterLoop.Count,
                    skipped.Item2));
            }
        }

        /// <summary>
        /// Returns null when the element would be created, otherwise a short reason string; it
        /// reproduces the loop's decisions for the preflight log.
        /// </summary>
        private static string GetSpatialSkipReason(QuanelinModelDto model, QuanelinElementDto element, QuanelinGenerationOptions options)
        {
            // A null element is reported instead of throwing so the preflight can run over any
            // list.
            if (element == null)
            {
                return "null-element";
            }

            string spatialSkipReason;
            // The order mirrors the generation loop: spatial filter first, then discipline, then
            // per-geometry checks. This way, the preflight reasons match what the loop would do.
            if (ShouldSkipSpatialElement(model, element, out spatialSkipReason))
            {
                return "p4d33751:" + spatialSkipReason;
            }

            if (!MatchesDisciplineFilter(element, options))
            {
                return "discipline-filter";
            }
            // These checks repeat the first checks of ShouldGenerate so the log gives a specific
            // reason instead of the generic unsupported one.
            if (element.IsHidden)
            {
                return "source-hidden";
            }
            // The exclusion reason from the element is appended, or "unknown" when it has none.
            if (element.IsPrototypeExcluded)
            {
                return "prototype-definition-or-descendant:" + (element.PrototypeExclusionReason ?? "unknown");
            }
            // Buildings, cores, clusters and the other container types are never created.
            if (IsHighLevelContainerElement(element))
            {
                return "high-level-container";
            }

            // The geometry type is trimmed but its case is kept; the comparisons below ignore
            // case.
            string geometryType = (element.GeometryType ?? string.Empty).Trim();
            if (string.Equals(geometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase))
            {
                if (element.ProfileOuterLoop.Count < 3)
                {
                    return "extrusion2d-missing-profile";
                }
                // Zero-depth extrusions are allowed only for useful plan elements such as parking
                // or site, which are later drawn 0.05 units thick.
                if (Math.Abs(element.ExtrusionDepth) <= 0.001 && !IsUsefulZeroDepthPlanElement(element))
                {
                    return "extrusion2d-zero-depth";
                }
            }
            else if (string.Equals(geometryType, "facetedBrep", StringComparison.OrdinalIgnoreCase))
            {
                // A faceted Brep needs at least one face.
                if (element.FacetedBrepFaces.Count == 0)
                {
                    return "facetedBrep-no-faces";
                }
            }
            else if (string.IsNullOrWhiteSpace(geometryType))
            {
                // Other non-blank geometry types go on to ShouldGenerate without a
                // geometry-specific reason.
                return "no-primary-geometry";
            }

            // Any remaining rejection by ShouldGenerate is reported under one reason.
            if (!ShouldGenerate(element, options))
            {
                return "unsupported-spatial-geometry";
            }

            return null;
        }

        /// <summary>
        /// Reports at the first position, the last, and every multiple of the interval; with
        /// interval 20 and 45 elements reports go out at 20, 40 and 45.
        /// </summary>
        private static void ReportGenerationProgress(QuanelinGenerationOptions options, int processed, int total, int created, int skipped, QuanelinElementDto element, int progressInterval)
        {
            if (options == null)
            {
                return;
            }

            // Processed is never zero when called from the loop, so the start is reported by
            // Generate itself.
            if (processed == 0 || processed == total || processed % progressInterval == 0)
            {
                // The label is the element's name, else its id, else its type.
                string activity = element == null ? string.Empty : (element.Name ?? element.Id ?? element.Type);
                options.Report(processed, total, created, skipped, activity);
                PumpRhinoMessages(options);
            }
        }

        /// <summary>
        /// Lets Rhino process pending UI messages during long runs, only when the options ask for
        /// it.
        /// </summary>
        private static void PumpRhinoMessages(QuanelinGenerationOptions options)
        {
            if (options == null || !options.PumpRhinoMessages)
            {
                return;
            }

            try
            {
                // Any failure while pumping is ignored so message handling can never abort
                // generation.
                RhinoApp.Wait();
            }
            catch
            {
            }
        }

        // These object families are excluded from Rhino generation.
        private static bool IsTypeFilteredElement(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            // Normalising strips every non-letter, non-digit and lowercases, so "Floor Plate",
            // "floor_plate" and "FloorPlate" all become "floorplate" and are filtered.
            string type = NormalizeSemanticToken(element.Type);
            return type == "zone" || type == "zones" ||
                   type == "roof" || type == "roofs" ||
                   type == "floorplate" || type == "floorplates" ||
                   type == "flooring";
        }

        /// <summary>
        /// Returns true with a reason when a spatial rule drops the element; reason stays empty
        /// when it returns false.
        /// </summary>
        private static bool ShouldSkipSpatialElement(QuanelinModelDto model, QuanelinElementDto element, out string reason)
        {
            reason = string.Empty;
            if (element == null)
            {
                return false;
            }

            // Checked before the nature test, so cluster boundary boxes are dropped whatever their
            // nature.
            if (IsClusterBoundaryBox(element))
            {
                reason = "cluster boundary/helper volume";
                return true;
            }

            // Site context is never dropped by these rules, even when its nature is spatial.
            if (QuanelinSpatialVisibilityRules.IsSiteContext(element))
            {
                return false;
            }

            // Non-spatial elements pass through; the remaining rules concern spatial elements
            // only.
            if (!string.Equals(element.Nature, "spatial", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Storeys are normally dropped only by the two rules below; other storeys still face
            // the roof-level and mapper checks.
            if (IsSpatialStoreyElement(element))
            {
                // Any storey whose name contains "roof" in any case, for example "Roof Level", is
                // dropped.
                if ((element.Name ?? string.Empty).IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    reason = "roof storey is a placement/container level, not a visible volume";
                    return true;
                }

                // Storeys under residential or apartment parents are dropped because the apartment
                // volumes already fill them.
                if (IsResidentialStorey(model, element))
                {
                    reason = "residential storey overlaps apartment/spatial configuration geometry";
                    return true;
                }
            }

            string roofLevelReason;
            // Spatial elements placed on a roof storey are dropped unless exempted there.
            if (ShouldSkipRoofLevelSpatialElement(model, element, out roofLevelReason))
            {
                reason = roofLevelReason;
                return true;
            }

            // Spatial elements that no mapper config matched are dropped unless their type is one
            // of the listed exceptions.
            if (!element.MapperConfigMatched && !IsUnmappedSpatialException(element))
            {
                reason = "unmapped spatial helper/non-creatable element";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unmapped spatial types that are still generated: corridors, lifts and elevators, and
        /// walls that have a geometry type.
        /// </summary>
        private static bool IsUnmappedSpatialException(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            string type = NormalizeSemanticToken(element.Type);
            string geometryType = (element.GeometryType ?? string.Empty).Trim();
            // The type is normalised, so "Lift Area" and "lift_area" both match "liftarea".
            return type == "corridor" ||
                   type == "clustercorridor" ||
                   type == "liftarea" ||
                   type == "lift" ||
                   type == "elevator" ||
                   (type == "wall" && !string.IsNullOrWhiteSpace(geometryType));
        }

        /// <summary>
        /// A storey counts as residential when its geometry type names a branch-spine extrusion or
        /// when an ancestor is an apartment configuration or has residential text.
        /// </summary>
        private static bool IsResidentialStorey(QuanelinModelDto model, QuanelinElementDto element)
        {
            if (model == null || element == null || !IsSpatialStoreyElement(element))
            {
                return false;
            }

            // A substring test, so any geometry type containing that token, in any case, qualifies
            // at once.
            if ((element.GeometryType ?? string.Empty).IndexOf("extrudedbranchspine2d", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            model.EnsureLookupIndexes();
            string currentId = element.Id;
            // The walk goes up at most 200 parents, which bounds it even if the parent
            // relationships loop.
            for (int steps = 0; steps < 200 && !string.IsNullOrWhiteSpace(currentId); steps++)
            {
                QuanelinRelationshipDto relationship;
                // The relationship's SourceId is taken as the parent; a missing relationship or
                // source ends the walk with false.
                if (!model.TryFindParentRelationship(currentId, "isDecomposedBy", out relationship) || relationship == null || string.IsNullOrWhiteSpace(relationship.SourceId))
                {
                    break;
                }

                // A parent id that does not resolve to an element also ends the walk.
                QuanelinElementDto parent = model.GetElementById(relationship.SourceId);
                if (parent == null)
                {
                    break;
                }

                // The exact type is tested first, before the looser text match.
                if (string.Equals(parent.Type, "apartmentConfiguration", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Parent text includes name, type, nature, product type and selected facets; the
                // tokens match as case-insensitive substrings anywhere in it.
                string parentText = GetObjectText(parent);
                if (ContainsAnyToken(parentText, "residential", "apartment", "resi"))
                {
                    return true;
                }

                currentId = parent.Id;
            }

            return false;
        }

        /// <summary>
        /// Drops roof-level spatial elements that are core envelopes or overflow while keeping
        /// apartments, protected categories and roof prototypes.
        /// </summary>
        private static bool ShouldSkipRoofLevelSpatialElement(QuanelinModelDto model, QuanelinElementDto element, out string reason)
        {
            reason = string.Empty;
            if (model == null || element == null || !string.Equals(element.Nature, "spatial", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only the element's placement storey is examined; it must be a roof storey for any
            // rule here to apply.
            string roofAncestor;
            string chainText;
            if (!TryFindRoofLevelAncestor(model, element, out roofAncestor, out chainText))
            {
                return false;
            }

            string objectText = GetObjectText(element);
            // Text from the element and from the roof storey is searched together, so a warehouse
            // or roof prototype storey keeps all its spatial children.
            if (ContainsAnyToken(objectText + " | " + chainText,
                                 "warehouse", "industrial", "roofprototype", "roof prototype",
                                 "constructivesolidgeometry", "constructive solid geometry", "csg"))
            {
                return false;
            }

            // Apartment configurations on the roof are kept.
            if (QuanelinSpatialVisibilityRules.IsApartmentConfiguration(element))
            {
                return false;
            }

            // Core volumes on the roof are dropped even though their text might otherwise protect
            // them.
            if (QuanelinSpatialVisibilityRules.IsRoofCoreVolume(element))
            {
                reason = "roof-level core spatial envelope; placementStorey=" + roofAncestor;
                return true;
            }

            // Protected categories such as stairs, lifts, parking or plant survive the overflow
            // rule.
            if (IsProtectedRoofLevelSpatialElement(element))
            {
                return false;
            }

            // Anything left on a roof storey is treated as overflow, and the reason carries the
            // storey label and the element text.
            reason = "roof-level spatial overflow; roofAncestor=" + roofAncestor + "; object=" + objectText;
            return true;
        }

        /// <summary>
        /// Looks only at the placement storey returned by FindPlacementStorey; roofAncestor becomes
        /// its name, or type, followed by its id, and chainText its searchable text.
        /// </summary>
        private static bool TryFindRoofLevelAncestor(QuanelinModelDto model, QuanelinElementDto element, out string roofAncestor, out string chainText)
        {
            roofAncestor = string.Empty;
            chainText = string.Empty;
            if (model == null || element == null || string.IsNullOrWhiteSpace(element.Id))
            {
                return false;
            }

            // The id check above prevents a lookup with a blank id.
            QuanelinElementDto placementStorey = QuanelinSpatialVisibilityRules.FindPlacementStorey(model, element);
            if (!QuanelinSpatialVisibilityRules.IsRoofStorey(placementStorey))
            {
                return false;
            }

            roofAncestor = (placementStorey.Name ?? placementStorey.Type ?? string.Empty) + " " + placementStorey.Id;
            chainText = GetObjectText(placementStorey);
            return true;
        }

        /// <summary>
        /// A thin wrapper kept for the prototype child rules.
        /// </summary>
        private static bool IsRoofLevelContainer(QuanelinElementDto element)
        {
            return QuanelinSpatialVisibilityRules.IsRoofStorey(element);
        }

        /// <summary>
        /// True means the element is kept on a roof level; a null element counts as protected.
        /// </summary>
        private static bool IsProtectedRoofLevelSpatialElement(QuanelinElementDto element)
        {
            if (element == null)
            {
                return true;
            }

            string type = element.Type ?? string.Empty;
            string name = element.Name ?? string.Empty;
            string objectText = GetObjectText(element);

            // An element typed exactly "roof" is always protected.
            if (string.Equals(type, "roof", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // These tokens match anywhere in the combined object text, so a facet value mentioning
            // "plant" protects the element as well.
            if (ContainsAnyToken(objectText,
                                 "roofprototype", "roof prototype", "warehouse", "industrial",
                                 "constructivesolidgeometry", "constructive solid geometry", "csg",
                                 "site", "plot boundary", "site boundary", "project boundary", "parcel boundary",
                                 "parking", "driveway", "road", "pathway", "green buffer",
                                 "stair", "lift", "elevator", "shaft",
                                 "equipment", "plant", "solar", "pvzone", "pv zone"))
            {
                return true;
            }

            // Type and name are tested separately for stair, lift, elevator and shaft.
            return ContainsAnyToken(type, "stair", "lift", "elevator", "shaft") ||
                   ContainsAnyToken(name, "stair", "lift", "elevator", "shaft");
        }

        /// <summary>
        /// Decides which children of an expanded occurrence are dropped; only cluster boundaries
        /// are dropped outside roof-level occurrences.
        /// </summary>
        private static bool ShouldSkipPrototypeChild(QuanelinModelDto model, QuanelinElementDto occurrenceRoot, QuanelinElementDto prototypeSource, out string reason)
        {
            reason = string.Empty;
            if (model == null || occurrenceRoot == null || prototypeSource == null)
            {
                return false;
            }

            // Cluster boundary children are dropped for every occurrence, before the roof test.
            if (IsClusterBoundaryBox(prototypeSource))
            {
                reason = "roof prototype child is cluster boundary/helper volume";
                return true;
            }

            // Every other rule applies only when the occurrence root is itself a roof storey.
            if (!IsRoofLevelContainer(occurrenceRoot))
            {
                return false;
            }

            // The prototype may be null here. GetObjectText returns empty for null, so
            // only the occurrence text is then searched.
            QuanelinElementDto prototype = model.GetElementById(occurrenceRoot.OccurrencePrototypeObjectRefId);
            string text = GetObjectText(occurrenceRoot) + " | " + GetObjectText(prototype);
            // Warehouse, industrial, roof prototype and CSG text keeps all children.
            if (ContainsAnyToken(text, "warehouse", "industrial", "roofprototype", "roof prototype", "constructivesolidgeometry", "constructive solid geometry", "csg"))
            {
                return false;
            }

            // Without residential or roof-floor-plate text on the occurrence or its prototype, no
            // child is dropped.
            if (!ContainsAnyToken(text, "roof floor plate", "residential", "betaresidential", "apartment", "storey roof"))
            {
                return false;
            }

            // Non-spatial children such as slabs or columns are never dropped here.
            if (!string.Equals(prototypeSource.Nature, "spatial", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Apartment configurations are kept, core volumes are dropped, as on roof storeys in
            // the main loop.
            if (QuanelinSpatialVisibilityRules.IsApartmentConfiguration(prototypeSource))
            {
                return false;
            }

            if (QuanelinSpatialVisibilityRules.IsRoofCoreVolume(prototypeSource))
            {
                reason = "roof prototype child is an extra core spatial envelope";
                return true;
            }

            // Roof floor plate storeys and protected categories are kept; all remaining spatial
            // children count as overflow.
            if (IsRoofFloorPlateRoot(prototypeSource) || IsProtectedRoofLevelSpatialElement(prototypeSource))
            {
                return false;
            }

            reason = "roof prototype child is non-physical spatial overflow";
            return true;
        }

        /// <summary>
        /// True only when the element looks like a cluster and carries boundary text; for example
        /// the name "Cluster Boundary Box" meets both tests, while type "cluster" alone does not.
        /// </summary>
        private static bool IsClusterBoundaryBox(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            string type = element.Type ?? string.Empty;
            string name = element.Name ?? string.Empty;
            string objectText = GetObjectText(element);
            // "cluster" may appear in the type, the name or the facet text.
            bool clusterLike = type.IndexOf("cluster", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("cluster", StringComparison.OrdinalIgnoreCase) >= 0
                || objectText.IndexOf("cluster", StringComparison.OrdinalIgnoreCase) >= 0;
            // Boundary wording is checked in the name and in the full object text.
            bool boundaryLike = name.IndexOf("boundary box", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("cluster boundary", StringComparison.OrdinalIgnoreCase) >= 0
                || objectText.IndexOf("cluster boundary box", StringComparison.OrdinalIgnoreCase) >= 0
                || objectText.IndexOf("boundary helper", StringComparison.OrdinalIgnoreCase) >= 0;
            return clusterLike && boundaryLike;
        }

        private static bool IsRoofFloorPlateRoot(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            string objectText = GetObjectText(element);
            return string.Equals(element.Type, "storey", StringComparison.OrdinalIgnoreCase)
                && objectText.IndexOf("roof floor plate", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds one space-separated search string from the element's own fields and selected
        /// facet values; null elements give an empty string.
        /// </summary>
        private static string GetObjectText(QuanelinElementDto element)
        {
            if (element == null)
            {
                return string.Empty;
            }

            // Null or blank entries are dropped in the final join, so missing fields leave no
            // extra spaces.
            var parts = new List<string> { element.Name, element.Type, element.Nature, element.ProductType };
            if (!string.IsNullOrWhiteSpace(element.DynamicFacetsJson))
            {
                try
                {
                    // Facet JSON that fails to parse is ignored and only the plain fields are
                    // searched.
                    JObject facets = JObject.Parse(element.DynamicFacetsJson);
                    foreach (string key in new[] { "type", "zoneType", "developmentType", "primaryFunction", "buildingFunction", "subFunction" })
                    {
                        JToken token = facets[key];
                        if (token != null)
                        {
                            // Values are written as compact JSON, so a string facet keeps its
                            // quotes; substring searches still find the words inside.
                            parts.Add(token.ToString(Formatting.None));
                        }
                    }
                }
                catch
                {
                }
            }

            // The join happens after filtering, so an element with no text gives an empty string.
            return string.Join(" ", parts.Where(v => !string.IsNullOrWhiteSpace(v)));
        }

        /// <summary>
        /// Case-insensitive substring search; blank text or a null token array gives false, and
        /// blank tokens are ignored.
        /// </summary>
        private static bool ContainsAnyToken(string text, params string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(text) || tokens == null)
            {
                return false;
            }

            return tokens.Any(token => !string.IsNullOrWhiteSpace(token) && text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Keeps only letters and digits and lowercases with the invariant culture; blank input
        /// gives an empty string.
        /// </summary>
        private static string NormalizeSemanticToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var chars = value.Where(ch => char.IsLetterOrDigit(ch)).ToArray();
            return new string(chars).ToLowerInvariant();
        }

        /// <summary>
        /// Final creatability test for one element, checked in a fixed order: general rejections,
        /// site context, nature and type exclusions, foundations, mapper config, dispatcher, then
        /// per geometry type and keyword fallbacks.
        /// </summary>
        private static bool ShouldGenerate(QuanelinElementDto element, QuanelinGenerationOptions options)
        {
            // A null element is never generated.
            if (element == null)
            {
                return false;
            }
            if (element.IsHidden)
            {
                return false;
            }
            if (element.IsPrototypeExcluded)
            {
                return false;
            }
            if (IsTypeFilteredElement(element))
            {
                return false;
            }

            string type = element.Type ?? string.Empty;
            // Any type containing "prototype", in any case, is excluded.
            if (type.IndexOf("prototype", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // Site context is generated only when it carries primary or display geometry JSON for
            // the site service.
            if (QuanelinSpatialVisibilityRules.IsSiteContext(element))
            {
                return element.PrimaryGeometryJson != null || element.DisplayGeometryJson != null;
            }
            // Lowercasing here lets the comparisons below use plain lowercase literals such as
            // "facetedbrep".
            string geometryType = (element.GeometryType ?? string.Empty).ToLowerInvariant();
            // Null parts become empty in the concatenation; for example type "Beam", no product
            // type, name "B1" and geometry "extrusion2d" give "beam  b1 extrusion2d".
            string semanticType = (element.Type + " " + element.ProductType + " " + element.Name + " " + geometryType).ToLowerInvariant();
            string normalizedType = (element.Type ?? string.Empty).ToLowerInvariant();
            string nature = (element.Nature ?? string.Empty).ToLowerInvariant();

            // Only standalone generator fallback is filtered here. Modular API prototypes are
            // expanded above as instanced geometry.
            // Do NOT add broad terms like structure/site/foundation/envelope/massing/apartment/dwelling/unit:
            // they match far too many modular prototype/container entities and explode generation counts.
            if (nature == "criteria" || nature == "context" || nature == "system" || nature == "skeletal") return false;
            if (normalizedType.EndsWith("criteria", StringComparison.OrdinalIgnoreCase)) return false;
            if (semanticType.Contains("wireframe") || semanticType.Contains("boundarybuffer") || semanticType.Contains("boundary buffer")) return false;

            // Containers are excluded here as well as in the preflight reason list.
            if (IsHighLevelContainerElement(element)) return false;
            if (normalizedType.Contains("prototype")) return false;

            // A pile is decided here: resolvable dimensions or dispatcher support make it
            // creatable; otherwise it is rejected without trying the later rules.
            if (IsPileLike(element))
            {
                if (TryResolvePileDimensions(element, out _, out _))
                {
                    return true;
                }
                // A pile that fails both tests returns false here.
                return GeometryDispatcher.CanConvert(element);
            }

            // A foundation that fails both tests here falls through to the later rules.
            if (IsStructuralFoundationLike(element))
            {
                if (element.ProfileOuterLoop.Count >= 3 || element.FacetedBrepFaces.Count > 0)
                {
                    return true;
                }
                if (TryResolvePileCapDimensions(element, out _, out _, out _))
                {
                    return true;
                }
            }

            // A matched Revit mapper config takes precedence over primary geometry resolution.
            if (CanCreateFromMapperConfig(element)) return true;

            // Always prefer actual 3D mesh / solids when available
            if (GeometryDispatcher.CanConvert(element)) return true;
            // Faceted Breps need at least one face.
            if (geometryType == "facetedbrep" && element.FacetedBrepFaces.Count > 0) return true;
            // Swept disks need a radius above 0.001.
            if (geometryType == "sweptdisk" && element.HasSweptDisk && element.SweptDiskRadius > 0.001) return true;
            // Profiles with fewer than three points fall through to the keyword fallback below.
            if (geometryType == "extrusion2d" && element.ProfileOuterLoop.Count >= 3)
            {
                // Spatial extrusions need real depth, or must be useful plan elements that are
                // drawn 0.05 thick.
                if (nature == "spatial")
                {
                    return Math.Abs(element.ExtrusionDepth) > 0.001 || IsUsefulZeroDepthPlanElement(element);
                }
                // Non-spatial extrusions are generated only for services or when the combined text
                // names one of these kinds.
                return nature == "services"
                    || semanticType.Contains("equipment")
                    || semanticType.Contains("rack")
                    || semanticType.Contains("pod")
                    || semanticType.Contains("containment")
                    || semanticType.Contains("corridor")
                    || semanticType.Contains("space")
                    || semanticType.Contains("parking")
                    || semanticType.Contains("driveway")
                    || semanticType.Contains("loading")
                    || semanticType.Contains("warehouse")
                    || semanticType.Contains("building")
                    || semanticType.Contains("storey")
                    || semanticType.Contains("roof")
                    || semanticType.Contains("zone")
                    || semanticType.Contains("site");
            }
            // Flat polylines are generated only for site or boundary elements.
            if (geometryType == "polyline2d" && element.ProfileOuterLoop.Count >= 3)
            {
                return semanticType.Contains("site") || semanticType.Contains("boundary");
            }

            // Only fallback-generate explicit, meaningful primitives. Everything else is skipped.
            return semanticType.Contains("column")
                || semanticType.Contains("beam")
                || semanticType.Contains("slab")
                || semanticType.Contains("floor plate")
                || semanticType.Contains("floorplate")
                || semanticType.Contains("floor")
                || semanticType.Contains("wall")
                || semanticType.Contains("roof");
        }

        /// <summary>
        /// True only for the root of an occurrence whose text marks it as an expansion target.
        /// </summary>
        private static bool ShouldExpandPrototypeOccurrence(QuanelinElementDto element, DalvaLia.Services.Geometry.RhinoPrototypeExpansionService expander)
        {
            if (element == null || expander == null || !expander.IsOccurrence(element))
            {
                return false;
            }

            // An element whose OccurrenceRootRefId points to another element is part of that
            // root's occurrence and is not expanded again.
            if (!string.IsNullOrWhiteSpace(element.OccurrenceRootRefId)
                && !string.Equals(element.OccurrenceRootRefId, element.Id, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Occurrences without target text are generated as ordinary elements.
            return IsRevitPrototypeExpansionTarget(element);
        }

        /// <summary>
        /// Case-insensitive substring test on name, type, nature and product type; facet values are
        /// not searched.
        /// </summary>
        private static bool IsRevitPrototypeExpansionTarget(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            // Blank fields are left out before joining.
            string text = string.Join(" ", new[] { element.Name, element.Type, element.Nature, element.ProductType }.Where(v => !string.IsNullOrWhiteSpace(v)));
            return text.IndexOf("warehouse", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("detached", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("prototype", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("loading", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("unloading", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("staging", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Null options report as the "All" filter.
        /// </summary>
        private static string GetRequestedDiscipline(QuanelinGenerationOptions options)
        {
            return options == null ? QuanelinGenerationDisciplineFilter.All.ToString() : options.DisciplineFilter.ToString();
        }

        private static string GetMetadataMode(QuanelinGenerationOptions options)
        {
            return GetMetadataModeValue(options).ToString();
        }

        /// <summary>
        /// Null options give IdOnly, the same default CreateAttributes uses.
        /// </summary>
        private static QuanelinMetadataMode GetMetadataModeValue(QuanelinGenerationOptions options)
        {
            return options == null ? QuanelinMetadataMode.IdOnly : options.MetadataMode;
        }

        /// <summary>
        /// Element-side discipline test; null options, null elements and the All filter pass
        /// everything.
        /// </summary>
        private static bool MatchesDisciplineFilter(QuanelinElementDto element, QuanelinGenerationOptions options)
        {
            if (element == null || options == null || options.DisciplineFilter == QuanelinGenerationDisciplineFilter.All)
            {
                return true;
            }

            string nature = (element.Nature ?? string.Empty).Trim();
            switch (options.DisciplineFilter)
            {
                case QuanelinGenerationDisciplineFilter.Spatial:
                    // The spatial filter also admits site context.
                    return string.Equals(nature, "spatial", StringComparison.OrdinalIgnoreCase) || QuanelinSpatialVisibilityRules.IsSiteContext(element);
                case QuanelinGenerationDisciplineFilter.Structural:
                    // The structural filter is decided entirely by the classifier, not by nature.
                    return QuanelinStructuralClassifier.IsStructuralCandidate(element);
                case QuanelinGenerationDisciplineFilter.Services:
                    return string.Equals(nature, "services", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(nature, "service", StringComparison.OrdinalIgnoreCase);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Exact match on the trimmed, lowercased type; "Building" and "buildingSection" qualify,
        /// "Building Part" does not.
        /// </summary>
        private static bool IsHighLevelContainerElement(QuanelinElementDto element)
        {
            string type = (element?.Type ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(type)) return false;

            // Unlike NormalizeSemanticToken, spaces and punctuation are kept, so "storey
            // prototype" would not match "storeyprototype".
            return type == "storeyprototype"
                || type == "buildingsection"
                || type == "building"
                || type == "genericbuilding"
                || type == "cluster"
                || type == "core";
        }

        /// <summary>
        /// Spatial nature and type "storey", both case-insensitive.
        /// </summary>
        private static bool IsSpatialStoreyElement(QuanelinElementDto element)
        {
            return element != null
                && string.Equals(element.Nature, "spatial", StringComparison.OrdinalIgnoreCase)
                && string.Equals(element.Type, "storey", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds geometry for one prototype child placed by the occurrence transform; it returns
        /// an empty list when nothing valid can be made.
        /// </summary>
        private static IList<Brep> CreatePrototypeBreps(RhinoDoc doc, QuanelinElementDto element, Transform worldTransform)
        {
            var breps = new List<Brep>();
            if (element == null)
            {
                return breps;
            }

            // Piles hang from the transformed origin; an invalid or missing pile falls through to
            // the next builder.
            if (IsPileLike(element))
            {
                Brep mappedPile = CreateResolvedPileBrep(element, worldTransform);
                if (mappedPile != null && mappedPile.IsValid)
                {
                    breps.Add(mappedPile);
                    return breps;
                }
            }

            // Walls are built straight from the source profile under the occurrence transform; the
            // native wall reconstruction is not used for prototype children.
            if (QuanelinStructuralClassifier.IsWallLike(element)
                && string.Equals(element.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase))
            {
                Brep revitWallBrep = CreateSourceExtrusion2dBrep(element, worldTransform);
                if (revitWallBrep != null && revitWallBrep.IsValid)
                {
                    breps.Add(revitWallBrep);
                    return breps;
                }
            }

            // Structural slabs become world-aligned prisms spanning the transformed Z range.
            if (IsStructuralSlab(element)
                && QuanelinStructuralClassifier.IsStructuralCandidate(element)
                && string.Equals(element.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase))
            {
                Brep revitSlabBrep = CreateRevitStructuralSlabBrep(element, worldTransform);
                if (revitSlabBrep != null && revitSlabBrep.IsValid)
                {
                    breps.Add(revitSlabBrep);
                    return breps;
                }
            }

            // The dispatcher gets the world transform so its output is placed at the occurrence.
            IList<Brep> dispatcherBreps = GeometryDispatcher.ConvertElement(element, doc, worldTransform);
            if (dispatcherBreps != null && dispatcherBreps.Count > 0)
            {
                return dispatcherBreps;
            }

            // The pile cap fallback is tried only after the dispatcher returned nothing.
            if (IsSemanticStructuralPileCap(element))
            {
                Brep pileCapBrep = CreatePileCapFallbackBrep(element, worldTransform);
                if (pileCapBrep != null && pileCapBrep.IsValid)
                {
                    breps.Add(pileCapBrep);
                    return breps;
                }
            }

            // The last resort is the typed fallback box under the same transform, which can itself
            // be null.
            Brep fallback = CreateFallbackBoxBrep(element, worldTransform);
            if (fallback != null && fallback.IsValid)
            {
                breps.Add(fallback);
            }

            // Every path returns a list, never null, so the caller's null check is only defensive.
            return breps;
        }

        /// <summary>
        /// Builds geometry for an element in its own frame, returning the first builder's result in
        /// this order: pile, wall, structural slab, spatial volume, dispatcher, pile cap, legacy
        /// chain.
        /// </summary>
        private static IList<Brep> CreateBreps(RhinoDoc doc, QuanelinElementDto element, QuanelinGenerationOptions options)
        {
            var breps = new List<Brep>();

            // A pile that cannot resolve dimensions falls through to the later builders.
            if (IsPileLike(element))
            {
                Brep mappedPile = CreateResolvedPileBrep(element);
                if (mappedPile != null && mappedPile.IsValid)
                {
                    breps.Add(mappedPile);
                    return breps;
                }
            }

            if (QuanelinStructuralClassifier.IsWallLike(element)
                && string.Equals(element.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase))
            {
                // The spatial and structural filters rebuild walls as clean prisms; other filters
                // keep the extruded source profile.
                Brep revitWallBrep = ShouldUseNativeRevitWallFlow(options)
                    ? CreateRevitNativeWallBrep(element)
                    : CreateRevitDirectShapeWallBrep(element);

                if (revitWallBrep != null && revitWallBrep.IsValid)
                {
                    breps.Add(revitWallBrep);
                    return breps;
                }
            }

            // A slab that fails here can still be built by the dispatcher or the legacy chain.
            if (IsStructuralSlab(element)
                && QuanelinStructuralClassifier.IsStructuralCandidate(element)
                && string.Equals(element.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase))
            {
                // A null transform lets point placement fall back to the element's own frames.
                Brep revitSlabBrep = CreateRevitStructuralSlabBrep(element, null);
                if (revitSlabBrep != null && revitSlabBrep.IsValid)
                {
                    breps.Add(revitSlabBrep);
                    return breps;
                }
            }

            // Spatial extrusions get world-Z prisms placed by the spatial frame rules.
            if (IsSpatialVolumeElement(element))
            {
                Brep spatialBrep = CreateSpatialVolumeBrep(element);
                if (spatialBrep != null && spatialBrep.IsValid)
                {
                    breps.Add(spatialBrep);
                    return breps;
                }
            }

            // The dispatcher is asked without a transform, so it places the element in its own
            // frame.
            IList<Brep> dispatcherBreps = GeometryDispatcher.ConvertElement(element, doc);
            if (dispatcherBreps != null && dispatcherBreps.Count > 0)
            {
                return dispatcherBreps;
            }

            if (IsSemanticStructuralPileCap(element))
            {
                Brep pileCapBrep = CreatePileCapFallbackBrep(element);
                if (pileCapBrep != null && pileCapBrep.IsValid)
                {
                    breps.Add(pileCapBrep);
                    return breps;
                }
            }

            // The legacy chain repeats some earlier builders and adds extrusion, faceted, swept
            // disk, polyline, mapper and box fallbacks.
            Brep fallback = CreateLegacyBrep(element);
            if (fallback != null && fallback.IsValid)
            {
                breps.Add(fallback);
            }

            return breps;
        }

        /// <summary>
        /// Returns the first non-null result of a chain of builders; validity is checked by the
        /// caller.
        /// </summary>
        private static Brep CreateLegacyBrep(QuanelinElementDto element)
        {
            // Piles and spatial volumes are tried again here before the generic extrusion.
            if (IsPileLike(element))
            {
                Brep mappedPile = CreateResolvedPileBrep(element);
                if (mappedPile != null) return mappedPile;
            }

            if (IsSpatialVolumeElement(element))
            {
                Brep spatialBrep = CreateSpatialVolumeBrep(element);
                if (spatialBrep != null) return spatialBrep;
            }

            // Generic extrusions use the generation frame and generation Z.
            if (string.Equals(element.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase) && element.ProfileOuterLoop.Count >= 3)
            {
                Brep b = CreateExtrusion2dBrep(element);
                if (b != null) return b;
            }

            if (string.Equals(element.GeometryType, "facetedBrep", StringComparison.OrdinalIgnoreCase) && element.FacetedBrepFaces.Count > 0)
            {
                Brep b = CreateFacetedBrep(element);
                if (b != null) return b;
            }

            // Swept disks become straight cylinders between the transformed start and end points.
            if (string.Equals(element.GeometryType, "sweptDisk", StringComparison.OrdinalIgnoreCase) && element.HasSweptDisk)
            {
                Brep b = CreateSweptDiskBrep(element);
                if (b != null) return b;
            }

            // A flat polyline becomes a single planar face.
            if (string.Equals(element.GeometryType, "polyline2d", StringComparison.OrdinalIgnoreCase) && element.ProfileOuterLoop.Count >= 3)
            {
                Brep b = CreatePlanarProfileBrep(BuildWorldProfilePoints(element, element.ProfileOuterLoop).ToList());
                if (b != null) return b;
            }

            // Mapper-driven piles and structural foundations come next.
            Brep mapped = CreateMapperConfigDrivenBrep(element);
            if (mapped != null) return mapped;

            // Non-pile foundations with resolvable cap dimensions become a cap box.
            if (IsStructuralFoundationLike(element) && !IsPileLike(element) && TryResolvePileCapDimensions(element, out _, out _, out _))
            {
                Brep pileCap = CreatePileCapFallbackBrep(element);
                if (pileCap != null) return pileCap;
            }

            // The box fallback returns null for elements it cannot classify.
            return CreateFallbackBoxBrep(element);
        }

        /// <summary>
        /// The native wall flow is chosen for the spatial and structural filters; null options, All
        /// and Services use the direct-shape flow.
        /// </summary>
        private static bool ShouldUseNativeRevitWallFlow(QuanelinGenerationOptions options)
        {
            if (options == null)
            {
                return false;
            }

            return options.DisciplineFilter == QuanelinGenerationDisciplineFilter.Spatial
                || options.DisciplineFilter == QuanelinGenerationDisciplineFilter.Structural;
        }

        /// <summary>
        /// Reproduces the source extrusion as authored, profile and extrusion vector both mapped
        /// through one world transform.
        /// </summary>
        private static Brep CreateRevitDirectShapeWallBrep(QuanelinElementDto element)
        {
            if (element == null)
            {
                return null;
            }

            // Without a hierarchy placement, the element's own placement is used.
            Transform world = element.HasHierarchyPlacement
                ? DalvaLia.Services.Geometry.RhinoGeometryTransform.ForHierarchy(element)
                : DalvaLia.Services.Geometry.RhinoGeometryTransform.ForElement(element);

            // Passing the transform as an override makes every point and the extrusion vector go
            // through it.
            return CreateSourceExtrusion2dBrep(element, world);
        }

        /// <summary>
        /// Reconstructs a wall as a level rectangular prism from the extruded profile; the two
        /// branches below handle extrusions that run mostly sideways and mostly upwards.
        /// </summary>
        private static Brep CreateRevitNativeWallBrep(QuanelinElementDto element)
        {
            if (element == null || element.ProfileOuterLoop.Count < 3)
            {
                return null;
            }

            // ExtrusionDepth becomes the Z coordinate of the top copy of the profile before the
            // transform.
            double wallHeight = element.ExtrusionDepth;
            if (Math.Abs(wallHeight) < 0.000000001)
            {
                return null;
            }

            // Same frame choice as the direct-shape flow.
            Transform world = element.HasHierarchyPlacement
                ? DalvaLia.Services.Geometry.RhinoGeometryTransform.ForHierarchy(element)
                : DalvaLia.Services.Geometry.RhinoGeometryTransform.ForElement(element);

            // Base and top copies of the profile are kept point-for-point so their first points
            // give the world extrusion vector.
            var baseLoop = new List<Point3d>();
            var topLoop = new List<Point3d>();
            foreach (QuanelinVector3Dto point in element.ProfileOuterLoop)
            {
                var basePoint = new Point3d(point.X, point.Y, 0.0);
                var topPoint = new Point3d(point.X, point.Y, wallHeight);
                basePoint.Transform(world);
                topPoint.Transform(world);
                baseLoop.Add(basePoint);
                topLoop.Add(topPoint);
            }

            // Tolerance comes from the active document, with 0.001 when there is none.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // Duplicates are removed from each loop on its own, so the counts can differ; a
            // mismatch ends with null.
            baseLoop = RemoveDuplicateNeighbourPoints(baseLoop, tol);
            topLoop = RemoveDuplicateNeighbourPoints(topLoop, tol);

            // The check runs twice because removing the closing point below changes the counts.
            if (baseLoop.Count < 3 || topLoop.Count != baseLoop.Count)
            {
                return null;
            }

            // A repeated closing point is removed so the loops are open polygons; for a triangle
            // it is kept.
            if (baseLoop.Count > 3)
            {
                if (baseLoop[0].EpsilonEquals(baseLoop[baseLoop.Count - 1], tol))
                {
                    baseLoop.RemoveAt(baseLoop.Count - 1);
                    topLoop.RemoveAt(topLoop.Count - 1);
                }
            }

            if (baseLoop.Count < 3 || topLoop.Count != baseLoop.Count)
            {
                return null;
            }

            // The world extrusion vector; its length is the extrusion length after the transform.
            Vector3d deltaToPlanSpace = topLoop[0] - baseLoop[0];
            double worldHeight = deltaToPlanSpace.Length;
            if (worldHeight <= tol)
            {
                return null;
            }

            // Both tolerances are at least 0.001 even when the document tolerance is smaller.
            double zTolerance = Math.Max(tol, 0.001);
            double medialOffset = Math.Max(tol, 0.001);

            // The vertical span of the transformed profile decides the sideways branch.
            double profileMinZ = baseLoop.Min(point => point.Z);
            double profileMaxZ = baseLoop.Max(point => point.Z);
            double profileHeight = profileMaxZ - profileMinZ;
            // The share of the extrusion that is vertical: vector (3,0,4) has length 5 and share
            // 0.8 and goes to the vertical branch, while (4,0,3) gives 0.6.
            double verticalComponent = Math.Abs(deltaToPlanSpace.Z) / worldHeight;

            // The profile spans a height range while the extrusion runs mostly horizontally:
            // build the wall along the longest edge of the lowest profile points.
            if (profileHeight > zTolerance && verticalComponent < 0.65)
            {
                // In this branch the profile's vertical span becomes the wall height and the
                // extrusion length becomes the wall thickness.
                double sketchHeight = profileHeight;
                double sketchWorldLength = worldHeight;

                // Points within zTolerance of the lowest Z form the wall's base line.
                List<Point3d> profileBottomPoints = baseLoop
                    .Where(point => Math.Abs(point.Z - profileMinZ) <= zTolerance)
                    .ToList();

                // With fewer than two bottom points, up to the four lowest points are used
                // instead.
                if (profileBottomPoints.Count < 2)
                {
                    profileBottomPoints = baseLoop.OrderBy(point => point.Z).Take(Math.Min(4, baseLoop.Count)).ToList();
                }

                Point3d sketchPlanStart = default(Point3d);
                Point3d sketchPlanEnd = default(Point3d);
                double sketchPlanDistance = 0.0;
                bool hasSketchPlan = false;
                // The farthest pair in plan is kept, comparing squared distances.
                for (int i = 0; i < profileBottomPoints.Count; i++)
                {
                    for (int j = i + 1; j < profileBottomPoints.Count; j++)
                    {
                        double dx = profileBottomPoints[j].X - profileBottomPoints[i].X;
                        double dy = profileBottomPoints[j].Y - profileBottomPoints[i].Y;
                        double distance = (dx * dx) + (dy * dy);
                        if (distance > sketchPlanDistance)
                        {
                            sketchPlanDistance = distance;
                            sketchPlanStart = profileBottomPoints[i];
                            sketchPlanEnd = profileBottomPoints[j];
                            hasSketchPlan = true;
                        }
                    }
                }

                // A base line no longer than medialOffset gives no wall.
                if (!hasSketchPlan || sketchPlanDistance <= medialOffset * medialOffset)
                {
                    return null;
                }

                // Thickness runs along the plan projection of the extrusion vector.
                var sketchNormalDirection = new Vector3d(
                    deltaToPlanSpace.X,
                    deltaToPlanSpace.Y,
                    0.0);

                // With no plan component, thickness is taken perpendicular to the base line
                // instead.
                if (!sketchNormalDirection.Unitize())
                {
                    var sketchRunDirection = new Vector3d(
                        sketchPlanEnd.X - sketchPlanStart.X,
                        sketchPlanEnd.Y - sketchPlanStart.Y,
                        0.0);

                    if (!sketchRunDirection.Unitize())
                    {
                        return null;
                    }

                    // Z cross run turns the run direction 90 degrees in plan.
                    sketchNormalDirection = Vector3d.CrossProduct(Vector3d.ZAxis, sketchRunDirection);
                    if (!sketchNormalDirection.Unitize())
                    {
                        return null;
                    }
                }

                // Both ends move half the extrusion length along the thickness direction. The
                // prism spreads half the thickness each side of the centre line, so it covers from
                // the base line to the extruded side.
                Point3d start = new Point3d(sketchPlanStart.X, sketchPlanStart.Y, profileMinZ) + (sketchNormalDirection * (sketchWorldLength / 2.0));
                Point3d end = new Point3d(sketchPlanEnd.X, sketchPlanEnd.Y, profileMinZ) + (sketchNormalDirection * (sketchWorldLength / 2.0));

                return CreateRevitWallPrism(start, end, sketchNormalDirection, sketchWorldLength, sketchHeight, medialOffset);
            }

            // Otherwise the extrusion must run mostly vertically: a plan footprint extruded upwards.
            if (verticalComponent < 0.65)
            {
                return null;
            }

            // Vertical branch: the longest plan edge of the base loop sets the wall direction.
            Point3d bestStart = default(Point3d);
            Point3d bestEnd = default(Point3d);
            double bestPlanDistance = 0.0;
            bool hasBestPlan = false;

            // The modulo includes the closing edge from the last point back to the first.
            for (int i = 0; i < baseLoop.Count; i++)
            {
                Point3d start = baseLoop[i];
                Point3d end = baseLoop[(i + 1) % baseLoop.Count];
                double dx = end.X - start.X;
                double dy = end.Y - start.Y;
                double distance = (dx * dx) + (dy * dy);
                if (distance > bestPlanDistance)
                {
                    bestPlanDistance = distance;
                    bestStart = start;
                    bestEnd = end;
                    hasBestPlan = true;
                }
            }

            // The longest edge must be longer than medialOffset.
            if (!hasBestPlan || bestPlanDistance <= medialOffset * medialOffset)
            {
                return null;
            }

            // The run direction is the longest edge flattened to plan.
            var runDirection = new Vector3d(bestEnd.X - bestStart.X, bestEnd.Y - bestStart.Y, 0.0);
            if (!runDirection.Unitize())
            {
                return null;
            }

            // The normal is the run rotated 90 degrees counter-clockwise in plan.
            var normalDirection = new Vector3d(-runDirection.Y, runDirection.X, 0.0);
            if (!normalDirection.Unitize())
            {
                return null;
            }

            // Projecting every base point onto run and normal gives the extent along and across
            // the wall. A footprint (0,0),(10,0),(10,0.2),(0,0.2) with run (1,0) gives length 10,
            // width 0.2 and a centre line from (0,0.1) to (10,0.1).
            List<double> alongSourceCoordinates = baseLoop.Select(p => (p.X * runDirection.X) + (p.Y * runDirection.Y)).ToList();
            List<double> acrossSourceCoordinates = baseLoop.Select(p => (p.X * normalDirection.X) + (p.Y * normalDirection.Y)).ToList();
            double minSourceAlong = alongSourceCoordinates.Min();
            double maxSourceAlong = alongSourceCoordinates.Max();
            double minSourceAcross = acrossSourceCoordinates.Min();
            double maxSourceAcross = acrossSourceCoordinates.Max();
            double sourceWallWidth = maxSourceAcross - minSourceAcross;
            double sourceLength = maxSourceAlong - minSourceAlong;

            // Too thin or too short footprints give no wall.
            if (sourceWallWidth <= tol || sourceLength <= medialOffset)
            {
                return null;
            }

            // Height spans the lowest to highest Z of both loops.
            List<double> zValues = baseLoop.Select(p => p.Z).Concat(topLoop.Select(p => p.Z)).ToList();
            double sourceMinZ = zValues.Min();
            double sourceHeight = zValues.Max() - sourceMinZ;
            if (sourceHeight <= zTolerance)
            {
                return null;
            }

            // The centre line is rebuilt in world XY from the projected extents and starts at the
            // lowest Z.
            double centerAcross = (minSourceAcross + maxSourceAcross) * 0.5;
            double startX = (runDirection.X * minSourceAlong) + (normalDirection.X * centerAcross);
            double startY = (runDirection.Y * minSourceAlong) + (normalDirection.Y * centerAcross);
            double endX = (runDirection.X * maxSourceAlong) + (normalDirection.X * centerAcross);
            double endY = (runDirection.Y * maxSourceAlong) + (normalDirection.Y * centerAcross);

            var centerStart = new Point3d(startX, startY, sourceMinZ);
            var centerEnd = new Point3d(endX, endY, sourceMinZ);

            // Width is the across extent and height the Z span.
            return CreateRevitWallPrism(centerStart, centerEnd, normalDirection, sourceWallWidth, sourceHeight, medialOffset);
        }

        /// <summary>
        /// Builds a level box: a plan rectangle around the centre line, extruded straight up by the
        /// height. Any dimension not above planTolerance gives null.
        /// </summary>
        private static Brep CreateRevitWallPrism(Point3d centerStart, Point3d centerEnd, Vector3d thicknessDirection, double wallThickness, double wallHeight, double planTolerance)
        {
            // The Z of the centre line is dropped so length is measured in plan.
            var centerVector = centerEnd - centerStart;
            centerVector.Z = 0.0;
            if (centerVector.Length <= planTolerance || wallThickness <= planTolerance || wallHeight <= planTolerance)
            {
                return null;
            }

            // The thickness direction is flattened to plan; a vertical or zero direction gives
            // null.
            var thickness = thicknessDirection;
            thickness.Z = 0.0;
            if (!thickness.Unitize())
            {
                return null;
            }

            // Half the thickness on each side of the centre line.
            Vector3d offset = thickness * (wallThickness / 2.0);
            // Five points close the rectangle, which meets the prism builder's minimum of four.
            var wallBaseCorners = new List<Point3d>
            {
                centerStart - offset,
                centerEnd - offset,
                centerEnd + offset,
                centerStart + offset,
                centerStart - offset
            };

            // The prism always rises along world Z.
            return CreateSimplePrismBrep(wallBaseCorners, Vector3d.ZAxis * wallHeight);
        }

        /// <summary>
        /// Extrudes the source profile as authored, mapping points and the extrusion vector through
        /// the override or the element's frame.
        /// </summary>
        private static Brep CreateSourceExtrusion2dBrep(QuanelinElementDto element, Transform? overrideTransform)
        {
            if (element == null || element.ProfileOuterLoop.Count < 3)
            {
                return null;
            }

            // Tolerance from the active document, 0.001 without one.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            var points = new List<Point3d>();

            // Points keep their source Z, unlike the spatial path, which flattens them.
            foreach (QuanelinVector3Dto source in element.ProfileOuterLoop)
            {
                points.Add(TransformSourcePoint(element, source, overrideTransform));
            }

            // Invalid and repeated neighbour points are removed.
            points = RemoveDuplicateNeighbourPoints(points, tol);
            if (points.Count < 3)
            {
                return null;
            }

            // The loop is closed if it is still open.
            if (!points.First().EpsilonEquals(points.Last(), tol))
            {
                points.Add(points.First());
            }

            // A negative depth with magnitude above 0.001 is kept, giving a downward vector.
            double sourceHeight = element.ExtrusionDepth;
            if (Math.Abs(sourceHeight) <= 0.001)
            {
                sourceHeight = ResolveEffectiveDepth(element);
            }

            // With no usable depth the profile becomes a flat face.
            if (Math.Abs(sourceHeight) <= 0.001)
            {
                return CreatePlanarProfileBrep(points);
            }

            // The depth is treated as a local Z vector and mapped through the same frame as the
            // points.
            Vector3d vector = TransformSourceVector(
                element,
                new QuanelinVector3Dto { X = 0.0, Y = 0.0, Z = sourceHeight },
                overrideTransform);
            if (!vector.IsValid || vector.Length <= 0.000001)
            {
                return null;
            }

            return CreateSimplePrismBrep(points, vector);
        }

        /// <summary>
        /// Matches normalised types such as "Structural Slab" or product types containing slab or
        /// floor.
        /// </summary>
        private static bool IsStructuralSlab(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            string type = NormalizeSemanticToken(element.Type);
            string productType = NormalizeSemanticToken(element.ProductType);
            // Product type is a substring test; type is an exact match after normalising.
            return type == "slab" || type == "structuralslab" || type == "floor" || type == "stairlandingslab" || productType.Contains("slab") || productType.Contains("floor");
        }

        /// <summary>
        /// Builds a world-aligned prism that covers the Z range of the slab after the transform, so
        /// a tilted frame still yields a level slab.
        /// </summary>
        private static Brep CreateRevitStructuralSlabBrep(QuanelinElementDto element, Transform? overrideTransform)
        {
            if (element == null || element.ProfileOuterLoop.Count < 3)
            {
                return null;
            }

            // Tolerance from the active document, 0.001 without one.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // A near-zero depth falls back to ResolveEffectiveDepth, which gives the depth, 0.05
            // or 0.
            double sourceThickness = element.ExtrusionDepth;
            if (Math.Abs(sourceThickness) <= 0.001)
            {
                sourceThickness = ResolveEffectiveDepth(element);
            }

            if (Math.Abs(sourceThickness) <= 0.001)
            {
                return null;
            }

            // The list collects the transformed base points, while zValues gathers Z from both the
            // base and the top copy.
            var top = new List<Point3d>();
            var zValues = new List<double>();
            foreach (QuanelinVector3Dto sourcePoint in element.ProfileOuterLoop)
            {
                var local = new QuanelinVector3Dto { X = sourcePoint.X, Y = sourcePoint.Y, Z = 0.0 };
                var topLocal = new QuanelinVector3Dto { X = sourcePoint.X, Y = sourcePoint.Y, Z = sourceThickness };
                Point3d world = TransformSourcePoint(element, local, overrideTransform);
                Point3d topWorld = TransformSourcePoint(element, topLocal, overrideTransform);
                top.Add(world);
                zValues.Add(world.Z);
                zValues.Add(topWorld.Z);
            }

            // Duplicate removal runs only on the footprint; the Z range is already recorded.
            top = RemoveDuplicateNeighbourPoints(top, tol);
            if (top.Count < 3)
            {
                return null;
            }

            // With base points at Z 10 and top points at Z 10.3, minZ is 10 and height 0.3.
            double minZ = zValues.Count == 0 ? top.Min(p => p.Z) : zValues.Min();
            double maxZ = zValues.Count == 0 ? top.Max(p => p.Z) : zValues.Max();
            double height = maxZ - minZ;
            // If the transform flattens the thickness, the raw thickness is used, above the mean Z
            // for positive values and below it for negative ones.
            if (height <= 0.001)
            {
                height = Math.Abs(sourceThickness);
                double topZ = top.Average(p => p.Z);
                minZ = sourceThickness >= 0.0 ? topZ : topZ - height;
            }

            // The footprint is flattened to minZ and closed.
            var baseLoop = top.Select(p => new Point3d(p.X, p.Y, minZ)).ToList();
            if (!baseLoop.First().EpsilonEquals(baseLoop.Last(), tol))
            {
                baseLoop.Add(baseLoop.First());
            }

            // The prism rises along world Z by the height.
            return CreateSimplePrismBrep(baseLoop, Vector3d.ZAxis * height);
        }

        /// <summary>
        /// The override transform wins; without it the point goes through TransformLocalPoint.
        /// </summary>
        private static Point3d TransformSourcePoint(QuanelinElementDto element, QuanelinVector3Dto point, Transform? overrideTransform)
        {
            if (overrideTransform.HasValue)
            {
                var local = new Point3d(point.X, point.Y, point.Z);
                local.Transform(overrideTransform.Value);
                return local;
            }

            return TransformLocalPoint(element, point);
        }

        /// <summary>
        /// Maps a direction without translation, using the same frame priority as
        /// TransformLocalPoint.
        /// </summary>
        private static Vector3d TransformSourceVector(QuanelinElementDto element, QuanelinVector3Dto vector, Transform? overrideTransform)
        {
            var raw = new Vector3d(vector.X, vector.Y, vector.Z);
            if (overrideTransform.HasValue)
            {
                raw.Transform(overrideTransform.Value);
                return raw;
            }

            // Structural candidates with a hierarchy frame use its axes.
            if (element != null && UseStrictStructuralGeometryPlacement(element) && element.HasHierarchyPlacement)
            {
                return new Vector3d(
                    element.HierarchyPlacementXAxis.X * vector.X + element.HierarchyPlacementYAxis.X * vector.Y + element.HierarchyPlacementZAxis.X * vector.Z,
                    element.HierarchyPlacementXAxis.Y * vector.X + element.HierarchyPlacementYAxis.Y * vector.Y + element.HierarchyPlacementZAxis.Y * vector.Z,
                    element.HierarchyPlacementXAxis.Z * vector.X + element.HierarchyPlacementYAxis.Z * vector.Y + element.HierarchyPlacementZAxis.Z * vector.Z);
            }

            // Other elements use their placement axes.
            if (element != null && element.HasPlacement)
            {
                return new Vector3d(
                    element.PlacementXAxis.X * vector.X + element.PlacementYAxis.X * vector.Y + element.PlacementZAxis.X * vector.Z,
                    element.PlacementXAxis.Y * vector.X + element.PlacementYAxis.Y * vector.Y + element.PlacementZAxis.Y * vector.Z,
                    element.PlacementXAxis.Z * vector.X + element.PlacementYAxis.Z * vector.Y + element.PlacementZAxis.Z * vector.Z);
            }

            // With no frame the vector stays as given, matching the Position fallback, which only
            // translates.
            return raw;
        }

        /// <summary>
        /// Legacy extrusion: profile in the generation frame, extruded along generation Z.
        /// </summary>
        private static Brep CreateExtrusion2dBrep(QuanelinElementDto element)
        {
            // Points go through TransformLocalPoint, so Z values in the profile are kept.
            var points = BuildWorldProfilePoints(element, element.ProfileOuterLoop).ToList();
            if (points.Count < 3) return null;

            if (!points.First().EpsilonEquals(points.Last(), RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001))
            {
                points.Add(points.First());
            }
            var polyline = new Polyline(points);
            if (!polyline.IsValid || !polyline.IsClosed)
            {
                return null;
            }

            // ResolveEffectiveDepth returns 0 for negative depths unless the element is a useful
            // plan element.
            double depth = ResolveEffectiveDepth(element);
            // Depths up to 0.001 give a planar face instead of a prism.
            if (depth <= 0.001)
            {
                // planar profile slab
                return CreatePlanarProfileBrep(points);
            }

            // Extrusion follows the element's generation Z axis.
            return CreateSimplePrismBrep(points, element, depth);
        }

        /// <summary>
        /// Spatial nature, extrusion2d geometry and at least three profile points.
        /// </summary>
        private static bool IsSpatialVolumeElement(QuanelinElementDto element)
        {
            return element != null
                && string.Equals(element.Nature, "spatial", StringComparison.OrdinalIgnoreCase)
                && string.Equals(element.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase)
                && element.ProfileOuterLoop.Count >= 3;
        }

        /// <summary>
        /// Builds a spatial volume: the profile is flattened, placed by the spatial frame rules and
        /// extruded along world Z, downwards for basements.
        /// </summary>
        private static Brep CreateSpatialVolumeBrep(QuanelinElementDto element)
        {
            if (!IsSpatialVolumeElement(element))
            {
                return null;
            }

            // The spatial point rules choose between the composed placement and the strict
            // hierarchy frame.
            var points = BuildRevitSpatialProfilePoints(element, element.ProfileOuterLoop).ToList();
            if (points.Count < 3)
            {
                return null;
            }

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // Invalid points, including Unset ones, are dropped here.
            points = RemoveDuplicateNeighbourPoints(points, tol);
            if (points.Count < 3)
            {
                return null;
            }

            if (!points.First().EpsilonEquals(points.Last(), tol))
            {
                points.Add(points.First());
            }

            var polyline = new Polyline(points);
            if (!polyline.IsValid || !polyline.IsClosed)
            {
                return null;
            }

            // The depth's sign is ignored; direction comes only from the basement rule.
            double depth = Math.Abs(element.ExtrusionDepth);
            if (depth <= 0.001)
            {
                // A spatial element with a valid profile but zero extrusion depth is
                // drawn as a thin plan-level footprint when it is a useful plan element.
                if (!IsUsefulZeroDepthPlanElement(element))
                {
                    return null;
                }
                // 0.05 units is the thickness given to useful zero-depth plan elements.
                depth = 0.05;
            }

            // Basements extrude downwards, every other type upwards.
            Vector3d extrusionVector = string.Equals(element.Type, "basement", StringComparison.OrdinalIgnoreCase)
                ? -Vector3d.ZAxis
                : Vector3d.ZAxis;

            // Written before the prism is built, so the key exists even when the prism fails.
            element.Metadata["quanelin:spatialPlacementMode"] = UseComposedSpatialPlacement(element)
                ? "revit-element-world-transform-global-z"
                : "revit-strict-hierarchy-global-z";
            return CreateSimplePrismBrep(points, extrusionVector * depth);
        }

        /// <summary>
        /// Lazily maps each profile point, dropping its local Z so the footprint lies in the
        /// frame's XY plane.
        /// </summary>
        private static IEnumerable<Point3d> BuildRevitSpatialProfilePoints(QuanelinElementDto element, IEnumerable<QuanelinVector3Dto> localPoints)
        {
            foreach (QuanelinVector3Dto point in localPoints ?? Enumerable.Empty<QuanelinVector3Dto>())
            {
                // Flattening keeps stray Z values in a profile from tilting or lifting the
                // footprint.
                var flattened = new QuanelinVector3Dto { X = point.X, Y = point.Y, Z = 0.0 };
                yield return TransformRevitSpatialPoint(element, flattened);
            }
        }

        /// <summary>
        /// Places a flattened point by composed placement, hierarchy, placement or Position, in
        /// that order.
        /// </summary>
        private static Point3d TransformRevitSpatialPoint(QuanelinElementDto element, QuanelinVector3Dto point)
        {
            // Unset points are later removed by RemoveDuplicateNeighbourPoints.
            if (element == null)
            {
                return Point3d.Unset;
            }

            // Composed spatial types use their own placement frame; other spatial
            // containers use the strict hierarchy frame, then the plain placement, then Position.
            if (UseComposedSpatialPlacement(element) && element.HasPlacement)
            {
                return TransformByFrame(
                    element.PlacementOrigin,
                    element.PlacementXAxis,
                    element.PlacementYAxis,
                    element.PlacementZAxis,
                    point);
            }

            if (element.HasHierarchyPlacement)
            {
                return TransformByFrame(
                    element.HierarchyPlacementOrigin,
                    element.HierarchyPlacementXAxis,
                    element.HierarchyPlacementYAxis,
                    element.HierarchyPlacementZAxis,
                    point);
            }

            if (element.HasPlacement)
            {
                return TransformByFrame(
                    element.PlacementOrigin,
                    element.PlacementXAxis,
                    element.PlacementYAxis,
                    element.PlacementZAxis,
                    point);
            }

            // The Position fallback only translates and ignores rotation.
            return new Point3d(
                point.X + element.Position.X,
                point.Y + element.Position.Y,
                point.Z + element.Position.Z);
        }

        private static bool UseComposedSpatialPlacement(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            // Buildings, apartment configurations and proxies keep their composed
            // placement frame; all other spatial containers use the strict hierarchy frame.
            return string.Equals(element.Type, "building", StringComparison.OrdinalIgnoreCase)
                || string.Equals(element.Type, "apartmentConfiguration", StringComparison.OrdinalIgnoreCase)
                || string.Equals(element.Type, "proxy", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps local coordinates through a frame: origin + x*X + y*Y + z*Z, with the axes used as
        /// given, so their lengths scale the result.
        /// </summary>
        private static Point3d TransformByFrame(
            QuanelinVector3Dto origin,
            QuanelinVector3Dto xAxis,
            QuanelinVector3Dto yAxis,
            QuanelinVector3Dto zAxis,
            QuanelinVector3Dto point)
        {
            // With origin (100,0,0), X axis (0,1,0), Y axis (-1,0,0) and point (2,3,0), the result
            // is (97,2,0).
            return new Point3d(
                origin.X + (xAxis.X * point.X) + (yAxis.X * point.Y) + (zAxis.X * point.Z),
                origin.Y + (xAxis.Y * point.X) + (yAxis.Y * point.Y) + (zAxis.Y * point.Z),
                origin.Z + (xAxis.Z * point.X) + (yAxis.Z * point.Y) + (zAxis.Z * point.Z));
        }

        /// <summary>
        /// Drops invalid points and neighbours within tolerance, then snaps a near-duplicate
        /// closing point exactly onto the first point.
        /// </summary>
        private static List<Point3d> RemoveDuplicateNeighbourPoints(IList<Point3d> input, double tolerance)
        {
            var filtered = new List<Point3d>();
            if (input == null)
            {
                return filtered;
            }

            foreach (Point3d point in input)
            {
                // Invalid points such as Point3d.Unset are skipped.
                if (!point.IsValid)
                {
                    continue;
                }

                // Only consecutive repeats are removed; a point repeated later in the loop stays.
                if (filtered.Count > 0 && filtered[filtered.Count - 1].EpsilonEquals(point, tolerance))
                {
                    continue;
                }

                filtered.Add(point);
            }

            // A loop [A, B, C, A'] with A' close to A becomes [A, B, C, A], so later closure
            // checks find it closed without adding another point.
            if (filtered.Count > 2 && filtered[0].EpsilonEquals(filtered[filtered.Count - 1], tolerance))
            {
                filtered[filtered.Count - 1] = filtered[0];
            }

            return filtered;
        }

        /// <summary>
        /// A capped straight cylinder between the transformed start and end points; the radius must
        /// exceed 0.001 and the length 0.001.
        /// </summary>
        private static Brep CreateSweptDiskBrep(QuanelinElementDto element)
        {
            if (element == null || !element.HasSweptDisk || element.SweptDiskRadius <= 0.001) return null;

            // Only the two end points are used; any path in between is not read here.
            Point3d start = TransformLocalPoint(element, element.SweptDiskStart);
            Point3d end = TransformLocalPoint(element, element.SweptDiskEnd);
            Vector3d axis = end - start;
            double length = axis.Length;
            if (!axis.IsValid || length <= 0.001) return null;

            axis.Unitize();
            // The plane's normal follows the cylinder axis; its X direction comes from the element
            // where possible.
            Plane plane = BuildPlaneFromZAxis(start, axis, element);
            var circle = new Circle(plane, element.SweptDiskRadius);
            if (!circle.IsValid) return null;

            // The cylinder runs from the start point along the plane normal for the full length.
            var cylinder = new Cylinder(circle, length);
            Brep brep = cylinder.ToBrep(true, true);
            if (brep == null || !brep.IsValid) return null;
            return brep;
        }

        /// <summary>
        /// Turns each face into a planar Brep and joins them.
        /// </summary>
        private static Brep CreateFacetedBrep(QuanelinElementDto element)
        {
            var tempBreps = new List<Brep>();
            foreach (List<QuanelinVector3Dto> face in element.FacetedBrepFaces)
            {
                Brep planar = CreatePlanarProfileBrep(BuildWorldProfilePoints(element, face).ToList());
                if (planar != null) tempBreps.Add(planar);
            }

            if (tempBreps.Count == 0) return null;
            if (tempBreps.Count == 1) return tempBreps[0];

            // When joining yields several pieces only the first is returned.
            Brep[] joined = Brep.JoinBreps(tempBreps, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
            // If joining fails, only the first face is returned.
            if (joined == null || joined.Length == 0) return tempBreps[0];
            return joined[0];
        }

        /// <summary>
        /// One planar face from a loop of at least three points, closed if needed; returns null
        /// when no face can be made.
        /// </summary>
        private static Brep CreatePlanarProfileBrep(IList<Point3d> inputPoints)
        {
            if (inputPoints == null || inputPoints.Count < 3) return null;

            var loop = inputPoints.ToList();
            // The loop is closed with the active document tolerance, or 0.001.
            if (!loop.First().EpsilonEquals(loop.Last(), RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001))
            {
                loop.Add(loop.First());
            }

            var polyline = new Polyline(loop);
            var curve = new PolylineCurve(polyline);
            if (!curve.IsValid) return null;

            // Only the first planar Brep is returned.
            Brep[] breps = Brep.CreatePlanarBreps(curve, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
            if (breps != null && breps.Length > 0) return breps[0];
            return null;
        }

        /// <summary>
        /// Lazy: each point is mapped when the sequence is enumerated.
        /// </summary>
        private static IEnumerable<Point3d> BuildWorldProfilePoints(QuanelinElementDto element, IEnumerable<QuanelinVector3Dto> localPoints)
        {
            foreach (QuanelinVector3Dto p in localPoints)
            {
                yield return TransformLocalPoint(element, p);
            }
        }

        private static Point3d TransformLocalPoint(QuanelinElementDto element, QuanelinVector3Dto p)
        {
            // Prefer the explicit generation frame over the coarse Position offset.
            // Structural candidates use the strict hierarchy frame, others the element placement.
            if (UseStrictStructuralGeometryPlacement(element))
            {
                return TransformByFrame(
                    element.HierarchyPlacementOrigin,
                    element.HierarchyPlacementXAxis,
                    element.HierarchyPlacementYAxis,
                    element.HierarchyPlacementZAxis,
                    p);
            }

            if (element != null && element.HasPlacement)
            {
                return TransformByFrame(
                    element.PlacementOrigin,
                    element.PlacementXAxis,
                    element.PlacementYAxis,
                    element.PlacementZAxis,
                    p);
            }

            // With no frame, only Position is added; a null element leaves the point unchanged.
            return new Point3d(
                p.X + (element?.Position.X ?? 0.0),
                p.Y + (element?.Position.Y ?? 0.0),
                p.Z + (element?.Position.Z ?? 0.0));
        }

        /// <summary>
        /// Depths of zero or less give null; the extrusion direction comes from the element's
        /// generation Z axis.
        /// </summary>
        private static Brep CreateSimplePrismBrep(IList<Point3d> closedBaseLoop, QuanelinElementDto element, double depth)
        {
            if (depth <= 0) return null;
            return CreateSimplePrismBrep(closedBaseLoop, GetExtrusionVector(element, depth));
        }

        /// <summary>
        /// Builds a closed prism from a closed base loop by two planar caps and one quad per edge,
        /// then joins them. A closed square of five points gives 2 caps and 4 sides.
        /// </summary>
        private static Brep CreateSimplePrismBrep(IList<Point3d> closedBaseLoop, Vector3d extrusionVector)
        {
            // A closed triangle has four points, the minimum accepted.
            if (closedBaseLoop == null || closedBaseLoop.Count < 4) return null;
            if (!extrusionVector.IsValid || extrusionVector.Length <= 0.000001) return null;

            List<Point3d> baseLoop = closedBaseLoop.ToList();
            if (!baseLoop.First().EpsilonEquals(baseLoop.Last(), RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001))
            {
                baseLoop.Add(baseLoop.First());
            }

            // The top loop is the base moved by the vector, so sides are straight and the top is
            // parallel to the base.
            var topLoop = baseLoop
                .Select(p => p + extrusionVector)
                .ToList();

            var breps = new List<Brep>();

            var polylineBase = new Polyline(baseLoop);
            var polylineTop = new Polyline(topLoop);
            var baseCurve = new PolylineCurve(polylineBase);
            var topCurve = new PolylineCurve(polylineTop);

            // Caps are built only when the loops are planar; a failed cap is simply absent.
            Brep[] capBottom = Brep.CreatePlanarBreps(baseCurve, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
            Brep[] capTop = Brep.CreatePlanarBreps(topCurve, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);

            if (capBottom != null) breps.AddRange(capBottom);
            if (capTop != null) breps.AddRange(capTop);

            // One side per edge, from each point to the next.
            for (int i = 0; i < baseLoop.Count - 1; i++)
            {
                Brep side = Brep.CreateFromCornerPoints(
                    baseLoop[i],
                    baseLoop[i + 1],
                    topLoop[i + 1],
                    topLoop[i],
                    RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);

                if (side != null) breps.Add(side);
            }

            if (breps.Count == 0) return null;

            // If joining fails, the first piece, usually the bottom cap, is returned alone.
            Brep[] joined = Brep.JoinBreps(breps, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
            if (joined == null || joined.Length == 0) return breps[0];
            return joined[0];
        }

        /// <summary>
        /// Extrusion follows the generation Z axis, unitised; a zero or invalid axis falls back to
        /// world Z.
        /// </summary>
        private static Vector3d GetExtrusionVector(QuanelinElementDto element, double depth)
        {
            // Extrude along the same generation-space Z that the explicit placement frame uses.
            Vector3d generationZ = GetGenerationZAxis(element);
            if (generationZ.IsValid && generationZ.Length > 0.000001)
            {
                generationZ.Unitize();
                return generationZ * depth;
            }

            return Vector3d.ZAxis * depth;
        }

        /// <summary>
        /// A positive depth above 0.001 is kept; otherwise useful plan elements get 0.05 and all
        /// others 0.
        /// </summary>
        private static double ResolveEffectiveDepth(QuanelinElementDto element)
        {
            if (element.ExtrusionDepth > 0.001)
            {
                return element.ExtrusionDepth;
            }

            if (IsUsefulZeroDepthPlanElement(element))
            {
                return 0.05;
            }

            return 0.0;
        }

        /// <summary>
        /// Case-insensitive substring test on type, product type and name for plan-like kinds.
        /// </summary>
        private static bool IsUsefulZeroDepthPlanElement(QuanelinElementDto element)
        {
            string semanticType = (element.Type + " " + element.ProductType + " " + element.Name).ToLowerInvariant();
            return semanticType.Contains("parking")
                || semanticType.Contains("driveway")
                || semanticType.Contains("loading")
                || semanticType.Contains("warehouse")
                || semanticType.Contains("building")
                || semanticType.Contains("site")
                || semanticType.Contains("space")
                || semanticType.Contains("storey")
                || semanticType.Contains("zone");
        }
        /// <summary>
        /// Resolves a pile cap box size from mapped values, facet values and the profile extents,
        /// falling back to a default thickness; true only when all three end above 0.001.
        /// </summary>
        private static bool TryResolvePileCapDimensions(QuanelinElementDto element, out double length, out double width, out double height)
        {
            length = 0.0;
            width = 0.0;
            height = 0.0;

            if (element == null)
            {
                return false;
            }

            // Mapped Length / Width / Height values win; source-family facet dimensions are the fallback.
            length = FirstPositiveValue(
                MappedNumber(element, "Length", "PanelLength"),
                SourceNumber(element, "dynamicFacets.dimension.panelLength.value", "dynamicFacets.dimension.panelLength", "dynamicFacets.dimension.length.value", "dynamicFacets.dimension.length"));
            width = FirstPositiveValue(
                MappedNumber(element, "Width", "PanelWidth"),
                SourceNumber(element, "dynamicFacets.dimension.panelWidth.value", "dynamicFacets.dimension.panelWidth", "dynamicFacets.dimension.width.value", "dynamicFacets.dimension.width"));
            height = FirstPositiveValue(
                MappedNumber(element, "Height", "Thickness", "Depth"),
                SourceNumber(element, "dynamicFacets.dimension.thickness.value", "dynamicFacets.dimension.thickness", "dynamicFacets.dimension.depth.value", "dynamicFacets.dimension.depth"));

            // A null profile list is treated as empty.
            List<QuanelinVector3Dto> profile = element.ProfileOuterLoop == null
                ? new List<QuanelinVector3Dto>()
                : element.ProfileOuterLoop.ToList();
            // Depth starts from the element and may be raised by the geometry JSON.
            double profileDepth = Math.Abs(element.ExtrusionDepth);

            // The JSON profile is read only when the element lacks one.
            if (profile.Count < 3)
            {
                foreach (JObject geometryJson in new[] { element.PrimaryGeometryJson, element.DisplayGeometryJson })
                {
                    if (geometryJson == null)
                    {
                        continue;
                    }

                    string geometryType = DalvaLia.Services.Geometry.RhinoGeometryJson.TypeOf(geometryJson);
                    // Only extrusion geometry in the primary or display JSON can supply a profile.
                    if (!string.Equals(geometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(geometryType, "extrusion3d", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    List<QuanelinVector3Dto> profilePoints = DalvaLia.Services.Geometry.RhinoGeometryJson.ReadProfileOuterLoop(geometryJson);
                    if (profilePoints != null && profilePoints.Count >= 3)
                    {
                        profile = profilePoints;
                        // The larger of the element depth and the JSON depth is used, and the
                        // first usable JSON profile ends the search.
                        profileDepth = Math.Max(profileDepth, Math.Abs(DalvaLia.Services.Geometry.RhinoGeometryJson.ReadDouble(geometryJson, "value.depth", "depth")));
                        break;
                    }
                }
            }

            if (profile.Count >= 3)
            {
                double minX = profile.Min(p => p.X);
                double maxX = profile.Max(p => p.X);
                double minY = profile.Min(p => p.Y);
                double maxY = profile.Max(p => p.Y);

                // The profile bounding box fills only the dimensions still missing. X extent
                // becomes length and Y extent becomes width, as the cap box lays them out. For
                // example, a profile spanning X 0..2 and Y 0..3 gives length 2 and width 3.
                if (length <= 0.001 && maxX > minX) length = maxX - minX;
                if (width <= 0.001 && maxY > minY) width = maxY - minY;
                if (height <= 0.001 && profileDepth > 0.001) height = profileDepth;
            }

            // A footprint without a thickness falls back to the default pile cap height.
            if (length > 0.001 && width > 0.001 && height <= 0.001)
            {
                height = DefaultPileCapThicknessInSourceUnits(element);
                // This write happens on every successful fallback, including during diagnostics
                // and filter checks.
                element.Metadata["quanelin:pileCapThicknessFallback"] = "QuanelinRCPileCap-default-500mm";
            }

            // A footprint of length 2 and width 3 in millimetres with no thickness gives height
            // 500 and returns true.
            return length > 0.001 && width > 0.001 && height > 0.001;
        }

        /// <summary>
        /// Picks the source unit from the primary, then the display geometry JSON, and expresses
        /// 500 mm in it.
        /// </summary>
        private static double DefaultPileCapThicknessInSourceUnits(QuanelinElementDto element)
        {
            string sourceUnit = string.Empty;
            // The first non-blank unit wins, uppercased for the substring tests.
            foreach (JObject geometryJson in new[] { element?.PrimaryGeometryJson, element?.DisplayGeometryJson })
            {
                if (geometryJson != null && geometryJson["unit"] != null)
                {
                    sourceUnit = geometryJson["unit"].ToString().Trim().ToUpperInvariant();
                    if (!string.IsNullOrWhiteSpace(sourceUnit))
                    {
                        break;
                    }
                }
            }

            // 500 mm expressed in the source unit.
            if (sourceUnit.Contains("MILLIM")) return 500.0;
            if (sourceUnit.Contains("CENTIM")) return 50.0;
            if (sourceUnit.Contains("FOOT") || sourceUnit == "FEET") return 1.64041994750656167979002624724; // 500 mm
            if (sourceUnit.Contains("INCH")) return 19.68503937007874015748031496063; // 500 mm
            return 0.5; // Plain generic Rhino units are treated as 500 mm.
        }

        /// <summary>
        /// True only for mapper-matched piles and structural foundations that have enough data for
        /// a shape, and only when the expected Rhino type is blank, Brep, Extrusion or Mesh.
        /// </summary>
        private static bool CanCreateFromMapperConfig(QuanelinElementDto element)
        {
            if (element == null || !element.MapperConfigMatched)
            {
                return false;
            }

            // Any other expected object type, such as a curve type, is refused.
            string expectedType = (element.RhinoObjectType ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(expectedType)
                && !string.Equals(expectedType, "Brep", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(expectedType, "Extrusion", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(expectedType, "Mesh", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The mapper config's type resolution and source Revit
            // category decide which mapped foundations can be generated.
            if (IsMappedPile(element))
            {
                // A swept disk with a usable radius is enough for a mapped pile.
                if (element.HasSweptDisk && element.SweptDiskRadius > 0.001)
                {
                    return true;
                }

                // Without a swept disk, mapped diameter and length must both be present; facet
                // values are not consulted here.
                return MappedNumber(element, "Diameter") > 0.001
                    && MappedNumber(element, "Length") > 0.001;
            }

            // Mapped foundations need a profile, faces or resolvable cap dimensions.
            if (IsMappedStructuralFoundation(element))
            {
                if (element.ProfileOuterLoop.Count >= 3 || element.FacetedBrepFaces.Count > 0)
                {
                    return true;
                }
                return TryResolvePileCapDimensions(element, out _, out _, out _);
            }

            // A mapper match alone does not make other elements creatable.
            return false;
        }

        /// <summary>
        /// Mapper-driven shapes: piles as cylinders, non-pile structural foundations as cap boxes,
        /// everything else null.
        /// </summary>
        private static Brep CreateMapperConfigDrivenBrep(QuanelinElementDto element)
        {
            if (element == null || !element.MapperConfigMatched)
            {
                return null;
            }

            if (IsMappedPile(element))
            {
                return CreateResolvedPileBrep(element);
            }

            // A foundation that is also pile-like is left to the pile builders.
            if (IsMappedStructuralFoundation(element) && !IsPileLike(element) && TryResolvePileCapDimensions(element, out _, out _, out _))
            {
                return CreatePileCapFallbackBrep(element);
            }

            return null;
        }

        /// <summary>
        /// The element's type resolution wins over the metadata copy; the match is case-insensitive
        /// "pile".
        /// </summary>
        private static bool IsMappedPile(QuanelinElementDto element)
        {
            string typeResolution = (element.SourceFamilyMappingTypeResolution ?? GetMetadata(element, "quanelin:mapperConfig:typeResolution") ?? string.Empty).Trim();
            return string.Equals(typeResolution, "pile", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The source category must be exactly "Structural Foundations", ignoring case.
        /// </summary>
        private static bool IsMappedStructuralFoundation(QuanelinElementDto element)
        {
            string sourceCategory = (element.MapperConfigSourceRevitCategory ?? GetMetadata(element, "quanelin:mapperConfig:sourceRevitCategory") ?? string.Empty).Trim();
            return string.Equals(sourceCategory, "Structural Foundations", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSemanticStructuralPile(QuanelinElementDto element)
        {
            return QuanelinStructuralClassifier.IsPileLike(element);
        }

        private static bool IsSemanticStructuralPileCap(QuanelinElementDto element)
        {
            return QuanelinStructuralClassifier.IsPileCapLike(element);
        }

        /// <summary>
        /// A mapper resolution or the classifier can make an element a pile.
        /// </summary>
        private static bool IsPileLike(QuanelinElementDto element)
        {
            return IsMappedPile(element) || QuanelinStructuralClassifier.IsPileLike(element);
        }

        /// <summary>
        /// Foundation-like covers mapped structural foundations and classifier piles or pile caps.
        /// </summary>
        private static bool IsStructuralFoundationLike(QuanelinElementDto element)
        {
            return IsMappedStructuralFoundation(element) || QuanelinStructuralClassifier.IsPileLike(element) || QuanelinStructuralClassifier.IsPileCapLike(element);
        }

        /// <summary>
        /// Builds a capped cylinder hanging straight down world Z from the family top, or from the
        /// override origin, and records the resolved values in metadata.
        /// </summary>
        private static Brep CreateResolvedPileBrep(QuanelinElementDto element, Transform? overrideTransform = null)
        {
            if (element == null)
            {
                return null;
            }

            if (!TryResolvePileDimensions(element, out double diameter, out double length))
            {
                return null;
            }

            // With an override, the top is the transformed local origin.
            Point3d revitFamilyTop = overrideTransform.HasValue
                ? TransformPoint(Point3d.Origin, overrideTransform.Value)
                : GetRevitFamilyOrigin(element);
            var pileAxis = Vector3d.ZAxis;
            // The top (5,5,0) with length 12 gives a lower end at (5,5,-12).
            Point3d pileLowerEnd = revitFamilyTop - (pileAxis * length);
            Vector3d xAxis = overrideTransform.HasValue ? TransformVector(Vector3d.XAxis, overrideTransform.Value) : GetHierarchyXAxis(element);
            // A degenerate or nearly vertical X axis, with a dot product above 0.999 in magnitude,
            // is replaced by world X.
            if (!xAxis.Unitize() || Math.Abs(Vector3d.Multiply(xAxis, pileAxis)) > 0.999)
            {
                xAxis = Vector3d.XAxis;
            }
            // Y = Z cross X is horizontal, and X is rebuilt as Y cross Z, so an X axis (1,0,1)
            // becomes (1,0,0).
            Vector3d yAxis = Vector3d.CrossProduct(pileAxis, xAxis);
            if (!yAxis.Unitize())
            {
                yAxis = Vector3d.YAxis;
            }
            // The rebuilt X axis is unitised even though the cross product of two unit vectors at
            // right angles is already unit length.
            xAxis = Vector3d.CrossProduct(yAxis, pileAxis);
            xAxis.Unitize();

            var plane = new Plane(pileLowerEnd, xAxis, yAxis);
            if (!plane.IsValid)
            {
                plane = Plane.WorldXY;
            }
            // Reassigned after the possible WorldXY fallback so the plane always sits at the lower
            // end.
            plane.Origin = pileLowerEnd;

            // Written before the circle and cylinder checks, so the keys remain even when null is
            // returned.
            element.Metadata["quanelin:foundationPlacementMode"] = overrideTransform.HasValue
                ? "prototype-occurrence-global-down"
                : "strict-xy-storey-level-z-global-down";
            element.Metadata["quanelin:foundationResolvedDiameter"] = diameter.ToString("0.######", CultureInfo.InvariantCulture);
            element.Metadata["quanelin:foundationResolvedLength"] = length.ToString("0.######", CultureInfo.InvariantCulture);
            element.Metadata["quanelin:foundationTop"] = string.Format(CultureInfo.InvariantCulture, "{0:0.######},{1:0.######},{2:0.######}", revitFamilyTop.X, revitFamilyTop.Y, revitFamilyTop.Z);

            // The radius is half the resolved diameter.
            var circle = new Circle(plane, diameter / 2.0);
            if (!circle.IsValid)
            {
                return null;
            }

            // The cylinder rises from the lower end by the length, so its top meets the family
            // top.
            var cylinder = new Cylinder(circle, length);
            Brep brep = cylinder.ToBrep(true, true);
            if (brep == null || !brep.IsValid)
            {
                return null;
            }

            return brep;
        }

        /// <summary>
        /// Resolves pile diameter and length by priority: mapped values, then the structural
        /// material facet, then facet paths; raw swept disk values fill anything still missing, and
        /// a failure logs a warning.
        /// </summary>
        private static bool TryResolvePileDimensions(QuanelinElementDto element, out double diameter, out double length)
        {
            diameter = 0.0;
            length = 0.0;
            if (element == null)
            {
                return false;
            }

            // With no mapped diameter and a material diameter of 0.6, the result is 0.6.
            diameter = FirstPositiveValue(
                MappedNumber(element, "Diameter"),
                SourceStandardStructuralMaterialNumber(element, "diameter"),
                SourceNumber(element, "dynamicFacets.material.value.diameter.value", "dynamicFacets.material.value.diameter", "dynamicFacets.material.diameter.value", "dynamicFacets.material.diameter", "dynamicFacets.dimension.diameter.value", "dynamicFacets.dimension.diameter", "dynamicFacets.diameter.value", "diameter"));
            // Length is resolved the same way from its own list of keys.
            length = FirstPositiveValue(
                MappedNumber(element, "Length"),
                SourceStandardStructuralMaterialNumber(element, "pileLength"),
                SourceNumber(element, "dynamicFacets.material.value.pileLength.value", "dynamicFacets.material.value.pileLength", "dynamicFacets.material.pileLength.value", "dynamicFacets.material.pileLength", "dynamicFacets.pileLength.value", "dynamicFacets.pileLength", "dynamicFacets.dimension.pileLength.value", "dynamicFacets.dimension.pileLength", "dynamicFacets.dimension.length.value", "dynamicFacets.dimension.length", "pileLength", "length"));

            double rawDiameter;
            double rawLength;
            // Raw swept disk values fill only what is still missing.
            if (TryResolveRawSweptDiskDimensions(element, out rawDiameter, out rawLength))
            {
                if (diameter <= 0.001)
                {
                    diameter = rawDiameter;
                }
                if (length <= 0.001)
                {
                    length = rawLength;
                }
            }

            // Any caller that asks, diagnostics included, logs this warning on failure.
            if (diameter <= 0.001 || length <= 0.001)
            {
                QuanelinLogger.Warn(string.Format(
                    CultureInfo.InvariantCulture,
                    "[P4D-33389][PileResolveFailed] id={0}; name={1}; diameter={2:0.######}; length={3:0.######}; geometry={4}; productType={5}",
                    element.Id ?? string.Empty,
                    element.Name ?? string.Empty,
                    diameter,
                    length,
                    element.GeometryType ?? string.Empty,
                    element.ProductType ?? string.Empty));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads radius and path from swept disk JSON in the primary and display geometry, keeping
        /// the largest values found.
        /// </summary>
        private static bool TryResolveRawSweptDiskDimensions(QuanelinElementDto element, out double diameter, out double length)
        {
            diameter = 0.0;
            length = 0.0;
            if (element == null)
            {
                return false;
            }

            // Non-swept-disk JSON is skipped.
            foreach (JObject geometryJson in new[] { element.PrimaryGeometryJson, element.DisplayGeometryJson })
            {
                if (geometryJson == null || !string.Equals(DalvaLia.Services.Geometry.RhinoGeometryJson.TypeOf(geometryJson), "sweptDisk", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                double radius = DalvaLia.Services.Geometry.RhinoGeometryJson.ReadDouble(geometryJson, "value.radius", "radius");
                if (radius > 0.000001)
                {
                    // Diameter is twice the radius; the larger of the two sources wins.
                    diameter = Math.Max(diameter, radius * 2.0);
                }

                // Length is the polyline length of the directrix.
                List<QuanelinVector3Dto> path = DalvaLia.Services.Geometry.RhinoGeometryJson.ReadDirectrixPoints(geometryJson);
                if (path != null && path.Count >= 2)
                {
                    double sum = 0.0;
                    // A path (0,0,0) to (0,0,-10) to (1,0,-10) gives 10 + 1 = 11.
                    for (int i = 0; i + 1 < path.Count; i++)
                    {
                        double dx = path[i + 1].X - path[i].X;
                        double dy = path[i + 1].Y - path[i].Y;
                        double dz = path[i + 1].Z - path[i].Z;
                        sum += Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
                    }
                    length = Math.Max(length, sum);
                }

                // When the path gives no length, explicit length or depth fields are read.
                if (length <= 0.001)
                {
                    length = Math.Max(length, Math.Abs(DalvaLia.Services.Geometry.RhinoGeometryJson.ReadDouble(geometryJson, "value.length", "value.depth", "length", "depth")));
                }
            }

            // Both values must exceed 0.001.
            return diameter > 0.001 && length > 0.001;
        }

        /// <summary>
        /// Builds a level box for a pile cap centred at the family origin or override origin, sized
        /// by TryResolvePileCapDimensions.
        /// </summary>
        private static Brep CreatePileCapFallbackBrep(QuanelinElementDto element, Transform? overrideTransform = null)
        {
            if (!TryResolvePileCapDimensions(element, out double length, out double width, out double height))
            {
                return null;
            }

            // Without an override the cap is placed at the family origin.
            Point3d origin = overrideTransform.HasValue ? TransformPoint(Point3d.Origin, overrideTransform.Value) : GetRevitFamilyOrigin(element);
            Vector3d xAxis = overrideTransform.HasValue ? TransformVector(Vector3d.XAxis, overrideTransform.Value) : GetHierarchyXAxis(element);
            Vector3d yAxis = overrideTransform.HasValue ? TransformVector(Vector3d.YAxis, overrideTransform.Value) : GetGenerationYAxis(element);
            // X is flattened to plan; a vertical or zero X falls back to world X.
            xAxis.Z = 0.0;
            if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
            // Y is rebuilt as Z cross X, replacing the value read above, so the cap stays level.
            yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            if (!yAxis.Unitize()) yAxis = Vector3d.YAxis;

            var plane = new Plane(origin, xAxis, yAxis);
            if (!plane.IsValid) return null;

            // The cap body hangs below the family origin: centred in XY, local Z from -height to 0.
            var box = new Box(
                plane,
                new Interval(-length / 2.0, length / 2.0),
                new Interval(-width / 2.0, width / 2.0),
                new Interval(-height, 0.0));

            Brep b = box.ToBrep();
            // Metadata is written only when a valid box was built.
            if (b != null && b.IsValid)
            {
                element.Metadata["quanelin:foundationPlacementMode"] = overrideTransform.HasValue
                    ? "prototype-occurrence-pilecap-down"
                    : "strict-xy-storey-level-z-pilecap-down";
                element.Metadata["quanelin:foundationResolvedLength"] = length.ToString("0.######", CultureInfo.InvariantCulture);
                element.Metadata["quanelin:foundationResolvedWidth"] = width.ToString("0.######", CultureInfo.InvariantCulture);
                element.Metadata["quanelin:foundationResolvedHeight"] = height.ToString("0.######", CultureInfo.InvariantCulture);
            }
            // Returns null for an invalid box.
            return b != null && b.IsValid ? b : null;
        }

        /// <summary>
        /// Point3d is a struct, so the parameter is a copy and the caller's value is unchanged.
        /// </summary>
        private static Point3d TransformPoint(Point3d point, Transform transform)
        {
            point.Transform(transform);
            return point;
        }

        /// <summary>
        /// Vector3d is a struct as well, so only the copy is transformed.
        /// </summary>
        private static Vector3d TransformVector(Vector3d vector, Transform transform)
        {
            vector.Transform(transform);
            return vector;
        }

        /// <summary>
        /// Builds a box from six corner-point faces in the generation frame, centred in X and Y and
        /// rising from Z 0 to the height.
        /// </summary>
        private static Brep CreateMappedRectangularBrep(QuanelinElementDto element, double length, double width, double height)
        {
            if (length <= 0.001 || width <= 0.001 || height <= 0.001)
            {
                return null;
            }

            Point3d origin = GetGenerationOrigin(element);
            Vector3d xAxis = GetGenerationXAxis(element);
            Vector3d yAxis = GetGenerationYAxis(element);
            Vector3d zAxis = GetGenerationZAxis(element);

            // The local function captures the axis variables, so the unitising below takes effect
            // in every call.
            Point3d P(double x, double y, double z)
            {
                return origin + (xAxis * x) + (yAxis * y) + (zAxis * z);
            }

            // Zero axes fall back to world axes.
            if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
            if (!yAxis.Unitize()) yAxis = Vector3d.YAxis;
            if (!zAxis.Unitize()) zAxis = Vector3d.ZAxis;

            // Centred in plan, base at the frame origin.
            double minX = -length / 2.0;
            double maxX = length / 2.0;
            double minY = -width / 2.0;
            double maxY = width / 2.0;
            double minZ = 0.0;
            double maxZ = height;

            var corners = new[]
            {
                P(minX, minY, minZ),
                P(maxX, minY, minZ),
                P(maxX, maxY, minZ),
                P(minX, maxY, minZ),
                P(minX, minY, maxZ),
                P(maxX, minY, maxZ),
                P(maxX, maxY, maxZ),
                P(minX, maxY, maxZ)
            };

            // Null faces are removed before joining.
            var faces = new List<Brep>
            {
                Brep.CreateFromCornerPoints(corners[0], corners[1], corners[2], corners[3], RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001),
                Brep.CreateFromCornerPoints(corners[4], corners[5], corners[6], corners[7], RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001),
                Brep.CreateFromCornerPoints(corners[0], corners[1], corners[5], corners[4], RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001),
                Brep.CreateFromCornerPoints(corners[1], corners[2], corners[6], corners[5], RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001),
                Brep.CreateFromCornerPoints(corners[2], corners[3], corners[7], corners[6], RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001),
                Brep.CreateFromCornerPoints(corners[3], corners[0], corners[4], corners[7], RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001)
            }.Where(b => b != null).ToList();

            if (faces.Count == 0) return null;
            Brep[] joined = Brep.JoinBreps(faces, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
            if (joined == null || joined.Length == 0) return faces[0];
            return joined[0];
        }

        /// <summary>
        /// Builds a plane with the given normal, taking X from the element where possible.
        /// </summary>
        private static Plane BuildPlaneFromZAxis(Point3d origin, Vector3d zAxis, QuanelinElementDto element, bool useHierarchyAxes = false)
        {
            // Orient the plane with the element's X axis when it is not parallel to the Z axis.
            if (!zAxis.Unitize()) zAxis = Vector3d.ZAxis;

            // The hint comes from the hierarchy or the generation X axis.
            Vector3d xHint = useHierarchyAxes ? GetHierarchyXAxis(element) : GetGenerationXAxis(element);
            if (!xHint.Unitize() || Math.Abs(Vector3d.Multiply(xHint, zAxis)) > 0.98)
            {
                xHint = Vector3d.CrossProduct(Vector3d.YAxis, zAxis);
            }

            // For a normal along world Y, the Y cross product is zero, so the X cross product is
            // used instead.
            if (!xHint.Unitize())
            {
                xHint = Vector3d.CrossProduct(Vector3d.XAxis, zAxis);
            }

            xHint.Unitize();
            // For normal world Z and hint (1,0,0), the plane has X (1,0,0) and Y (0,1,0).
            var yHint = Vector3d.CrossProduct(zAxis, xHint);
            if (!yHint.Unitize()) yHint = Vector3d.YAxis;

            return new Plane(origin, xHint, yHint);
        }

        /// <summary>
        /// Family origin, else hierarchy, else placement, else Position.
        /// </summary>
        private static Point3d GetRevitFamilyOrigin(QuanelinElementDto element)
        {
            return element != null && element.HasRevitFamilyPlacement
                ? new Point3d(element.RevitFamilyPlacementOrigin.X, element.RevitFamilyPlacementOrigin.Y, element.RevitFamilyPlacementOrigin.Z)
                : GetHierarchyOrigin(element);
        }

        /// <summary>
        /// Hierarchy origin, else the element origin chain.
        /// </summary>
        private static Point3d GetHierarchyOrigin(QuanelinElementDto element)
        {
            return element != null && element.HasHierarchyPlacement
                ? new Point3d(element.HierarchyPlacementOrigin.X, element.HierarchyPlacementOrigin.Y, element.HierarchyPlacementOrigin.Z)
                : GetElementOrigin(element);
        }

        /// <summary>
        /// This returns the hierarchy X axis. It falls back to the placement X axis, then world X.
        /// </summary>
        private static Vector3d GetHierarchyXAxis(QuanelinElementDto element)
        {
            return element != null && element.HasHierarchyPlacement
                ? new Vector3d(element.HierarchyPlacementXAxis.X, element.HierarchyPlacementXAxis.Y, element.HierarchyPlacementXAxis.Z)
                : GetElementXAxis(element);
        }

        /// <summary>
        /// Hierarchy Z axis, else placement Z, else world Z.
        /// </summary>
        private static Vector3d GetHierarchyZAxis(QuanelinElementDto element)
        {
            return element != null && element.HasHierarchyPlacement
                ? new Vector3d(element.HierarchyPlacementZAxis.X, element.HierarchyPlacementZAxis.Y, element.HierarchyPlacementZAxis.Z)
                : GetElementZAxis(element);
        }

        /// <summary>
        /// Strict placement requires a structural candidate with a hierarchy frame.
        /// </summary>
        private static bool UseStrictStructuralGeometryPlacement(QuanelinElementDto element)
        {
            return element != null
                && QuanelinStructuralClassifier.IsStructuralCandidate(element)
                && element.HasHierarchyPlacement;
        }

        /// <summary>
        /// Strict structural elements use hierarchy values, all others their own placement.
        /// </summary>
        private static Point3d GetGenerationOrigin(QuanelinElementDto element)
        {
            return UseStrictStructuralGeometryPlacement(element) ? GetHierarchyOrigin(element) : GetElementOrigin(element);
        }

        private static Vector3d GetGenerationXAxis(QuanelinElementDto element)
        {
            return UseStrictStructuralGeometryPlacement(element) ? GetHierarchyXAxis(element) : GetElementXAxis(element);
        }

        /// <summary>
        /// Strict mode implies a hierarchy frame, so its Y axis is read directly.
        /// </summary>
        private static Vector3d GetGenerationYAxis(QuanelinElementDto element)
        {
            return UseStrictStructuralGeometryPlacement(element)
                ? new Vector3d(element.HierarchyPlacementYAxis.X, element.HierarchyPlacementYAxis.Y, element.HierarchyPlacementYAxis.Z)
                : GetElementYAxis(element);
        }

        private static Vector3d GetGenerationZAxis(QuanelinElementDto element)
        {
            return UseStrictStructuralGeometryPlacement(element) ? GetHierarchyZAxis(element) : GetElementZAxis(element);
        }

        /// <summary>
        /// Placement origin, else Position, else the world origin for null.
        /// </summary>
        private static Point3d GetElementOrigin(QuanelinElementDto element)
        {
            return element != null && element.HasPlacement
                ? new Point3d(element.PlacementOrigin.X, element.PlacementOrigin.Y, element.PlacementOrigin.Z)
                : new Point3d(element?.Position.X ?? 0.0, element?.Position.Y ?? 0.0, element?.Position.Z ?? 0.0);
        }

        /// <summary>
        /// These fall back to world axes when the element has no placement.
        /// </summary>
        private static Vector3d GetElementXAxis(QuanelinElementDto element)
        {
            return element != null && element.HasPlacement
                ? new Vector3d(element.PlacementXAxis.X, element.PlacementXAxis.Y, element.PlacementXAxis.Z)
                : Vector3d.XAxis;
        }

        private static Vector3d GetElementYAxis(QuanelinElementDto element)
        {
            return element != null && element.HasPlacement
                ? new Vector3d(element.PlacementYAxis.X, element.PlacementYAxis.Y, element.PlacementYAxis.Z)
                : Vector3d.YAxis;
        }

        private static Vector3d GetElementZAxis(QuanelinElementDto element)
        {
            return element != null && element.HasPlacement
                ? new Vector3d(element.PlacementZAxis.X, element.PlacementZAxis.Y, element.PlacementZAxis.Z)
                : Vector3d.ZAxis;
        }

        /// <summary>
        /// Null for a null element, a blank key, missing metadata or an absent key.
        /// </summary>
        private static string GetMetadata(QuanelinElementDto element, string key)
        {
            if (element == null || string.IsNullOrWhiteSpace(key) || element.Metadata == null)
            {
                return null;
            }

            string value;
            if (!element.Metadata.TryGetValue(key, out value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Returns the first finite value above 0.001, or 0: (0, NaN, 0.6, 2) gives 0.6.
        /// </summary>
        private static double FirstPositiveValue(params double[] values)
        {
            foreach (double value in values ?? new double[0])
            {
                // NaN fails the comparison and infinities are rejected explicitly.
                if (value > 0.001 && !double.IsNaN(value) && !double.IsInfinity(value))
                {
                    return value;
                }
            }
            return 0.0;
        }

        /// <summary>
        /// Reads a number from the structural material facet in SourceJson; an object with a value
        /// field, a plain number or a numeric string are accepted, and the absolute value is
        /// returned.
        /// </summary>
        private static double SourceStandardStructuralMaterialNumber(QuanelinElementDto element, string propertyName)
        {
            if (element == null || string.IsNullOrWhiteSpace(element.SourceJson) || string.IsNullOrWhiteSpace(propertyName))
            {
                return 0.0;
            }

            try
            {
                // The source JSON is parsed on every call; any missing level along the path gives
                // null.
                JToken node = JObject.Parse(element.SourceJson)
                    ["facets"]?["se.mat:StructuralMaterial"]?["material"]?["value"]?[propertyName];
                if (node == null || node.Type == JTokenType.Null)
                {
                    return 0.0;
                }

                // A nested object's own value field is read first.
                JObject obj = node as JObject;
                if (obj != null && obj["value"] != null)
                {
                    return Math.Abs(DalvaLia.Services.Geometry.RhinoGeometryJson.ReadDouble(obj, "value"));
                }

                // Numbers are used directly; anything else is parsed as invariant text.
                if (node.Type == JTokenType.Float || node.Type == JTokenType.Integer)
                {
                    return Math.Abs(node.Value<double>());
                }

                double parsed;
                return double.TryParse(node.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                    ? Math.Abs(parsed)
                    : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Tries the paths through the shared JSON reader; a parse error gives 0.
        /// </summary>
        private static double SourceNumber(QuanelinElementDto element, params string[] paths)
        {
            if (element == null || string.IsNullOrWhiteSpace(element.SourceJson))
            {
                return 0.0;
            }

            try
            {
                return DalvaLia.Services.Geometry.RhinoGeometryJson.ReadDouble(JObject.Parse(element.SourceJson), paths);
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Tries names in order; for each, a positive typed property wins, then the three metadata
        /// keys; the first hit is returned.
        /// </summary>
        private static double MappedNumber(QuanelinElementDto element, params string[] names)
        {
            if (element == null)
            {
                return 0.0;
            }

            foreach (string name in names ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // For names Height, Thickness, Depth with Height 0 and Thickness 0.4, and no
                // Height metadata, the result is 0.4 before Depth is consulted.
                if (string.Equals(name, "Length", StringComparison.OrdinalIgnoreCase) && element.Length > 0.0) return element.Length;
                if (string.Equals(name, "Width", StringComparison.OrdinalIgnoreCase) && element.Width > 0.0) return element.Width;
                if (string.Equals(name, "Height", StringComparison.OrdinalIgnoreCase) && element.Height > 0.0) return element.Height;
                if (string.Equals(name, "Thickness", StringComparison.OrdinalIgnoreCase) && element.Thickness > 0.0) return element.Thickness;
                if (string.Equals(name, "Depth", StringComparison.OrdinalIgnoreCase) && element.Depth > 0.0) return element.Depth;
                if (string.Equals(name, "Diameter", StringComparison.OrdinalIgnoreCase) && element.Diameter > 0.0) return element.Diameter;

                double parsed;
                // Metadata keys are tried in this order: property, mapperProperty, then the
                // lower-cased "quanelin:" key. Only positive parsed values are accepted.
                foreach (string key in new[] { "quanelin:property:" + name, "quanelin:mapperProperty:" + name, "quanelin:" + name.ToLowerInvariant() })
                {
                    if (TryParseDouble(GetMetadata(element, key), out parsed) && parsed > 0.0)
                    {
                        return parsed;
                    }
                }
            }
            // No positive value for any name gives 0.
            return 0.0;
        }

        /// <summary>
        /// Parses invariant text, or a JSON object with a value field; "{\"value\":\"0.75\"}" gives
        /// 0.75.
        /// </summary>
        private static bool TryParseDouble(string value, out double result)
        {
            result = 0.0;
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Plain numeric text is tried first.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return true;

            try
            {
                // Text that is not valid JSON is swallowed by the catch and gives false.
                JToken token = JToken.Parse(value);
                if (token.Type == JTokenType.Object)
                {
                    JToken inner = token.SelectToken("value", false);
                    if (inner != null && double.TryParse(inner.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// The overload without a transform places the box in the element's generation frame.
        /// </summary>
        private static Brep CreateFallbackBoxBrep(QuanelinElementDto element)
        {
            return CreateFallbackBoxBrep(element, null);
        }

        /// <summary>
        /// Builds a typed box with default sizes for columns, beams, walls and slab-like elements;
        /// any other element gets null.
        /// </summary>
        private static Brep CreateFallbackBoxBrep(QuanelinElementDto element, Transform? overrideTransform)
        {
            if (element == null)
            {
                return null;
            }

            // Columns are footprint by height, base at the origin.
            if (QuanelinStructuralClassifier.IsColumnLike(element))
            {
                // Height falls back to the extrusion depth, then 3.
                double height = Default(element.Height, Math.Abs(element.ExtrusionDepth) > 0.001 ? Math.Abs(element.ExtrusionDepth) : 3.0);
                return CreateBox(element,
                    Default(element.Width, 0.4),
                    Default(element.Depth, 0.4),
                    height,
                    BoxMode.VerticalCentered,
                    overrideTransform);
            }

            // Beams are centred on the origin in all three axes.
            if (QuanelinStructuralClassifier.IsBeamLike(element))
            {
                // Length falls back to the extrusion depth, then 4.
                double length = Default(element.Length, Math.Abs(element.ExtrusionDepth) > 0.001 ? Math.Abs(element.ExtrusionDepth) : 4.0);
                return CreateBox(element,
                    length,
                    Default(element.Width, 0.3),
                    Default(element.Height, Default(element.Depth, 0.45)),
                    BoxMode.HorizontalCentered,
                    overrideTransform);
            }

            // Walls and slabs are matched by text after the classifier checks.
            string semanticType = (element.Type + " " + element.ProductType + " " + element.Name).ToLowerInvariant();

            // Walls default to 4 by 0.2 by 3, base at the origin.
            if (semanticType.Contains("wall"))
            {
                double length = Default(element.Length, 4.0);
                double thickness = Default(element.Thickness, 0.2);
                double height = Default(element.Height, 3.0);
                return CreateBox(element, length, thickness, height, BoxMode.VerticalCentered, overrideTransform);
            }

            // Slab-like, floor or roof elements default to 5 by 5 by 0.25, centred.
            if (QuanelinStructuralClassifier.IsSlabLike(element) || semanticType.Contains("floor") || semanticType.Contains("roof"))
            {
                // Length falls back to depth, then 5.
                double length = Default(element.Length, Default(element.Depth, 5.0));
                double width = Default(element.Width, 5.0);
                double thickness = Default(element.Thickness, Default(element.Height, 0.25));
                return CreateBox(element, length, width, thickness, BoxMode.HorizontalCentered, overrideTransform);
            }

            // Anything else gets no fallback box.
            return null;
        }

        private static Brep CreateBox(QuanelinElementDto element, double xSize, double ySize, double zSize, BoxMode mode)
        {
            return CreateBox(element, xSize, ySize, zSize, mode, null);
        }

        /// <summary>
        /// Places a box by override or generation frame, repairing a bad Y axis and falling back to
        /// a world plane.
        /// </summary>
        private static Brep CreateBox(QuanelinElementDto element, double xSize, double ySize, double zSize, BoxMode mode, Transform? overrideTransform)
        {
            // Use an authored local frame for the fallback box so rotated source
            // geometry does not collapse back to world-aligned XYZ guesses.
            Point3d origin = overrideTransform.HasValue ? TransformPoint(Point3d.Origin, overrideTransform.Value) : GetGenerationOrigin(element);
            Vector3d xAxis = overrideTransform.HasValue ? TransformVector(Vector3d.XAxis, overrideTransform.Value) : GetGenerationXAxis(element);
            Vector3d yAxis = overrideTransform.HasValue ? TransformVector(Vector3d.YAxis, overrideTransform.Value) : GetGenerationYAxis(element);

            // A zero X axis falls back to world X.
            if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
            // A zero Y, or one parallel to X, is rebuilt as Z cross X.
            if (!yAxis.Unitize() || Math.Abs(Vector3d.Multiply(xAxis, yAxis)) > 0.999)
            {
                Vector3d zAxis = overrideTransform.HasValue ? TransformVector(Vector3d.ZAxis, overrideTransform.Value) : GetGenerationZAxis(element);
                if (!zAxis.Unitize()) zAxis = Vector3d.ZAxis;
                yAxis = Vector3d.CrossProduct(zAxis, xAxis);
                if (!yAxis.Unitize()) yAxis = Vector3d.YAxis;
            }

            var plane = new Plane(origin, xAxis, yAxis);
            // An invalid plane falls back to world XY at the origin.
            if (!plane.IsValid)
            {
                plane = Plane.WorldXY;
                plane.Origin = origin;
                // Only unstructured, untransformed elements take their Z rotation in this
                // fallback.
                if (!overrideTransform.HasValue && !UseStrictStructuralGeometryPlacement(element))
                {
                    if (Math.Abs(element?.RotationZRadians ?? 0.0) > 0.000001)
                    {
                        plane.Rotate(element.RotationZRadians, Vector3d.ZAxis);
                    }
                }
            }

            Interval xInterval;
            Interval yInterval;
            Interval zInterval;

            // HorizontalCentered centres all three axes; VerticalCentered starts Z at the origin.
            if (mode == BoxMode.HorizontalCentered)
            {
                xInterval = new Interval(-xSize / 2.0, xSize / 2.0);
                yInterval = new Interval(-ySize / 2.0, ySize / 2.0);
                zInterval = new Interval(-zSize / 2.0, zSize / 2.0);
            }
            else
            {
                // VerticalCentered puts the box base at the origin.
                xInterval = new Interval(-xSize / 2.0, xSize / 2.0);
                yInterval = new Interval(-ySize / 2.0, ySize / 2.0);
                zInterval = new Interval(0.0, zSize);
            }

            var box = new Box(plane, xInterval, yInterval, zInterval);
            return box.ToBrep();
        }

        /// <summary>
        /// Only elements without placement are candidates.
        /// </summary>
        private static bool IsUnplacedRepeatedPrototypeCandidate(QuanelinElementDto element)
        {
            // Elements with placement are never de-duplicated.
            if (element == null || element.HasPlacement) return false;

            string semanticType = (element.Type + " " + element.ProductType + " " + element.Name).ToLowerInvariant();
            return semanticType.Contains("rackspace")
                || semanticType.Contains("rack space")
                || semanticType.Contains("pod")
                || semanticType.Contains("containment")
                || semanticType.Contains("coolingdistributionunit");
        }

        /// <summary>
        /// Builds a key from type, name, profile extents and depth, each number rounded to three
        /// decimals.
        /// </summary>
        private static string BuildUnplacedPrototypeSignature(QuanelinElementDto element)
        {
            var points = element.ProfileOuterLoop;
            // With no profile, all elements sharing type and name share one key.
            if (points.Count == 0)
            {
                return element.Type + "|" + element.Name + "|empty";
            }

            // Extents 1.0004 and 1.0001 both round to 1 and collide.
            double minX = points.Min(p => p.X);
            double minY = points.Min(p => p.Y);
            double minZ = points.Min(p => p.Z);
            double maxX = points.Max(p => p.X);
            double maxY = points.Max(p => p.Y);
            double maxZ = points.Max(p => p.Z);

            // Invariant formatting keeps decimal separators stable across cultures.
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}|{1}|{2:0.###}|{3:0.###}|{4:0.###}|{5:0.###}|{6:0.###}|{7:0.###}|{8:0.###}",
                element.Type,
                element.Name,
                minX,
                minY,
                minZ,
                maxX,
                maxY,
                maxZ,
                element.ExtrusionDepth);
        }

        /// <summary>
        /// Builds attributes from the presentation service, with a cached layer, object colour,
        /// material and metadata.
        /// </summary>
        private static ObjectAttributes CreateAttributes(RhinoDoc doc, QuanelinModelDto model, QuanelinElementDto element, IDictionary<string, int> layerCache, IDictionary<string, int> materialCache, QuanelinGenerationOptions options)
        {
            // Presentation supplies the name, layer, colour and material.
            var presentation = QuanelinPresentationService.Build(model, element);
            var attributes = new ObjectAttributes
            {
                Name = presentation.ObjectName,
                LayerIndex = QuanelinPresentationService.EnsureLayer(doc, presentation, layerCache),
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = presentation.Color
            };

            // The material cache is shared across the whole run.
            QuanelinPresentationService.ApplyMaterial(doc, attributes, presentation, materialCache);
            // Null options give IdOnly metadata.
            QuanelinMetadataService.ApplyToAttributes(attributes, model, element, presentation.ObjectName, presentation.LayerName, options == null ? QuanelinMetadataMode.IdOnly : options.MetadataMode);
            // The site flag is what the spatial clearing rule reads back from earlier output.
            if (QuanelinSpatialVisibilityRules.IsSiteContext(element))
            {
                attributes.SetUserString("quanelin:siteContext", "true");
            }
            return attributes;
        }

        /// <summary>
        /// Non-positive values fall back.
        /// </summary>
        private static double Default(double value, double fallback)
        {
            return value > 0 ? value : fallback;
        }

        /// <summary>
        /// Null or short values are returned unchanged.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value;
            }

            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// Selects how CreateBox lays the box along its local Z.
        /// </summary>
        private enum BoxMode
        {
            VerticalCentered,
            HorizontalCentered
        }
    }
}
