/*
 * Exports a Navisworks selection to an IFC4 file through xBIM. Each selected root is walked to its
 * geometry-bearing descendants, and each COM occurrence path is matched to the captured selection
 * paths. Each fragment on an accepted path that passes the bounds check is triangulated, moved to
 * world space, converted to millimetres and shifted by a shared export origin. The meshes are
 * gathered into payloads (one per selection, or one per descendant) with colour, transparency and
 * merged property maps. Export, the only public method, writes the payloads as
 * IfcBuildingElementProxy products with tessellated bodies, styles and property sets in one
 * transaction, then reopens the saved file to log a validation summary. GlobalIds are MD5 hashes
 * of stable keys, so exporting the same selection again reproduces them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using g4;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.Ifc4.UtilityResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.IO;
using System.Globalization;
using IfcLabel = Xbim.Ifc4.MeasureResource.IfcLabel;
using NavisworksApplication = Autodesk.Navisworks.Api.Application;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DWGExporter
{
    /// <summary>
    /// Holds one settings object and the unit context read at construction. The failure counters,
    /// instance statistics and export origin are instance fields that the collection methods write
    /// without locking during an Export call.
    /// </summary>
    internal sealed class IfcExportService
    {
        /// <summary>
        /// Used only for the log and the result. The model itself is created from the Ifc4 schema
        /// enum further down, so the two must be changed together.
        /// </summary>
        private const string SupportedSchema = "IFC4";

        private readonly IfcExporterSettings _settings;
        /// <summary>
        /// Counted by TrackGeometryExtractionFailure and reset at the start of each Export. Every
        /// failure counts in _geometryExtractionFailureCount; access-denied failures also count
        /// here. The two only choose which error Export throws when no payload has geometry.
        /// </summary>
        private int _geometryAccessDeniedCount;
        private int _geometryExtractionFailureCount;
        private readonly NavisPropertiesDumper _propertyDumper = new NavisPropertiesDumper();
        /// <summary>
        /// Read once when the service is constructed, not per export. It supplies the
        /// document-to-millimetre factor applied to every vertex and the display unit that decides
        /// the IFC project length unit.
        /// </summary>
        private readonly NavisLinearUnitContext _linearUnits = UnitUtils.GetCurrentLinearUnitContext();
        /// <summary>
        /// Replaced with a fresh instance at the start of each Export. The collection methods add
        /// to it and Export logs it as the instance resolution summary.
        /// </summary>
        private IfcInstanceResolutionStats _instanceStats = new IfcInstanceResolutionStats();
        /// <summary>
        /// Empty means no origin has been chosen yet; otherwise it holds three millimetre values
        /// that are subtracted from every vertex when coordinates aren't preserved. Export writes
        /// it into a new file's world coordinate system only when it has exactly three entries.
        /// </summary>
        private double[] _exportOriginMm = Array.Empty<double>();

        public IfcExportService(IfcExporterSettings? settings)
        {
            // A null argument gets default settings. The service then works only with the object
            // that Clone returns.
            _settings = IfcExporterSettingsManager.Clone(settings ?? new IfcExporterSettings());
        }

        /// <summary>
        /// Runs the export in this order: check input, log the selection, read an appended file's
        /// origin, collect payloads with view clipping suspended, then write, save and validate.
        /// Throws InvalidOperationException for an empty selection, for a path without a directory
        /// (a bare "out.ifc" has an empty directory), or for a selection with no geometry. Any
        /// failure while writing deletes a file this run created but leaves an appended file in
        /// place.
        /// </summary>
        public IfcExportResult Export(IReadOnlyList<IfcSelectionItem> selections, string ifcPath, IProgressReporter? progress)
        {
            if (selections == null || selections.Count == 0)
            {
                throw new InvalidOperationException("Select at least one model item before exporting to IFC.");
            }

            var outputDirectory = System.IO.Path.GetDirectoryName(ifcPath);
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                throw new InvalidOperationException("Choose a valid IFC output location.");
            }

            // Creates any missing folders in the chain; nothing happens when the folder already
            // exists.
            System.IO.Directory.CreateDirectory(outputDirectory);

            // Resets the per-run state. SelectedRoots is the only statistic known before
            // collection starts.
            _geometryAccessDeniedCount = 0;
            _geometryExtractionFailureCount = 0;
            _instanceStats = new IfcInstanceResolutionStats
            {
                SelectedRoots = selections.Count
            };

            var sw = Stopwatch.StartNew();
            using var logger = new IfcExporterLog();
            logger.Info($"Export start. Output='{ifcPath}'");
            logger.Info($"Navisworks version='{NavisworksApplication.Version}'");
            logger.Info($"Selected roots={selections.Count}");
            logger.Info("Selected item names: " + string.Join(" | ", selections.Select(s => s.DisplayName)));
            // Logs one line per captured root path. A selection without captured paths is logged
            // as a warning with placeholder values; ResolveCandidatePathContexts later accepts
            // only a single direct path for such a selection.
            foreach (var selection in selections)
            {
                if (selection.RootPaths.Count == 0)
                {
                    logger.Warn(
                        $"SELECTED INSTANCE Name='{selection.DisplayName}' " +
                        $"RootIdentity='{selection.RootIdentity}' " +
                        $"SelectionKey='{selection.SelectionKey}' " +
                        $"PathIdentity='(unavailable)' " +
                        $"PathOrdinal=0 " +
                        $"FragmentSignature='(unavailable)' " +
                        $"FragmentCount=0 " +
                        $"SourceModel='{selection.SourceModelName}'");
                    continue;
                }

                foreach (var path in selection.RootPaths)
                {
                    logger.Info(
                        $"SELECTED INSTANCE Name='{selection.DisplayName}' " +
                        $"RootIdentity='{selection.RootIdentity}' " +
                        $"SelectionKey='{selection.SelectionKey}' " +
                        $"PathIdentity='{DescribePath(path)}' " +
                        $"PathOrdinal={path.PathOrdinal} " +
                        $"FragmentSignature='{path.FragmentSignature}' " +
                        $"FragmentCount={path.FragmentCount} " +
                        $"SourceModel='{selection.SourceModelName}'");
                }
            }
            logger.Info(
                $"Units: document='{_linearUnits.DocumentUnitDisplayName}' (api='{_linearUnits.DocumentUnit}'), " +
                $"display='{_linearUnits.DisplayLabel}' (displayBase='{_linearUnits.DisplayUnitDisplayName}', format='{_linearUnits.DisplayFormat}'), " +
                $"documentToMillimetersFactor={_linearUnits.DocumentUnitToMillimeters.ToString("G17", CultureInfo.InvariantCulture)}");
            logger.Info($"Schema={SupportedSchema}; extension={_settings.IfcFileExtension}");

            // Appending needs both the setting and an existing file at the path. Otherwise any old
            // file is replaced, but only after geometry has been collected.
            var appendToExistingFile = _settings.AppendToExistingIfcIfSamePath && System.IO.File.Exists(ifcPath);
            logger.Info($"AppendToExisting={appendToExistingFile}");
            // An appended file keeps the export origin that its creation recorded as the location
            // of its context's world coordinate system, so new parts move by the same origin as the
            // parts already there. A file without one counts as origin zero.
            if (appendToExistingFile && !_settings.PreserveModelCoordinates)
            {
                // The existing file is opened read-only here just to read its units and origin; it
                // is reopened for writing later. The stored origin is in the file's project units,
                // so it is multiplied by that unit's factor: (2, 3, 0) in metres becomes (2000,
                // 3000, 0) mm.
                XbimInitializer.EnsureInitialized();
                using var existingModel = IfcStore.Open(ifcPath, accessMode: Xbim.IO.XbimDBAccess.Read);
                var existingProject = existingModel.Instances.OfType<IfcProject>().FirstOrDefault();
                var existingUnitToMillimeters = existingProject == null ? 1.0 : ResolveProjectLengthUnitToMillimeters(existingProject, logger);
                var existingOrigin = existingModel.Instances.OfType<IfcGeometricRepresentationContext>().FirstOrDefault()?.WorldCoordinateSystem?.Location;
                // A file with no context or no location yields three zeros. That array still has
                // length 3, so AppendCollectorToMesh does not replace it with the first vertex and
                // new parts are not shifted at all.
                _exportOriginMm = existingOrigin?.Coordinates.Select(coordinate => (double)coordinate * existingUnitToMillimeters).ToArray() ?? new double[3];
            }
            progress?.UpdateProgress("Validating selection...", 0, 100, $"Preparing {selections.Count:n0} selected item(s).");

            // Accumulated across all selections. The three counters feed the log and the result.
            var payloads = new List<IfcProductPayload>();
            var totalTraverse = 0;
            var geometryObjectCount = 0;
            var fragmentCount = 0;
            var triangleCount = 0;

            // Temporarily suspend clipping planes during geometry collection so that
            // off-screen or clipped geometry is not silently dropped from the IFC export.
            using (SuspendActiveViewClipping(logger))
            {
                foreach (var selection in selections)
                {
                    totalTraverse++;
                    progress?.UpdateProgress(
                        "Traversing model items...",
                        totalTraverse,
                        selections.Count,
                        $"Reading {selection.DisplayName} ({totalTraverse:n0}/{selections.Count:n0})...");
                    // Failures while reading a path or a fragment are caught and counted inside,
                    // so a selection can contribute zero payloads without stopping the loop.
                    var selectionPayloads = CollectPayloadsForSelection(selection, logger);
                    payloads.AddRange(selectionPayloads);
                    geometryObjectCount += selectionPayloads.Count;
                    fragmentCount += selectionPayloads.Sum(p => p.MeshFragments.Count);
                    triangleCount += selectionPayloads.Sum(p => p.MeshFragments.Sum(f => f.Mesh.TriangleCount));
                }
            }
            _instanceStats.PayloadsCreated = payloads.Count;
            logger.Info(
                $"INSTANCE RESOLUTION SUMMARY " +
                $"SelectedRoots={_instanceStats.SelectedRoots}; " +
                $"GeometryBearingDescendants={_instanceStats.GeometryBearingDescendants}; " +
                $"AcceptedInstancePaths={_instanceStats.AcceptedInstancePaths}; " +
                $"RejectedAlternateInstancePaths={_instanceStats.RejectedAlternateInstancePaths}; " +
                $"PayloadsCreated={_instanceStats.PayloadsCreated}");

            // The error names the most specific cause. Access-denied failures take precedence over
            // other extraction failures, and only a run with no failures at all reports that
            // nothing had geometry.
            if (payloads.Count == 0)
            {
                if (_geometryAccessDeniedCount > 0)
                {
                    throw new InvalidOperationException(
                        "Unable to read geometry from the current selection. Navisworks reported 'Access is denied' while extracting IFC geometry.");
                }

                if (_geometryExtractionFailureCount > 0)
                {
                    throw new InvalidOperationException(
                        "Unable to extract geometry from the current selection. See the IFC exporter log for details.");
                }

                throw new InvalidOperationException("No geometry-bearing items were found in the current selection.");
            }

            logger.Info($"Geometry objects={geometryObjectCount}; fragments={fragmentCount}; triangles={triangleCount}");

            // The old file is deleted only here, after collection has produced geometry, so a
            // failed collection leaves it untouched.
            if (!appendToExistingFile && System.IO.File.Exists(ifcPath))
            {
                System.IO.File.Delete(ifcPath);
            }

            progress?.UpdateProgress("Writing IFC geometry...", 45, 100, appendToExistingFile
                ? "Opening the existing IFC and appending the new parts."
                : "Creating the IFC model.");

            var propertySetCount = 0;
            try
            {
                // Called again because the read-only open of an appended file above runs only in
                // append mode without preserved coordinates.
                XbimInitializer.EnsureInitialized();

                // Identifies the authoring application and editor to xBIM; the application name
                // and version come from settings.
                var credentials = new Xbim.IO.XbimEditorCredentials
                {
                    ApplicationDevelopersName   = "TELMEREN Data",
                    ApplicationFullName         = _settings.ApplicationName,
                    ApplicationIdentifier       = "TELMEREN-IfcExporter",
                    ApplicationVersion          = _settings.ApplicationVersion,
                    EditorsFamilyName           = "TELMEREN",
                    EditorsGivenName            = "Data",
                    EditorsOrganisationName     = "TELMEREN Data"
                };

                // An append opens the existing file for reading and writing. A new export builds
                // an in-memory IFC4 model that SaveAs writes out below.
                using var model = appendToExistingFile
                    ? IfcStore.Open(ifcPath, credentials, accessMode: Xbim.IO.XbimDBAccess.ReadWrite)
                    : IfcStore.Create(credentials, Xbim.Common.Step21.XbimSchemaVersion.Ifc4, Xbim.IO.XbimStoreType.InMemoryModel);

                // Every entity below is created in this single transaction. SaveAs runs only after
                // Commit, so an exception before that point leaves no new file on disk.
                using var tx = model.BeginTransaction(appendToExistingFile ? "Append IFC Export" : "Create IFC Export");

                // A new model gets a project here; an appended model keeps its first existing
                // project.
                var project = GetOrCreateProject(model, ifcPath);
                // Append mode keeps the file's own units and only reads their millimetre factor. A
                // new file takes its length unit from the Navisworks display unit. The factor
                // later divides every millimetre coordinate, for example 1000 for metres.
                var projectUnitToMillimeters = appendToExistingFile
                    ? ResolveProjectLengthUnitToMillimeters(project, logger)
                    : ConfigureProjectLengthUnits(project, logger);
                var projectUnitName = ResolveProjectLengthUnitName(project);
                logger.Info($"Active IFC length units='{projectUnitName}' ({projectUnitToMillimeters.ToString("G17", CultureInfo.InvariantCulture)} mm per IFC unit).");

                // Only the first context is used, both for every shape and for the origin. It may
                // be null; then shapes get no context and no origin is written.
                var geometricContext = model.Instances.OfType<IfcGeometricRepresentationContext>().FirstOrDefault();
                // Without preserved coordinates, a new file records the export origin as the
                // location of the context's world coordinate system, in project units, so the
                // parts keep their place and a later append moves its parts by the same origin.
                var worldOrigin = geometricContext?.WorldCoordinateSystem?.Location;
                // Converts millimetres back to project units, for example 2500 mm with 1000 mm per
                // unit becomes 2.5. With PreserveModelCoordinates on, the origin stays empty, so
                // this block is skipped and the location is left as created.
                if (!appendToExistingFile && _exportOriginMm.Length == 3 && worldOrigin != null)
                {
                    worldOrigin.Coordinates.Clear();
                    worldOrigin.Coordinates.AddRange(_exportOriginMm.Select(value => (IfcLengthMeasure)(value / projectUnitToMillimeters)));
                }
                // Maps parent keys to their IFC parent, ignoring case. The empty key maps to the
                // project, so a blank parent key needs no lookup.
                var containers = new Dictionary<string, IfcObjectDefinition>(StringComparer.OrdinalIgnoreCase)
                {
                    [string.Empty] = project
                };
                // Seeded with every GlobalId already in the model. A product key whose hash is
                // already in an appended file therefore gets a suffixed key from
                // CreateUniqueStableKey instead of reusing the id.
                var usedGlobalIds = new HashSet<string>(
                    model.Instances.OfType<IIfcRoot>()
                        .Select(GetGlobalId)
                        .Where(id => !string.IsNullOrWhiteSpace(id)),
                    StringComparer.OrdinalIgnoreCase);

                var writeIndex = 0;
                foreach (var payload in payloads)
                {
                    writeIndex++;
                    progress?.UpdateProgress(
                        "Processing item...",
                        writeIndex,
                        payloads.Count,
                        $"Writing {payload.Name} ({writeIndex:n0}/{payloads.Count:n0})...");
                    // When the same selection is appended to the same file again, it produces the
                    // same key, whose hash is already used, so the key becomes key + "|append|2"
                    // (then |3 and so on). The aggregate and property set ids are derived from the
                    // returned key, so they move with it.
                    var stableKey = CreateUniqueStableKey(payload.StableKey, usedGlobalIds);
                    var parentObject = ResolveParentObject(model, project, containers, payload.ParentKey, usedGlobalIds);
                    // Every payload becomes an IfcBuildingElementProxy. It is linked to its parent
                    // through its own IfcRelAggregates, whose id is the product key plus
                    // "|aggregate", not through spatial containment.
                    var product = model.Instances.New<IfcBuildingElementProxy>();
                    product.GlobalId = CreateStableGlobalId(stableKey);
                    product.Name = new IfcLabel(payload.Name);

                    if (!string.IsNullOrWhiteSpace(payload.Description))
                    {
                        product.Description = new IfcText(payload.Description);
                    }

                    if (!string.IsNullOrWhiteSpace(payload.ObjectType))
                    {
                        product.ObjectType = new IfcLabel(payload.ObjectType);
                    }

                    var aggregate = model.Instances.New<IfcRelAggregates>();
                    aggregate.GlobalId = CreateStableGlobalId(stableKey + "|aggregate");
                    aggregate.RelatingObject = parentObject;
                    aggregate.RelatedObjects.Add(product);

                    // One "Body"/"Tessellation" representation holds one triangulated face set per
                    // mesh fragment of the payload.
                    var productShape = model.Instances.New<IfcProductDefinitionShape>();
                    var shapeRep = model.Instances.New<IfcShapeRepresentation>();
                    if (geometricContext != null)
                    {
                        shapeRep.ContextOfItems = geometricContext;
                    }
                    shapeRep.RepresentationIdentifier = new IfcLabel("Body");
                    shapeRep.RepresentationType = new IfcLabel("Tessellation");
                    foreach (var meshFragment in payload.MeshFragments)
                    {
                        // Fragments are kept in millimetres until this point and are converted to
                        // project units just before triangulation.
                        var result = IFCTriangulationBuilder.BuildIfcTriangulatedFaceSet(
                            model,
                            ConvertMeshMillimetersToModelUnits(meshFragment.Mesh, projectUnitToMillimeters),
                            precision: null);
                        // With both options off, no style is attached. With only transparency on,
                        // the colour is a fixed light gray of 190/255 per channel, the same value
                        // NormalizeColorComponent gives for 190. With only colours on,
                        // transparency is 0, which is opaque.
                        if (_settings.ExportColors || _settings.ExportTransparency)
                        {
                            var transparency = _settings.ExportTransparency ? meshFragment.Transparency : 0;
                            var red = _settings.ExportColors
                                ? (float)meshFragment.ColorR
                                : 0.74509805f;
                            var green = _settings.ExportColors
                                ? (float)meshFragment.ColorG
                                : 0.74509805f;
                            var blue = _settings.ExportColors
                                ? (float)meshFragment.ColorB
                                : 0.74509805f;

                            IFCTriangulationBuilder.AttachColorToFaceSet(
                                model,
                                result,
                                red,
                                green,
                                blue,
                                transparency,
                                message => logger.Info($"{payload.Name}: {message}"));
                        }
                        shapeRep.Items.Add(result);
                    }
                    productShape.Representations.Add(shapeRep);
                    product.Representation = productShape;

                    // Returns the number of property sets attached to this product, or 0 when
                    // properties are disabled.
                    propertySetCount += AttachProperties(model, product, payload, stableKey, logger);
                }

                // Commit comes before SaveAs, and validation reopens the saved file from disk. A
                // failure in saving or reopening therefore still reaches the catch block below.
                tx.Commit();
                progress?.UpdateProgress("Saving file...", 95, 100, "Writing the IFC to disk.");
                model.SaveAs(ifcPath, Xbim.IO.StorageType.Ifc);
                progress?.UpdateProgress("Validating IFC...", 99, 100, "Reopening the IFC read-only for validation.");
                ValidateExportedIfc(ifcPath, logger);
            }
            catch
            {
                // Deletes only a file this run created; an appended file stays on disk as it is.
                // Errors from the delete are swallowed, so the exception that is rethrown is the
                // original one.
                if (!appendToExistingFile && System.IO.File.Exists(ifcPath))
                {
                    try
                    {
                        System.IO.File.Delete(ifcPath);
                    }
                    catch
                    {
                    }
                }

                throw;
            }

            sw.Stop();
            logger.Info($"Property sets written={propertySetCount}");
            logger.Info($"Export complete. Duration={sw.Elapsed}; Output='{ifcPath}'");

            // Units reports the Navisworks display label. This can differ from the IFC length unit
            // when ConfigureProjectLengthUnits fell back to millimetres.
            return new IfcExportResult
            {
                OutputPath = ifcPath,
                LogPath = logger.Path,
                Schema = SupportedSchema,
                Units = _linearUnits.DisplayLabel,
                SelectedItemCount = selections.Count,
                GeometryObjectCount = geometryObjectCount,
                FragmentCount = fragmentCount,
                TriangleCount = triangleCount,
                PropertySetCount = propertySetCount,
                AppendedToExistingFile = appendToExistingFile,
                Duration = sw.Elapsed
            };
        }

        /// <summary>
        /// Divides every vertex by the millimetres-per-unit factor; a zero or negative factor
        /// counts as 1. When the factor is 1 the source mesh itself is returned, not a copy.
        /// Triangles are copied with unchanged vertex ids, which line up only because
        /// AppendCollectorToMesh appended the source vertices consecutively from id 0 with none
        /// removed. Example: a factor of 304.8 maps 609.6 mm to 2.0.
        /// </summary>
        private DMesh3 ConvertMeshMillimetersToModelUnits(DMesh3 source, double modelUnitToMillimeters)
        {
            var safeModelUnitToMillimeters = modelUnitToMillimeters > 0 ? modelUnitToMillimeters : 1.0;
            var scale = 1.0 / safeModelUnitToMillimeters;
            if (Math.Abs(scale - 1.0) < 1e-9)
            {
                return source;
            }

            var converted = new DMesh3(true, false, false, false);
            foreach (var vertexIndex in source.VertexIndices())
            {
                var vertex = source.GetVertex(vertexIndex);
                converted.AppendVertex(new Vector3d(
                    vertex.x * scale,
                    vertex.y * scale,
                    vertex.z * scale));
            }

            foreach (var triangleIndex in source.TriangleIndices())
            {
                var triangle = source.GetTriangle(triangleIndex);
                converted.AppendTriangle(triangle.a, triangle.b, triangle.c, -1);
            }

            return converted;
        }

        /// <summary>
        /// Builds one combined payload per selection when CombineGeometryBySelectedParentItem is
        /// set or separate objects are off; otherwise builds one payload per geometry-bearing
        /// descendant. Payloads without mesh fragments are dropped, so the result may be empty.
        /// Stable keys are the selection key, then "|scope|" or "|candidate|", then a path-scoped
        /// identity, so the same item under another selection or occurrence path gets a different
        /// key.
        /// </summary>
        private List<IfcProductPayload> CollectPayloadsForSelection(IfcSelectionItem selection, IfcExporterLog logger)
        {
            var payloads = new List<IfcProductPayload>();
            var geometryCandidates = IfcSelectionUtilities.GetGeometryBearingDescendants(selection.RootItem);
            _instanceStats.GeometryBearingDescendants += geometryCandidates.Count;

            // The root's properties are read once per selection. The combined payload uses them
            // directly; separate payloads merge them under each candidate's own properties. When
            // properties are off, an empty map is used.
            var selectionProps = _settings.ExportProperties
                ? _propertyDumper.CollectAllPropertiesDetailed(selection.RootItem) ??
                  new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);

            if (_settings.CombineGeometryBySelectedParentItem || !_settings.ExportGeometryBearingDescendantsAsSeparateObjects)
            {
                // The scope identity is built from all captured root paths, so the combined key
                // changes with which occurrences were selected.
                var scopeIdentity = IfcSelectionUtilities.BuildPathScopedIdentity(
                    selection.RootPaths,
                    selection.RootIdentity);
                var combinedPayload = new IfcProductPayload
                {
                    StableKey = selection.SelectionKey + "|scope|" + scopeIdentity,
                    ParentKey = string.Empty,
                    Name = selection.DisplayName,
                    Description = selection.RootFullPath,
                    ObjectType = selection.SourceModelName
                };

                foreach (var candidate in geometryCandidates)
                {
                    // Passing null makes AppendGeometryForCandidate match the candidate's paths
                    // against the selection itself.
                    AppendGeometryForCandidate(selection, candidate, null, combinedPayload.MeshFragments, logger);
                }

                if (combinedPayload.MeshFragments.Count > 0)
                {
                    // The "Relevant" and context sources are added even when ExportProperties is
                    // off; AttachProperties then writes nothing for them.
                    combinedPayload.PropertySources.Add(new PropertySource("Relevant", selectionProps));
                    AddContextProperties(combinedPayload, selection, selection.RootItem);
                    payloads.Add(combinedPayload);
                }

                return payloads;
            }

            foreach (var candidate in geometryCandidates)
            {
                // Paths are resolved first because the matched paths also feed the payload
                // identity. A candidate with no matched path is skipped, and its rejections have
                // already been logged.
                var matchedPathContexts = ResolveCandidatePathContexts(selection, candidate, logger);
                if (matchedPathContexts.Count == 0)
                {
                    continue;
                }

                var candidateIdentity = IfcSelectionUtilities.BuildPathScopedIdentity(
                    matchedPathContexts,
                    IfcSelectionUtilities.GetModelItemIdentity(candidate));
                var payload = new IfcProductPayload
                {
                    StableKey = selection.SelectionKey + "|candidate|" + candidateIdentity,
                    ParentKey = string.Empty,
                    Name = IfcSelectionUtilities.GetPreferredName(candidate),
                    Description = IfcSelectionUtilities.GetFullTreePath(candidate),
                    ObjectType = selection.SourceModelName
                };

                AppendGeometryForCandidate(selection, candidate, matchedPathContexts, payload.MeshFragments, logger);
                if (payload.MeshFragments.Count == 0)
                {
                    continue;
                }

                if (_settings.ExportProperties)
                {
                    // The candidate's own values keep the base names. Root values that differ are
                    // kept under suffixed names such as "Width (2)".
                    var candidatePropertyMap = _propertyDumper.CollectAllPropertiesDetailed(candidate) ??
                                              new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);
                    var mergedProperties = MergePropertyMaps(candidatePropertyMap, selectionProps);
                    payload.PropertySources.Add(new PropertySource("Relevant", mergedProperties));
                }

                AddContextProperties(payload, selection, candidate);
                payloads.Add(payload);
            }

            return payloads;
        }

        /// <summary>
        /// For each occurrence path, merges the path item's properties over the candidate's,
        /// derives one transparency for the path from them, and adds the path's fragment meshes to
        /// destination. A failure on one path is counted and logged, and the next path is still
        /// tried. A path with accepted fragments counts as an accepted instance, and one whose
        /// fragments were all rejected by bounds counts as a rejected alternate. A path with
        /// neither, such as all-empty primitives, adds to no counter.
        /// </summary>
        private void AppendGeometryForCandidate(
            IfcSelectionItem selection,
            ModelItem candidate,
            IReadOnlyList<IfcPathContext>? pathContexts,
            List<MeshFragmentPayload> destination,
            IfcExporterLog logger)
        {
            // Read once per candidate and shared by all of its paths. When the path item is the
            // candidate itself, the same properties are merged twice and AddUniqueDetailedProperty
            // drops the equal duplicates.
            var candidatePropertyMap = _propertyDumper.CollectAllPropertiesDetailed(candidate) ??
                                      new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);
            var contexts = pathContexts != null ? pathContexts.ToList() : null;
            if (contexts == null)
            {
                contexts = ResolveCandidatePathContexts(selection, candidate, logger);
            }

            foreach (var pathContext in contexts)
            {
                try
                {
                    var comPath = pathContext.Path;
                    // The path's own model item can differ from the candidate. When it doesn't
                    // resolve, only the candidate's properties are used.
                    var pathItem = ComApiBridge.ToModelItem(comPath);
                    var pathPropertyMap = pathItem != null
                        ? _propertyDumper.CollectAllPropertiesDetailed(pathItem) ?? new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);
                    var propertyMap = MergePropertyMaps(pathPropertyMap, candidatePropertyMap);
                    var transparencyInfo = ExtractTransparencyInfo(propertyMap);

                    var fragmentMeshes = CollectFragmentMeshes(
                        candidate,
                        pathContext,
                        propertyMap,
                        transparencyInfo,
                        logger,
                        out var acceptedFragmentGroupCount,
                        out var rejectedFragmentGroupCount);
                    foreach (var fragmentMesh in fragmentMeshes)
                    {
                        destination.Add(fragmentMesh);
                    }

                    var selectedPathText = DescribeSelectedPaths(selection.RootPaths);
                    var candidatePathText = DescribePath(pathContext);
                    if (acceptedFragmentGroupCount > 0)
                    {
                        _instanceStats.AcceptedInstancePaths++;
                        logger.Info(
                            $"INSTANCE MATCH SelectedPath='{selectedPathText}' " +
                            $"CandidatePath='{candidatePathText}' " +
                            $"CandidateName='{IfcSelectionUtilities.GetPreferredName(candidate)}' " +
                            $"MatchReason='{pathContext.MatchReason};{pathContext.ResolutionSource};fragment-bounds' " +
                            $"Accepted=True " +
                            $"AcceptedFragmentGroups={acceptedFragmentGroupCount} " +
                            $"RejectedFragmentGroups={rejectedFragmentGroupCount}");
                    }
                    else if (rejectedFragmentGroupCount > 0)
                    {
                        _instanceStats.RejectedAlternateInstancePaths++;
                        logger.Info(
                            $"REJECTED ALTERNATE INSTANCE SelectedPath='{selectedPathText}' " +
                            $"CandidatePath='{candidatePathText}' " +
                            $"CandidateName='{IfcSelectionUtilities.GetPreferredName(candidate)}' " +
                            $"LogicalIdentitySame={HaveSameLogicalIdentity(candidate, pathItem)} " +
                            $"PathMatch=True " +
                            $"Reason='all-fragment-groups-outside-selected-instance-bounds'");
                    }
                }
                catch (Exception ex)
                {
                    TrackGeometryExtractionFailure(ex);
                    logger.Warn($"Skipped geometry for '{candidate.DisplayName}': {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Decides which of the candidate's exact COM occurrence paths belong to the selection.
        /// With no exact paths it logs a warning and returns the empty list. If the selection
        /// captured no root paths, it accepts only a lone path whose ResolutionSource is
        /// "direct-model-item-path" and rejects all others. With root paths, a candidate path is
        /// kept on the first root path that TryMatchRootPath accepts, and its MatchReason is taken
        /// from that match.
        /// </summary>
        private List<IfcPathContext> ResolveCandidatePathContexts(IfcSelectionItem selection, ModelItem candidate, IfcExporterLog logger)
        {
            var exactPathContexts = IfcSelectionUtilities.GetExactPathContexts(candidate);
            if (exactPathContexts.Count == 0)
            {
                logger.Warn(
                    $"INSTANCE MATCH SelectedPath='{DescribeSelectedPaths(selection.RootPaths)}' " +
                    $"CandidatePath='(unavailable)' " +
                    $"CandidateName='{IfcSelectionUtilities.GetPreferredName(candidate)}' " +
                    $"MatchReason='no-exact-com-occurrence-path' " +
                    $"Accepted=False");
                return exactPathContexts;
            }

            if (selection.RootPaths == null || selection.RootPaths.Count == 0)
            {
                if (exactPathContexts.Count == 1 &&
                    string.Equals(exactPathContexts[0].ResolutionSource, "direct-model-item-path", StringComparison.OrdinalIgnoreCase))
                {
                    exactPathContexts[0].MatchReason = "direct-exact-path-without-captured-root";
                    return exactPathContexts;
                }

                foreach (var ambiguousPath in exactPathContexts)
                {
                    LogRejectedAlternateInstance(
                        selection,
                        candidate,
                        ambiguousPath,
                        "captured-root-path-unavailable-and-candidate-path-ambiguous",
                        logger);
                }

                return new List<IfcPathContext>();
            }

            var matchedPathContexts = new List<IfcPathContext>();
            foreach (var candidatePath in exactPathContexts)
            {
                // If every root path fails, the reason logged is the one returned for the last
                // root path tried.
                var rejectionReason = "no-selected-root-path-match";
                var matched = false;

                foreach (var rootPath in selection.RootPaths)
                {
                    if (IfcSelectionUtilities.TryMatchRootPath(candidatePath, rootPath, out var matchReason))
                    {
                        candidatePath.MatchReason = matchReason;
                        matchedPathContexts.Add(candidatePath);
                        matched = true;
                        break;
                    }

                    rejectionReason = matchReason;
                }

                if (!matched)
                {
                    LogRejectedAlternateInstance(
                        selection,
                        candidate,
                        candidatePath,
                        rejectionReason,
                        logger);
                }
            }

            return matchedPathContexts;
        }

        /// <summary>
        /// Turns each fragment of one occurrence path into a millimetre mesh with its own colour.
        /// Fragments are skipped when they are not InwOaFragment3, lie outside the candidate's
        /// bounds, yield no primitives or yield no triangles. Only bounds failures count as
        /// rejected, and only fragments added to the list count as accepted. The fallback colour is
        /// resolved once per path, and the given transparency applies to every fragment of the
        /// path.
        /// </summary>
        private List<MeshFragmentPayload> CollectFragmentMeshes(
            ModelItem candidate,
            IfcPathContext pathContext,
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> navisAllPropertiesDetailed,
            TransparencyInfo transparencyInfo,
            IfcExporterLog logger,
            out int acceptedFragmentGroups,
            out int rejectedFragmentGroups)
        {
            var fragmentMeshes = new List<MeshFragmentPayload>();
            acceptedFragmentGroups = 0;
            rejectedFragmentGroups = 0;
            var path = pathContext.Path;
            var resolvedPathItem = ComApiBridge.ToModelItem(path);
            // Starts from the path's own item when it resolves, so its colour and its ancestors
            // come before the candidate's.
            var fallbackColor = ResolveFallbackColor(resolvedPathItem ?? candidate, navisAllPropertiesDetailed, logger);

            foreach (var fragmentObj in path.Fragments())
            {
                var fragment = fragmentObj as InwOaFragment3;
                if (fragment == null)
                {
                    continue;
                }

                try
                {
                    if (!FragmentBelongsToCandidateInstance(fragment, candidate, out var fragmentReason))
                    {
                        rejectedFragmentGroups++;
                        continue;
                    }

                    // A false result with no exception means both primitive passes produced no
                    // indices; such a fragment is skipped without a warning.
                    if (!TryCollectFragmentMeshPrimitives(fragment, out var collector, out var collectionFailure))
                    {
                        if (collectionFailure != null)
                        {
                            TrackGeometryExtractionFailure(collectionFailure);
                            logger.Warn($"Skipped fragment primitive collection for '{candidate.DisplayName}': {collectionFailure.GetType().Name}: {collectionFailure.Message}");
                        }
                        continue;
                    }
                    var mesh = CreateSubMesh(collector, fragment, path, candidate, resolvedPathItem, logger);
                    if (mesh.TriangleCount == 0)
                    {
                        continue;
                    }

                    var red = fallbackColor.Red;
                    var green = fallbackColor.Green;
                    var blue = fallbackColor.Blue;
                    var colorSource = fallbackColor.Source;

                    // The primitive colour replaces the fallback only when the collector captured
                    // at least three components and they are not all near zero. A near-black
                    // primitive colour is logged and ignored. Values above 1 and up to 255 are
                    // scaled first, so 128 becomes 0.50196.
                    if (collector.HasColor && collector.FragmentColor.Length >= 3)
                    {
                        var colorRed = NormalizeColorComponent(collector.FragmentColor[0]);
                        var colorGreen = NormalizeColorComponent(collector.FragmentColor[1]);
                        var colorBlue = NormalizeColorComponent(collector.FragmentColor[2]);

                        if (IsReliableColor(colorRed, colorGreen, colorBlue))
                        {
                            red = colorRed;
                            green = colorGreen;
                            blue = colorBlue;
                            colorSource = "Geometry fragment or primitive material diffuse color";
                        }
                        else
                        {
                            logger.Info(
                                $"Fragment color for '{candidate.DisplayName}' returned near-black primitive color " +
                                $"({colorRed:F5},{colorGreen:F5},{colorBlue:F5}); using fallback source '{fallbackColor.Source}' instead.");
                        }
                    }

                    logger.Info(
                        $"Fragment color for '{candidate.DisplayName}': source='{colorSource}', " +
                        $"Navis RGB=({red:F5},{green:F5},{blue:F5}), " +
                        $"TransparencySource='{transparencyInfo.SourceName}', " +
                        $"SourceValue={transparencyInfo.SourceValueText}, " +
                        $"Interpretation='{transparencyInfo.Interpretation}', " +
                        $"FinalIfcTransparency={transparencyInfo.IfcTransparency:F5}");

                    fragmentMeshes.Add(new MeshFragmentPayload
                    {
                        Mesh = mesh,
                        ColorR = red,
                        ColorG = green,
                        ColorB = blue,
                        Transparency = transparencyInfo.IfcTransparency
                    });
                    acceptedFragmentGroups++;
                }
                catch (Exception ex)
                {
                    TrackGeometryExtractionFailure(ex);
                    logger.Warn($"Skipped fragment mesh build for '{candidate.DisplayName}': {ex.GetType().Name}: {ex.Message}");
                }
            }

            return fragmentMeshes;
        }

        /// <summary>
        /// Keeps the fragment unless both boxes are available and valid and they are more than
        /// twice the tolerance apart on some axis. Missing candidate bounds, an empty or unreadable
        /// world box, and an invalid box all keep the fragment. The world box corners are sorted
        /// per axis with Min and Max, so a box reported with swapped corners still compares
        /// correctly.
        /// </summary>
        private bool FragmentBelongsToCandidateInstance(
            InwOaFragment3 fragment,
            ModelItem candidate,
            out string reason)
        {
            reason = "fragment-world-bounds-unavailable";
            if (!TryGetManagedBounds(candidate, out var candidateBounds))
            {
                // Without a selected-instance envelope, preserve the fragment instead of dropping
                // geometry that may belong to the resolved instance.
                return true;
            }

            AxisAlignedBounds fragmentBounds;
            try
            {
                var worldBox = fragment.GetWorldBox();
                if (worldBox == null || worldBox.IsEmpty)
                {
                    return true;
                }

                fragmentBounds = new AxisAlignedBounds(
                    Math.Min(worldBox.min_pos.data1, worldBox.max_pos.data1),
                    Math.Min(worldBox.min_pos.data2, worldBox.max_pos.data2),
                    Math.Min(worldBox.min_pos.data3, worldBox.max_pos.data3),
                    Math.Max(worldBox.min_pos.data1, worldBox.max_pos.data1),
                    Math.Max(worldBox.min_pos.data2, worldBox.max_pos.data2),
                    Math.Max(worldBox.min_pos.data3, worldBox.max_pos.data3));
            }
            catch
            {
                return true;
            }

            if (!fragmentBounds.IsValid)
            {
                return true;
            }

            var tolerance = ComputeInstanceBoundsTolerance(candidateBounds, fragmentBounds);
            // Each side is widened by the tolerance, so boxes up to twice the tolerance apart
            // still overlap. Example in millimetres with tolerance 1 and a candidate ending at x =
            // 100: a fragment starting at 101.5 is kept (101 >= 100.5), while one starting at
            // 102.5 is rejected.
            var overlaps =
                candidateBounds.MinX - tolerance <= fragmentBounds.MaxX + tolerance &&
                candidateBounds.MaxX + tolerance >= fragmentBounds.MinX - tolerance &&
                candidateBounds.MinY - tolerance <= fragmentBounds.MaxY + tolerance &&
                candidateBounds.MaxY + tolerance >= fragmentBounds.MinY - tolerance &&
                candidateBounds.MinZ - tolerance <= fragmentBounds.MaxZ + tolerance &&
                candidateBounds.MaxZ + tolerance >= fragmentBounds.MinZ - tolerance;

            reason = overlaps
                ? "fragment-world-bounds-overlap"
                : "fragment-world-bounds-outside-candidate";
            return overlaps;
        }

        /// <summary>
        /// Returns one percent of the larger box diagonal, clamped between 0.25 mm and 5 mm
        /// expressed in document units. In a millimetre document, diagonal 10 gives 0.1, raised to
        /// 0.25; diagonal 200 gives 2; diagonal 1000 gives 10, cut to 5. A unit factor that is zero
        /// or negative counts as millimetres.
        /// </summary>
        private double ComputeInstanceBoundsTolerance(
            AxisAlignedBounds candidateBounds,
            AxisAlignedBounds fragmentBounds)
        {
            var unitToMm = _linearUnits.DocumentUnitToMillimeters > 0
                ? _linearUnits.DocumentUnitToMillimeters
                : 1.0;
            // These are in document units, because bounds are compared before scaling to
            // millimetres. For example, in metres (1000 mm per unit) the range is 0.00025 to 0.005.
            var minimumTolerance = 0.25 / unitToMm;
            var maximumTolerance = 5.0 / unitToMm;
            var diagonal = Math.Max(candidateBounds.DiagonalLength, fragmentBounds.DiagonalLength);
            return Math.Min(
                Math.Max(diagonal * 0.01d, minimumTolerance),
                maximumTolerance);
        }

        /// <summary>
        /// Counts and logs one rejected occurrence path. The path item is resolved only to report
        /// whether it is the same logical item as the candidate; a failure there just reports
        /// false.
        /// </summary>
        private void LogRejectedAlternateInstance(
            IfcSelectionItem selection,
            ModelItem candidate,
            IfcPathContext candidatePath,
            string reason,
            IfcExporterLog logger)
        {
            _instanceStats.RejectedAlternateInstancePaths++;
            ModelItem? resolvedPathItem = null;
            try
            {
                resolvedPathItem = ComApiBridge.ToModelItem(candidatePath.Path);
            }
            catch
            {
            }

            logger.Info(
                $"REJECTED ALTERNATE INSTANCE SelectedPath='{DescribeSelectedPaths(selection.RootPaths)}' " +
                $"CandidatePath='{DescribePath(candidatePath)}' " +
                $"CandidateName='{IfcSelectionUtilities.GetPreferredName(candidate)}' " +
                $"LogicalIdentitySame={HaveSameLogicalIdentity(candidate, resolvedPathItem)} " +
                $"PathMatch=False " +
                $"Reason='{reason}'");
        }

        /// <summary>
        /// True when the two items are equal, or when the candidate has a non-empty InstanceGuid
        /// equal to the path item's. A null on either side or any exception gives false. An empty
        /// guid never matches, so two items without guids are the same only if Equals says so.
        /// </summary>
        private static bool HaveSameLogicalIdentity(ModelItem candidate, ModelItem? pathItem)
        {
            if (candidate == null || pathItem == null)
            {
                return false;
            }

            try
            {
                if (candidate.Equals(pathItem))
                {
                    return true;
                }

                return candidate.InstanceGuid != Guid.Empty &&
                       candidate.InstanceGuid == pathItem.InstanceGuid;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins every captured root path with " || " for the log. A missing or empty list prints
        /// "(unavailable)".
        /// </summary>
        private static string DescribeSelectedPaths(IReadOnlyList<IfcPathContext>? paths)
        {
            if (paths == null || paths.Count == 0)
            {
                return "(unavailable)";
            }

            return string.Join(" || ", paths.Select(DescribePath));
        }

        private static string DescribePath(IfcPathContext? path)
        {
            if (path == null)
            {
                return "(unavailable)";
            }

            var text = IfcSelectionUtilities.BuildPathContextIdentity(path);
            return string.IsNullOrWhiteSpace(text) ? "(unavailable)" : text;
        }

        /// <summary>
        /// Asks the fragment for primitives twice. The first pass requests per-vertex colour; if it
        /// throws or yields no indices, a second pass requests no vertex properties into a fresh
        /// collector, so nothing from the first pass is mixed in. failure holds the first exception
        /// seen and stays null when both passes simply produced nothing. If the second pass
        /// succeeds after the first threw, the method returns true with failure still set, and the
        /// caller ignores it.
        /// </summary>
        private bool TryCollectFragmentMeshPrimitives(
            InwOaFragment3 fragment,
            out PrimitiveCollector collector,
            out Exception? failure)
        {
            collector = new PrimitiveCollector();
            failure = null;

            try
            {
                fragment.GenerateSimplePrimitives(nwEVertexProperty.eCOLOR, collector);
                if (collector.Indices.Count > 0)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            collector = new PrimitiveCollector();
            try
            {
                fragment.GenerateSimplePrimitives(nwEVertexProperty.eNONE, collector);
                return collector.Indices.Count > 0;
            }
            catch (Exception ex)
            {
                if (failure == null)
                {
                    failure = ex;
                }
                return false;
            }
        }

        /// <summary>
        /// Every failure counts once as an extraction failure, and access-denied failures also
        /// count separately. Export uses the two counters only to pick its error when no payloads
        /// were produced.
        /// </summary>
        private void TrackGeometryExtractionFailure(Exception ex)
        {
            _geometryExtractionFailureCount++;
            if (IsAccessDenied(ex))
            {
                _geometryAccessDeniedCount++;
            }
        }

        /// <summary>
        /// Any one of three tests is enough: the exception type, its HResult, or the words "Access
        /// is denied" anywhere in the message, ignoring case.
        /// </summary>
        private static bool IsAccessDenied(Exception ex)
        {
            return ex is UnauthorizedAccessException ||
                   ex.HResult == unchecked((int)0x80070005) ||
                   (ex.Message?.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        /// <summary>
        /// Always returns a new mesh, which has no triangles when the collector is empty;
        /// CollectFragmentMeshes drops such meshes.
        /// </summary>
        private DMesh3 CreateSubMesh(
            PrimitiveCollector collector,
            InwOaFragment3 fragment,
            InwOaPath3 path,
            ModelItem candidate,
            ModelItem? pathItem,
            IfcExporterLog logger)
        {
            var mesh = new DMesh3(true, false, false, false);
            AppendCollectorToMesh(mesh, collector, fragment, path, candidate, pathItem, logger);
            return mesh;
        }

        /// <summary>
        /// Appends the collector's vertices, each moved to world space by the best-fitting matrix,
        /// scaled from document units to millimetres and shifted by the export origin. The
        /// triangles are then appended, with indices taken three at a time and offset by the vertex
        /// count the destination had before this call. Example with metres (1000 mm per unit):
        /// world vertex (1.2, 0, 3) becomes (1200, 0, 3000) mm before the origin is subtracted.
        /// </summary>
        private void AppendCollectorToMesh(
            DMesh3 destination,
            PrimitiveCollector collector,
            InwOaFragment3 fragment,
            InwOaPath3 path,
            ModelItem candidate,
            ModelItem? pathItem,
            IfcExporterLog logger)
        {
            if (collector.Vertices.Count == 0 || collector.Indices.Count == 0)
            {
                return;
            }

            var baseVertex = destination.VertexCount;
            // The matrix is resolved separately for each fragment, so fragments of one path can
            // end up with different transforms.
            var fragmentWorldMatrix = ResolveFragmentWorldMatrix(collector, fragment, path, candidate, pathItem, logger);

            foreach (var vertex in collector.Vertices)
            {
                var worldVertex = TransformPoint(fragmentWorldMatrix, vertex[0], vertex[1], vertex[2]);
                var x = worldVertex[0] * _linearUnits.DocumentUnitToMillimeters;
                var y = worldVertex[1] * _linearUnits.DocumentUnitToMillimeters;
                var z = worldVertex[2] * _linearUnits.DocumentUnitToMillimeters;
                // The first vertex exported in the whole run becomes the shared origin, unless an
                // appended file's recorded origin was read first, and is subtracted from every
                // later vertex. This keeps all items in the same relative positions. The origin is
                // not reset between exports on the same service instance.
                if (!_settings.PreserveModelCoordinates)
                {
                    if (_exportOriginMm.Length == 0)
                    {
                        _exportOriginMm = new[] { x, y, z };
                    }

                    x -= _exportOriginMm[0];
                    y -= _exportOriginMm[1];
                    z -= _exportOriginMm[2];
                }
                destination.AppendVertex(new Vector3d(x, y, z));
            }

            for (var i = 0; i < collector.Indices.Count; i += 3)
            {
                destination.AppendTriangle(
                    baseVertex + collector.Indices[i],
                    baseVertex + collector.Indices[i + 1],
                    baseVertex + collector.Indices[i + 2],
                    -1);
            }
        }

        /// <summary>
        /// Copies the 16 matrix values, read at array indices 1 through 16, into a zero-based array
        /// in the same order; a null transform gives the identity. The values are used as they are
        /// in the column-major layout that TransformPoint and MultiplyMatrices read, with the
        /// translation in elements 12 to 14.
        /// </summary>
        private static double[] BuildMatrix(InwLTransform3f? transform)
        {
            if (transform == null)
            {
                return CreateIdentityMatrix();
            }

            var array = (Array)transform.Matrix;
            var matrix = new double[16];
            for (var i = 0; i < matrix.Length; i++)
            {
                matrix[i] = Convert.ToDouble(array.GetValue(i + 1), CultureInfo.InvariantCulture);
            }

            return matrix;
        }

        /// <summary>
        /// Lays out the managed transform in the same column-major order. Each of the first three
        /// groups of four holds one column of the linear part followed by 0, and the last group
        /// holds the translation followed by 1. Null gives the identity.
        /// </summary>
        private static double[] BuildMatrix(Transform3D? transform)
        {
            if (transform == null)
            {
                return CreateIdentityMatrix();
            }

            var linear = transform.Linear;
            var translation = transform.Translation;
            return new double[]
            {
                linear.Get(0, 0), linear.Get(1, 0), linear.Get(2, 0), 0.0,
                linear.Get(0, 1), linear.Get(1, 1), linear.Get(2, 1), 0.0,
                linear.Get(0, 2), linear.Get(1, 2), linear.Get(2, 2), 0.0,
                translation.X, translation.Y, translation.Z, 1.0
            };
        }

        /// <summary>
        /// Returns a new array on each call, so a caller can keep or change it without affecting
        /// any other.
        /// </summary>
        private static double[] CreateIdentityMatrix()
        {
            return new[]
            {
                1.0, 0.0, 0.0, 0.0,
                0.0, 1.0, 0.0, 0.0,
                0.0, 0.0, 1.0, 0.0,
                0.0, 0.0, 0.0, 1.0
            };
        }

        /// <summary>
        /// Picks the matrix that best maps the collector's local vertices onto the reference bounds
        /// of the path item or the candidate, using the lowest ComputeBoundsError. Without
        /// reference bounds, or when anything throws while choosing, the fragment's local-to-world
        /// matrix is used. If that matrix can't even be read, the identity is returned and the
        /// vertices stay in local coordinates.
        /// </summary>
        private double[] ResolveFragmentWorldMatrix(
            PrimitiveCollector collector,
            InwOaFragment3 fragment,
            InwOaPath3 path,
            ModelItem candidate,
            ModelItem? pathItem,
            IfcExporterLog logger)
        {
            double[] fragmentMatrix;
            try
            {
                fragmentMatrix = BuildMatrix(fragment.GetLocalToWorldMatrix());
            }
            catch (Exception ex)
            {
                logger.Warn(
                    $"Unable to read fragment local-to-world matrix for '{DescribeTransformOwner(pathItem ?? candidate)}': " +
                    $"{ex.GetType().Name}: {ex.Message}. Falling back to identity transform.");
                return CreateIdentityMatrix();
            }

            try
            {
                if (!TryGetReferenceBounds(pathItem, candidate, out var referenceBounds))
                {
                    return fragmentMatrix;
                }

                var candidates = new List<MatrixCandidate>();
                // The fragment matrix is listed first, so it wins any tie. Each distinct item
                // offers up to five managed matrices, and each adds three candidates, so two items
                // give up to 31 candidates.
                AddMatrixCandidate(candidates, "fragment.localToWorld", fragmentMatrix);

                // The managed candidates come from a lazy iterator. An exception while reading an
                // item's transform surfaces during this loop and is caught below, which falls back
                // to the fragment matrix.
                foreach (var candidateTransform in GetManagedTransformCandidates(candidate, pathItem))
                {
                    AddMatrixCandidate(candidates, candidateTransform.Source, candidateTransform.Matrix);
                    AddMatrixCandidate(candidates, candidateTransform.Source + " * fragment.localToWorld", MultiplyMatrices(candidateTransform.Matrix, fragmentMatrix));
                    AddMatrixCandidate(candidates, "fragment.localToWorld * " + candidateTransform.Source, MultiplyMatrices(fragmentMatrix, candidateTransform.Matrix));
                }

                // If no candidate gives valid bounds, the fragment matrix is returned and the
                // logged error is infinity.
                var bestCandidate = new MatrixCandidate(fragmentMatrix, "fragment.localToWorld");
                var bestError = double.PositiveInfinity;
                foreach (var candidateMatrix in candidates)
                {
                    if (!TryComputeTransformedBounds(collector, candidateMatrix.Matrix, out var transformedBounds))
                    {
                        continue;
                    }

                    var error = ComputeBoundsError(transformedBounds, referenceBounds);
                    if (error < bestError)
                    {
                        bestCandidate = candidateMatrix;
                        bestError = error;
                    }
                }

                logger.Info(
                    $"Resolved geometry transform for '{DescribeTransformOwner(pathItem ?? candidate)}': " +
                    $"source='{bestCandidate.Source}', boundsError={bestError.ToString("G6", CultureInfo.InvariantCulture)}.");
                return bestCandidate.Matrix;
            }
            catch (Exception ex)
            {
                logger.Warn(
                    $"Unable to resolve managed transform candidates for '{DescribeTransformOwner(pathItem ?? candidate)}': " +
                    $"{ex.GetType().Name}: {ex.Message}. Falling back to fragment local-to-world.");
                return fragmentMatrix;
            }
        }

        /// <summary>
        /// Yields the path item's matrices first, then the candidate's unless it is the very same
        /// object. Two distinct objects for the same item are both listed.
        /// </summary>
        private static IEnumerable<NamedMatrix> GetManagedTransformCandidates(ModelItem? candidate, ModelItem? pathItem)
        {
            foreach (var matrix in GetManagedTransformCandidatesCore("path", pathItem))
            {
                yield return matrix;
            }

            if (!ReferenceEquals(pathItem, candidate))
            {
                foreach (var matrix in GetManagedTransformCandidatesCore("candidate", candidate))
                {
                    yield return matrix;
                }
            }
        }

        /// <summary>
        /// Yields, under the given prefix, the item's own transform, then the active, original and
        /// permanent transforms of its first geometry if there is one, then its model's transform.
        /// A failure to find the geometry or the model just leaves those entries out. Errors from
        /// reading Transform or the geometry transforms reach the caller that enumerates.
        /// </summary>
        private static IEnumerable<NamedMatrix> GetManagedTransformCandidatesCore(string prefix, ModelItem? item)
        {
            if (item == null)
            {
                yield break;
            }

            yield return new NamedMatrix(prefix + ".transform", BuildMatrix(item.Transform));

            ModelGeometry? geometry = null;
            try
            {
                geometry = item.FindFirstGeometry();
            }
            catch
            {
            }

            if (geometry != null)
            {
                yield return new NamedMatrix(prefix + ".geometry.activeTransform", BuildMatrix(geometry.ActiveTransform));
                yield return new NamedMatrix(prefix + ".geometry.originalTransform", BuildMatrix(geometry.OriginalTransform));
                yield return new NamedMatrix(prefix + ".geometry.permanentTransform", BuildMatrix(geometry.PermanentTransform));
            }

            Model? model = null;
            try
            {
                model = item.Model;
            }
            catch
            {
            }

            if (model != null)
            {
                yield return new NamedMatrix(prefix + ".model.transform", BuildMatrix(model.Transform));
            }
        }

        /// <summary>
        /// Ignores a null list, a null matrix, and any matrix whose length isn't 16.
        /// </summary>
        private static void AddMatrixCandidate(ICollection<MatrixCandidate> candidates, string source, double[]? matrix)
        {
            if (candidates == null || matrix == null || matrix.Length != 16)
            {
                return;
            }

            candidates.Add(new MatrixCandidate(matrix, source));
        }

        /// <summary>
        /// Names the item in logs by its display name, or by its instance guid when the name is
        /// blank.
        /// </summary>
        private static string DescribeTransformOwner(ModelItem? item)
        {
            if (item == null)
            {
                return "(unknown)";
            }

            return string.IsNullOrWhiteSpace(item.DisplayName)
                ? item.InstanceGuid.ToString("D")
                : item.DisplayName;
        }

        /// <summary>
        /// Prefers the path item's bounds and falls back to the candidate's.
        /// </summary>
        private static bool TryGetReferenceBounds(ModelItem? pathItem, ModelItem? candidate, out AxisAlignedBounds bounds)
        {
            return TryGetManagedBounds(pathItem, out bounds) ||
                   TryGetManagedBounds(candidate, out bounds);
        }

        /// <summary>
        /// Returns false for a null, empty or invalid box (NaN, infinite, or a minimum above a
        /// maximum). In the invalid case, bounds still holds those values.
        /// </summary>
        private static bool TryCreateBounds(BoundingBox3D? box, out AxisAlignedBounds bounds)
        {
            if (box == null || box.IsEmpty)
            {
                bounds = default;
                return false;
            }

            bounds = new AxisAlignedBounds(
                box.Min.X,
                box.Min.Y,
                box.Min.Z,
                box.Max.X,
                box.Max.Y,
                box.Max.Z);
            return bounds.IsValid;
        }

        /// <summary>
        /// Tries BoundingBox(true) first and then the parameterless overload, ignoring exceptions
        /// from either.
        /// </summary>
        private static bool TryGetManagedBounds(ModelItem? item, out AxisAlignedBounds bounds)
        {
            if (item == null)
            {
                bounds = default;
                return false;
            }

            try
            {
                if (TryCreateBounds(item.BoundingBox(true), out bounds))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (TryCreateBounds(item.BoundingBox(), out bounds))
                {
                    return true;
                }
            }
            catch
            {
            }

            bounds = default;
            return false;
        }

        /// <summary>
        /// Transforms every collected vertex with the matrix and takes the per-axis minimum and
        /// maximum, giving the box the fragment would have under that matrix. An empty collector
        /// gives false.
        /// </summary>
        private static bool TryComputeTransformedBounds(PrimitiveCollector collector, double[] matrix, out AxisAlignedBounds bounds)
        {
            if (collector.Vertices.Count == 0)
            {
                bounds = default;
                return false;
            }

            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var minZ = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            var maxZ = double.NegativeInfinity;

            foreach (var vertex in collector.Vertices)
            {
                var transformed = TransformPoint(matrix, vertex[0], vertex[1], vertex[2]);
                minX = Math.Min(minX, transformed[0]);
                minY = Math.Min(minY, transformed[1]);
                minZ = Math.Min(minZ, transformed[2]);
                maxX = Math.Max(maxX, transformed[0]);
                maxY = Math.Max(maxY, transformed[1]);
                maxZ = Math.Max(maxZ, transformed[2]);
            }

            bounds = new AxisAlignedBounds(minX, minY, minZ, maxX, maxY, maxZ);
            return bounds.IsValid;
        }

        /// <summary>
        /// Sums the absolute differences of the six min and max coordinates and divides by the
        /// reference diagonal, or by 1 when that diagonal is shorter. Example: reference box 0..10
        /// on every axis (diagonal ≈ 17.32) and a result shifted by 2 on x differ by 2 in MinX and
        /// 2 in MaxX, giving 4 / 17.32 ≈ 0.23. A perfect fit gives 0.
        /// </summary>
        private static double ComputeBoundsError(AxisAlignedBounds left, AxisAlignedBounds right)
        {
            var coordinateError =
                Math.Abs(left.MinX - right.MinX) +
                Math.Abs(left.MinY - right.MinY) +
                Math.Abs(left.MinZ - right.MinZ) +
                Math.Abs(left.MaxX - right.MaxX) +
                Math.Abs(left.MaxY - right.MaxY) +
                Math.Abs(left.MaxZ - right.MaxZ);
            var diagonal = Math.Max(right.DiagonalLength, 1.0);
            return coordinateError / diagonal;
        }

        /// <summary>
        /// Computes the standard 4×4 product in column-major storage, with element (row, column) at
        /// column * 4 + row. The result applies right first and left second, so "source *
        /// fragment.localToWorld" moves local vertices by the fragment matrix and then by the
        /// managed transform.
        /// </summary>
        private static double[] MultiplyMatrices(double[] left, double[] right)
        {
            var result = new double[16];
            for (var row = 0; row < 4; row++)
            {
                for (var column = 0; column < 4; column++)
                {
                    double value = 0.0;
                    for (var index = 0; index < 4; index++)
                    {
                        value += left[index * 4 + row] * right[column * 4 + index];
                    }

                    result[column * 4 + row] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Multiplies (x, y, z, 1) by the column-major matrix and returns x, y and z, dropping w
        /// without a perspective divide. Example: an identity linear part with (10, 20, 30) in
        /// elements 12 to 14 maps (1, 2, 3) to (11, 22, 33).
        /// </summary>
        private static double[] TransformPoint(double[] matrix, float x, float y, float z)
        {
            var output = new double[4];
            for (var row = 0; row < 4; row++)
            {
                output[row] =
                    matrix[0 * 4 + row] * x +
                    matrix[1 * 4 + row] * y +
                    matrix[2 * 4 + row] * z +
                    matrix[3 * 4 + row];
            }

            return new[] { output[0], output[1], output[2] };
        }

        /// <summary>
        /// Scans every property whose lower-cased name contains "transp" or "opacity" but not
        /// "fade", parses its display value, and keeps the highest resulting IFC transparency; on a
        /// tie the later property wins. Only the text after the first colon is parsed, and a
        /// trailing percent sign divides by 100. Opacity is inverted: "Opacity: 80%" gives 0.8,
        /// then 1 - 0.8 = 0.2. With no parsable match, the opaque default is returned.
        /// </summary>
        private static TransparencyInfo ExtractTransparencyInfo(Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> navisProps)
        {
            var best = TransparencyInfo.Default;

            foreach (var category in navisProps)
            {
                foreach (var prop in category.Value)
                {
                    var propertyName = prop.Key.ToLowerInvariant();
                    if (!propertyName.Contains("transp") && !propertyName.Contains("opacity"))
                    {
                        continue;
                    }

                    if (propertyName.Contains("fade"))
                    {
                        continue;
                    }

                    var valueText = prop.Value?.DisplayValue?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(valueText))
                    {
                        continue;
                    }

                    // A value without a percent sign is read as a fraction, so "50" clamps to 1
                    // while "50%" gives 0.5.
                    var numericText = valueText.Contains(":")
                        ? valueText.Substring(valueText.IndexOf(':') + 1).Trim()
                        : valueText;
                    var hadPercentSign = numericText.EndsWith("%", StringComparison.Ordinal);
                    numericText = numericText.TrimEnd('%').Trim();

                    // The invariant culture is tried first and the current culture second, so
                    // "0,5" still parses under a culture that uses a decimal comma.
                    if (!double.TryParse(numericText, NumberStyles.Float, CultureInfo.InvariantCulture, out var navisValue) &&
                        !double.TryParse(numericText, NumberStyles.Float, CultureInfo.CurrentCulture, out navisValue))
                    {
                        continue;
                    }

                    if (hadPercentSign)
                    {
                        navisValue /= 100.0;
                    }

                    // Negative values are skipped; values above 1 survive here and are clamped to
                    // 1 below.
                    if (navisValue < 0 || double.IsNaN(navisValue) || double.IsInfinity(navisValue))
                    {
                        continue;
                    }

                    var interpretation = propertyName.Contains("opacity")
                        ? "Navis opacity converted to IFC transparency"
                        : "Navis transparency used directly as IFC transparency";
                    var ifcTransparency = propertyName.Contains("opacity")
                        ? 1.0 - navisValue
                        : navisValue;
                    ifcTransparency = Clamp01(ifcTransparency);

                    // A lower value never replaces the best so far. An equal value does replace
                    // it, so even a 0 replaces the default's source text.
                    if (ifcTransparency < best.IfcTransparency)
                    {
                        continue;
                    }

                    best = new TransparencyInfo(
                        ifcTransparency,
                        valueText,
                        interpretation,
                        category.Key + "." + prop.Key);
                }
            }

            return best;
        }

        /// <summary>
        /// Looks for a usable colour in a fixed order: the start item's first geometry colour, a
        /// colour that NavisColorScanner finds in the merged properties, the first ancestor whose
        /// geometry has a usable colour, and finally a neutral gray of 190 per channel (≈ 0.74510
        /// once normalized). A colour is usable only if some channel exceeds 0.0001, so black is
        /// passed over at every step. Each choice is logged with its raw and normalized values.
        /// </summary>
        private static ColorInfo ResolveFallbackColor(
            ModelItem? startItem,
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> navisProps,
            IfcExporterLog logger)
        {
            var geometry = startItem.FindFirstGeometry();
            if (geometry != null && TryNormalizeGeometryColor(geometry, out var geometryColor) && IsReliableColor(geometryColor))
            {
                logger.Info(
                    $"Fallback color source for '{startItem.DisplayName}': {geometryColor.Source}, " +
                    $"Navis RGB=({geometryColor.RawRed:G6},{geometryColor.RawGreen:G6},{geometryColor.RawBlue:G6}), " +
                    $"IFC RGB=({geometryColor.Red:F5},{geometryColor.Green:F5},{geometryColor.Blue:F5})");
                return geometryColor;
            }

            if (NavisColorScanner.TryFindRGBInNavisProps(ToDisplayValueDictionary(navisProps), out var propertyRed, out var propertyGreen, out var propertyBlue))
            {
                var propertyColor = CreateColorInfo(propertyRed, propertyGreen, propertyBlue, "Model item appearance or permanent material color");
                if (IsReliableColor(propertyColor))
                {
                    logger.Info(
                        $"Fallback color source for '{startItem.DisplayName}': {propertyColor.Source}, " +
                        $"Navis RGB=({propertyColor.RawRed:G6},{propertyColor.RawGreen:G6},{propertyColor.RawBlue:G6}), " +
                        $"IFC RGB=({propertyColor.Red:F5},{propertyColor.Green:F5},{propertyColor.Blue:F5})");
                    return propertyColor;
                }
            }

            // Walks every ancestor up to the root, but checks only each ancestor's geometry
            // colour, never its properties.
            var current = startItem.Parent;
            while (current != null)
            {
                var parentGeometry = current.FindFirstGeometry();
                if (parentGeometry != null && TryNormalizeGeometryColor(parentGeometry, out var parentColor) && IsReliableColor(parentColor))
                {
                    parentColor = parentColor.WithSource("Parent model-item color");
                    logger.Info(
                        $"Fallback color source for '{startItem.DisplayName}': {parentColor.Source}, " +
                        $"Navis RGB=({parentColor.RawRed:G6},{parentColor.RawGreen:G6},{parentColor.RawBlue:G6}), " +
                        $"IFC RGB=({parentColor.Red:F5},{parentColor.Green:F5},{parentColor.Blue:F5})");
                    return parentColor;
                }

                current = current.Parent;
            }

            var neutral = CreateColorInfo(190f, 190f, 190f, "Neutral light-gray fallback color");
            logger.Info(
                $"Fallback color source for '{startItem.DisplayName}': {neutral.Source}, " +
                $"Navis RGB=({neutral.RawRed:G6},{neutral.RawGreen:G6},{neutral.RawBlue:G6}), " +
                $"IFC RGB=({neutral.Red:F5},{neutral.Green:F5},{neutral.Blue:F5})");
            return neutral;
        }

        /// <summary>
        /// Reads the geometry's active colour and normalizes it. Returns false only for null
        /// geometry or when reading throws; black still returns true and is rejected by the caller.
        /// </summary>
        private static bool TryNormalizeGeometryColor(ModelGeometry geometry, out ColorInfo color)
        {
            color = default;
            if (geometry == null)
            {
                return false;
            }

            try
            {
                var activeColor = geometry.ActiveColor;
                color = CreateColorInfo(
                    (float)activeColor.R,
                    (float)activeColor.G,
                    (float)activeColor.B,
                    "Fragment appearance color");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flattens each property record to its display text, with an empty string for a null
        /// record, in the shape the colour scanner takes.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ToDisplayValueDictionary(
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> navisProps)
        {
            var display = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var category in navisProps)
            {
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in category.Value)
                {
                    values[property.Key] = property.Value?.DisplayValue ?? string.Empty;
                }
                display[category.Key] = values;
            }

            return display;
        }

        /// <summary>
        /// Clears the active view's clipping planes and returns a scope that restores the saved
        /// planes when disposed. Returns null, which the using statement accepts, when there is no
        /// active view, the planes can't be read, none are set, or clearing fails; nothing is
        /// restored in those cases. SetClippingPlanes is called only when TrySetClippingPlanes
        /// returns false.
        /// </summary>
        private IDisposable? SuspendActiveViewClipping(IfcExporterLog logger)
        {
            var document = NavisworksApplication.ActiveDocument;
            var activeView = document?.ActiveView;
            if (activeView == null)
            {
                return null;
            }

            string clippingJson;
            try
            {
                clippingJson = activeView.GetClippingPlanes() ?? string.Empty;
            }
            catch (Exception ex)
            {
                logger.Warn($"Unable to read active view clipping before IFC export: {ex.GetType().Name}: {ex.Message}");
                return null;
            }

            if (string.IsNullOrWhiteSpace(clippingJson))
            {
                return null;
            }

            try
            {
                if (!activeView.TrySetClippingPlanes(string.Empty))
                {
                    activeView.SetClippingPlanes(string.Empty);
                }

                logger.Info("Temporarily disabled active view clipping so the IFC exporter captures full model geometry.");
                return new ActiveViewClippingScope(activeView, clippingJson, logger);
            }
            catch (Exception ex)
            {
                logger.Warn($"Unable to disable active view clipping before IFC export: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Keeps the raw channel values next to the normalized ones, but only the normalized values
        /// reach the IFC; the raw values are used in log lines.
        /// </summary>
        private static ColorInfo CreateColorInfo(float rawRed, float rawGreen, float rawBlue, string source)
        {
            return new ColorInfo(
                NormalizeColorComponent(rawRed),
                NormalizeColorComponent(rawGreen),
                NormalizeColorComponent(rawBlue),
                rawRed,
                rawGreen,
                rawBlue,
                source);
        }

        private static bool IsReliableColor(ColorInfo color)
        {
            return IsReliableColor(color.Red, color.Green, color.Blue);
        }

        /// <summary>
        /// Any channel above 0.0001 makes the colour reliable; exact black (0, 0, 0) is treated as
        /// missing.
        /// </summary>
        private static bool IsReliableColor(double red, double green, double blue)
        {
            return red > 0.0001 || green > 0.0001 || blue > 0.0001;
        }

        /// <summary>
        /// Maps one channel to the 0–1 range. NaN or infinity becomes the 190/255 gray. Values
        /// above 1 and up to 255 are read as 8-bit and divided by 255, and the result is then
        /// clamped. So 1.0 stays 1.0, 2 becomes 0.00784, 300 clamps to 1, and -0.5 clamps to 0.
        /// </summary>
        private static double NormalizeColorComponent(float value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0.7450980392156863;
            }

            var normalized = (double)value;
            if (normalized > 1.0 && normalized <= 255.0)
            {
                normalized /= 255.0;
            }

            return Clamp01(normalized);
        }

        /// <summary>
        /// NaN and infinities give 0 here, unlike NormalizeColorComponent, which maps them to gray.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0;
            }

            if (value < 0)
            {
                return 0;
            }

            if (value > 1)
            {
                return 1;
            }

            return value;
        }

        /// <summary>
        /// Returns the project for a blank key. Otherwise it reuses a container from this run, then
        /// a proxy already in the file whose GlobalId is the hash of the key. Only then does it
        /// create a proxy named after the key's last '/' segment, aggregated under the project; for
        /// example "Site/Level 1" gives "Level 1". The new container's id comes from
        /// CreateUniqueStableKey, so it is registered in usedGlobalIds.
        /// </summary>
        private static IfcObjectDefinition ResolveParentObject(
            IfcStore model,
            IfcProject project,
            IDictionary<string, IfcObjectDefinition> containers,
            string parentKey,
            ISet<string> usedGlobalIds)
        {
            if (string.IsNullOrWhiteSpace(parentKey))
            {
                return project;
            }

            if (containers.TryGetValue(parentKey, out var existing))
            {
                return existing;
            }

            var globalId = CreateStableGlobalId(parentKey);
            var existingContainer = model.Instances.OfType<IfcBuildingElementProxy>()
                .FirstOrDefault(proxy => string.Equals(GetGlobalId(proxy), globalId, StringComparison.OrdinalIgnoreCase));
            if (existingContainer != null)
            {
                containers[parentKey] = existingContainer;
                return existingContainer;
            }

            var container = model.Instances.New<IfcBuildingElementProxy>();
            var stableKey = CreateUniqueStableKey(parentKey, usedGlobalIds);
            container.GlobalId = CreateStableGlobalId(stableKey);
            container.Name = new IfcLabel(parentKey.Split('/').LastOrDefault() ?? "Selected Item");

            var aggregate = model.Instances.New<IfcRelAggregates>();
            aggregate.GlobalId = CreateStableGlobalId(stableKey + "|aggregate");
            aggregate.RelatingObject = project;
            aggregate.RelatedObjects.Add(container);

            containers[parentKey] = container;
            return container;
        }

        /// <summary>
        /// Keeps the first project of an existing model. A new project's GlobalId hashes "project|"
        /// plus the full output path, so it repeats for the same path. Its name is the file name
        /// without extension, so "exports\Plant.ifc" gives "Plant".
        /// </summary>
        private static IfcProject GetOrCreateProject(IfcStore model, string ifcPath)
        {
            var project = model.Instances.OfType<IfcProject>().FirstOrDefault();
            if (project != null)
            {
                return project;
            }

            project = model.Instances.New<IfcProject>();
            project.GlobalId = CreateStableGlobalId("project|" + ifcPath);
            project.Name = System.IO.Path.GetFileNameWithoutExtension(ifcPath);
            project.Initialize(Xbim.Common.ProjectUnits.SIUnitsUK);
            return project;
        }

        /// <summary>
        /// Sets the project length unit from the Navisworks display unit and returns millimetres
        /// per IFC unit. Metric units become SI metres with a prefix; miles, yards, feet and inches
        /// use xBIM conversion units; mils and microinches get custom conversion units. Any other
        /// unit, and any error, falls back to millimetres. With no unit assignment, nothing is set
        /// and 1 is returned.
        /// </summary>
        private double ConfigureProjectLengthUnits(IfcProject project, IfcExporterLog logger)
        {
            if (project.UnitsInContext == null)
            {
                return 1.0;
            }

            var resolvedDisplayUnit = _linearUnits.DisplayUnitDisplayName;
            var navisDisplayUnit = _linearUnits.DisplayUnit;
            try
            {
                switch (navisDisplayUnit)
                {
                    case Units.Kilometers:
                        project.UnitsInContext.SetOrChangeSiUnit(Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, Xbim.Ifc4.Interfaces.IfcSIUnitName.METRE, Xbim.Ifc4.Interfaces.IfcSIPrefix.KILO);
                        break;
                    case Units.Meters:
                        project.UnitsInContext.SetOrChangeSiUnit(Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, Xbim.Ifc4.Interfaces.IfcSIUnitName.METRE, null);
                        break;
                    case Units.Centimeters:
                        project.UnitsInContext.SetOrChangeSiUnit(Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, Xbim.Ifc4.Interfaces.IfcSIUnitName.METRE, Xbim.Ifc4.Interfaces.IfcSIPrefix.CENTI);
                        break;
                    case Units.Millimeters:
                        project.UnitsInContext.SetOrChangeSiUnit(Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, Xbim.Ifc4.Interfaces.IfcSIUnitName.METRE, Xbim.Ifc4.Interfaces.IfcSIPrefix.MILLI);
                        break;
                    case Units.Micrometers:
                        project.UnitsInContext.SetOrChangeSiUnit(Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, Xbim.Ifc4.Interfaces.IfcSIUnitName.METRE, Xbim.Ifc4.Interfaces.IfcSIPrefix.MICRO);
                        break;
                    case Units.Miles:
                        project.UnitsInContext.SetOrChangeConversionUnit(Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, ConversionBasedUnit.MILE);
                        break;
                    case Units.Yards:
                        project.UnitsInContext.SetOrChangeConversionUnit(Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, ConversionBasedUnit.YARD);
                        break;
                    case Units.Feet:
                        project.UnitsInContext.SetOrChangeConversionUnit(Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, ConversionBasedUnit.FOOT);
                        break;
                    case Units.Inches:
                        project.UnitsInContext.SetOrChangeConversionUnit(Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, ConversionBasedUnit.INCH);
                        break;
                    case Units.Mils:
                        // A mil is 0.0254 mm and a microinch is 0.0000254 mm, so each unit is
                        // defined as that fraction of the SI millimetre.
                        SetCustomConversionLengthUnit(
                            project,
                            "mil",
                            0.0254,
                            Xbim.Ifc4.Interfaces.IfcSIUnitName.METRE,
                            Xbim.Ifc4.Interfaces.IfcSIPrefix.MILLI);
                        break;
                    case Units.Microinches:
                        SetCustomConversionLengthUnit(
                            project,
                            "microinch",
                            0.00002540,
                            Xbim.Ifc4.Interfaces.IfcSIUnitName.METRE,
                            Xbim.Ifc4.Interfaces.IfcSIPrefix.MILLI);
                        break;
                    default:
                        project.UnitsInContext.SetOrChangeSiUnit(Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, Xbim.Ifc4.Interfaces.IfcSIUnitName.METRE, Xbim.Ifc4.Interfaces.IfcSIPrefix.MILLI);
                        resolvedDisplayUnit = "Millimeters";
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Unable to configure IFC project units for Navis display units '{_linearUnits.DisplayLabel}': {ex.GetType().Name}: {ex.Message}. Falling back to millimeters.");
                project.UnitsInContext.SetOrChangeSiUnit(Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT, Xbim.Ifc4.Interfaces.IfcSIUnitName.METRE, Xbim.Ifc4.Interfaces.IfcSIPrefix.MILLI);
                resolvedDisplayUnit = "Millimeters";
            }

            // resolvedDisplayUnit is the display unit's name unless a fallback set it to
            // "Millimeters"; the match ignores case and gives a factor of 1.
            var unitToMillimeters = string.Equals(resolvedDisplayUnit, "Millimeters", StringComparison.OrdinalIgnoreCase)
                ? 1.0
                : _linearUnits.DisplayUnitToMillimeters;
            // When the unit context has no positive factor, the factor is read back from the unit
            // just written; a kilometre SI unit, for example, gives 1,000,000.
            if (unitToMillimeters <= 0)
            {
                unitToMillimeters = ResolveProjectLengthUnitToMillimeters(project, logger);
            }

            logger.Info($"Configured IFC length units='{ResolveProjectLengthUnitName(project)}' from Navis display units='{_linearUnits.DisplayLabel}' using base unit='{resolvedDisplayUnit}' ({unitToMillimeters.ToString("G17", CultureInfo.InvariantCulture)} mm per IFC unit).");
            return unitToMillimeters;
        }

        /// <summary>
        /// Takes the factor from the project's first named length unit, then from a lookup of the
        /// unit's name, and otherwise assumes millimetres (1.0). Every path catches its exceptions,
        /// and a warning is logged whenever a fallback was needed.
        /// </summary>
        private double ResolveProjectLengthUnitToMillimeters(IfcProject project, IfcExporterLog logger)
        {
            try
            {
                var assignment = project.UnitsInContext;
                var lengthUnit = assignment
                    ?.Units
                    ?.OfType<IfcNamedUnit>()
                    .FirstOrDefault(unit => unit.UnitType == Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT);

                if (TryResolveIfcUnitToMillimeters(lengthUnit, out var resolvedFactor))
                {
                    return resolvedFactor;
                }

                var unitName = ResolveProjectLengthUnitName(project);
                if (UnitUtils.TryGetLinearToMillimeterFactor(unitName, out resolvedFactor))
                {
                    logger.Warn($"Resolved IFC length units using fallback name '{unitName}'.");
                    return resolvedFactor;
                }

                logger.Warn("Unable to resolve IFC project length units; assuming millimeters.");
                return 1.0;
            }
            catch (Exception ex)
            {
                logger.Warn($"Unable to read IFC project length units; assuming millimeters. {ex.GetType().Name}: {ex.Message}");
                return 1.0;
            }
        }

        /// <summary>
        /// Returns the assignment's length unit name, or "Millimeters" when the name is blank,
        /// missing or can't be read.
        /// </summary>
        private static string ResolveProjectLengthUnitName(IfcProject project)
        {
            try
            {
                var unitName = project.UnitsInContext?.LengthUnitName;
                return string.IsNullOrWhiteSpace(unitName) ? "Millimeters" : unitName;
            }
            catch
            {
                return "Millimeters";
            }
        }

        /// <summary>
        /// Replaces the project's length unit with a conversion-based unit. The first SI length
        /// unit and the first conversion-based length unit in the assignment are removed and
        /// deleted from the model, and a failed delete is ignored. The new unit's factor is
        /// millimetersPerUnit of the given SI base unit, with length exponent 1 and every other
        /// exponent 0.
        /// </summary>
        private static void SetCustomConversionLengthUnit(
            IfcProject project,
            string unitLabel,
            double millimetersPerUnit,
            Xbim.Ifc4.Interfaces.IfcSIUnitName baseSiUnitName,
            Xbim.Ifc4.Interfaces.IfcSIPrefix? baseSiUnitPrefix)
        {
            var assignment = project.UnitsInContext;
            if (assignment == null)
            {
                return;
            }

            var existingSiUnit = assignment.Units
                .OfType<IfcSIUnit>()
                .FirstOrDefault(unit => unit.UnitType == Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT);
            if (existingSiUnit != null)
            {
                assignment.Units.Remove(existingSiUnit);
                try
                {
                    project.Model.Delete(existingSiUnit);
                }
                catch
                {
                }
            }

            var existingConversion = assignment.Units
                .OfType<IfcConversionBasedUnit>()
                .FirstOrDefault(unit => unit.UnitType == Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT);
            if (existingConversion != null)
            {
                assignment.Units.Remove(existingConversion);
                try
                {
                    project.Model.Delete(existingConversion);
                }
                catch
                {
                }
            }

            assignment.Units.Add(project.Model.Instances.New<IfcConversionBasedUnit>(unit =>
            {
                unit.UnitType = Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT;
                unit.Name = new IfcLabel(unitLabel);
                unit.ConversionFactor = project.Model.Instances.New<IfcMeasureWithUnit>(measure =>
                {
                    measure.ValueComponent = new IfcLengthMeasure(millimetersPerUnit);
                    measure.UnitComponent = project.Model.Instances.New<IfcSIUnit>(siUnit =>
                    {
                        siUnit.UnitType = Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT;
                        siUnit.Name = baseSiUnitName;
                        siUnit.Prefix = baseSiUnitPrefix;
                    });
                });
                unit.Dimensions = project.Model.Instances.New<IfcDimensionalExponents>(dimensions =>
                {
                    dimensions.LengthExponent = 1;
                    dimensions.MassExponent = 0;
                    dimensions.TimeExponent = 0;
                    dimensions.ElectricCurrentExponent = 0;
                    dimensions.ThermodynamicTemperatureExponent = 0;
                    dimensions.AmountOfSubstanceExponent = 0;
                    dimensions.LuminousIntensityExponent = 0;
                });
            }));
        }

        /// <summary>
        /// Dispatches on the unit's type. SI units resolve by name and prefix, and conversion-based
        /// units by their factor. Other named units are looked up by full name, then by type name.
        /// Anything else is looked up by its text. Null gives false with 0.
        /// </summary>
        private static bool TryResolveIfcUnitToMillimeters(IfcUnit? unit, out double millimetersPerUnit)
        {
            millimetersPerUnit = 0;
            if (unit == null)
            {
                return false;
            }

            if (unit is IfcSIUnit siUnit)
            {
                return TryResolveSiUnitToMillimeters(siUnit, out millimetersPerUnit);
            }

            if (unit is IfcConversionBasedUnit conversionUnit)
            {
                return TryResolveConversionBasedUnitToMillimeters(conversionUnit, out millimetersPerUnit);
            }

            if (unit is IfcNamedUnit namedUnit)
            {
                if (UnitUtils.TryGetLinearToMillimeterFactor(namedUnit.FullName, out millimetersPerUnit))
                {
                    return true;
                }

                return UnitUtils.TryGetLinearToMillimeterFactor(namedUnit.GetType().Name, out millimetersPerUnit);
            }

            return UnitUtils.TryGetLinearToMillimeterFactor(unit.ToString(), out millimetersPerUnit);
        }

        /// <summary>
        /// Only length units resolve. A metre is 1000 mm times its prefix factor: CENTI gives 10,
        /// MILLI 1, MICRO 0.001 and KILO 1,000,000. Any other prefix, or none, counts as a plain
        /// metre. A non-metre SI name goes to the name lookup.
        /// </summary>
        private static bool TryResolveSiUnitToMillimeters(IfcSIUnit siUnit, out double millimetersPerUnit)
        {
            millimetersPerUnit = 0;
            if (siUnit.UnitType != Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT)
            {
                return false;
            }

            if (siUnit.Name != Xbim.Ifc4.Interfaces.IfcSIUnitName.METRE)
            {
                return UnitUtils.TryGetLinearToMillimeterFactor(siUnit.Name.ToString(), out millimetersPerUnit);
            }

            double prefixFactor = siUnit.Prefix switch
            {
                Xbim.Ifc4.Interfaces.IfcSIPrefix.KILO => 1000.0,
                Xbim.Ifc4.Interfaces.IfcSIPrefix.MILLI => 0.001,
                Xbim.Ifc4.Interfaces.IfcSIPrefix.CENTI => 0.01,
                Xbim.Ifc4.Interfaces.IfcSIPrefix.MICRO => 0.000001,
                _ => 1.0
            };

            millimetersPerUnit = 1000.0 * prefixFactor;
            return millimetersPerUnit > 0;
        }

        /// <summary>
        /// Multiplies the stored value by the base unit's factor, resolved recursively through
        /// TryResolveIfcUnitToMillimeters; for the custom mil unit that is 0.0254 × 1 = 0.0254 mm.
        /// If the factor is missing, can't be parsed or isn't positive, the unit's Name and then
        /// its FullName are looked up instead. Units that aren't length units give false.
        /// </summary>
        private static bool TryResolveConversionBasedUnitToMillimeters(
            IfcConversionBasedUnit conversionUnit,
            out double millimetersPerUnit)
        {
            millimetersPerUnit = 0;
            if (conversionUnit.UnitType != Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT)
            {
                return false;
            }

            var measureWithUnit = conversionUnit.ConversionFactor;
            if (measureWithUnit != null &&
                TryConvertIfcValueToDouble(measureWithUnit.ValueComponent, out var factor) &&
                TryResolveIfcUnitToMillimeters(measureWithUnit.UnitComponent, out var baseUnitToMillimeters))
            {
                millimetersPerUnit = factor * baseUnitToMillimeters;
                if (millimetersPerUnit > 0)
                {
                    return true;
                }
            }

            if (UnitUtils.TryGetLinearToMillimeterFactor(conversionUnit.Name.ToString(), out millimetersPerUnit))
            {
                return true;
            }

            return UnitUtils.TryGetLinearToMillimeterFactor(conversionUnit.FullName, out millimetersPerUnit);
        }

        /// <summary>
        /// Parses the value's text with the invariant culture first and the current culture second;
        /// null gives false.
        /// </summary>
        private static bool TryConvertIfcValueToDouble(IfcValue? value, out double result)
        {
            result = 0;
            if (value == null)
            {
                return false;
            }

            var text = value.ToString();
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                   || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        /// <summary>
        /// Adds a "Context" category under the source key "C8Context" with the selected parent's
        /// name and the item's preferred name. The item and parent paths and the source model name
        /// are added when the settings ask for them. In a combined payload the item is the
        /// selection root, so both names describe the root.
        /// </summary>
        private void AddContextProperties(IfcProductPayload payload, IfcSelectionItem selection, ModelItem candidate)
        {
            var contextProperties = new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Context"] = new Dictionary<string, NavisPropertyValueRecord>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Selected Parent Name"] = NavisPropertyValueRecord.FromText(selection.DisplayName),
                    ["Navisworks Item Name"] = NavisPropertyValueRecord.FromText(IfcSelectionUtilities.GetPreferredName(candidate))
                }
            };

            if (_settings.IncludeNavisItemPathAsProperties)
            {
                contextProperties["Context"]["Navisworks Item Path"] = NavisPropertyValueRecord.FromText(IfcSelectionUtilities.GetFullTreePath(candidate));
                contextProperties["Context"]["Selected Parent Path"] = NavisPropertyValueRecord.FromText(selection.RootFullPath);
            }

            if (_settings.IncludeSourceModelName && !string.IsNullOrWhiteSpace(selection.SourceModelName))
            {
                contextProperties["Context"]["Source Model"] = NavisPropertyValueRecord.FromText(selection.SourceModelName);
            }

            payload.PropertySources.Add(new PropertySource("C8Context", contextProperties));
        }

        /// <summary>
        /// Writes one IfcPropertySet per property source and relates it to the product. Set ids
        /// hash the stable key with the source key, so they repeat across exports. Set names come
        /// from the source key and get " (2)", " (3)" when repeated on the same product. A property
        /// is skipped when its name or value is blank or it is Element Context.Type. A set left
        /// empty is logged but not related or counted.
        /// </summary>
        private int AttachProperties(
            IfcStore model,
            IfcBuildingElementProxy product,
            IfcProductPayload payload,
            string stableKey,
            IfcExporterLog logger)
        {
            if (!_settings.ExportProperties)
            {
                return 0;
            }

            var attachedCount = 0;
            var usedPropertySetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var propertySource in payload.PropertySources)
            {
                var propertySet = model.Instances.New<IfcPropertySet>();
                propertySet.GlobalId = CreateStableGlobalId(stableKey + "|pset|" + propertySource.SourceKey);
                var propertySetName = CreateSourcePropertySetName(usedPropertySetNames, propertySource.SourceKey);
                propertySet.Name = new IfcLabel(propertySetName);
                var writtenCount = 0;
                var skippedCount = 0;
                var ordinal = 0;

                foreach (var categoryEntry in propertySource.Properties)
                {
                    foreach (var propertyEntry in categoryEntry.Value)
                    {
                        var rawPropertyName = propertyEntry.Key?.Trim() ?? string.Empty;
                        var displayName = BuildReadablePropertyName(categoryEntry.Key, rawPropertyName);
                        var valueRecord = propertyEntry.Value;
                        var rawValue = GetPropertyDisplayText(valueRecord).Trim();

                        if (string.IsNullOrWhiteSpace(displayName))
                        {
                            skippedCount++;
                            logger.Info(
                                $"Property skip: product='{payload.Name}', label={product.EntityLabel}, " +
                                $"pset='{propertySetName}', reason='Empty property name'.");
                            continue;
                        }

                        if (ShouldSkipProperty(categoryEntry.Key, rawPropertyName, rawValue, out var skipReason))
                        {
                            skippedCount++;
                            logger.Info(
                                $"Property skip: product='{payload.Name}', label={product.EntityLabel}, " +
                                $"pset='{propertySetName}', property='{displayName}', reason='{skipReason}'.");
                            continue;
                        }

                        var singleValue = model.Instances.New<IfcPropertySingleValue>();
                        // ordinal counts the properties written so far in this set and seeds the
                        // suffix of a clashing name.
                        singleValue.Name = new IfcIdentifier(CreateUniquePropertyName(propertySet, displayName, ordinal++));
                        singleValue.NominalValue = ConvertPropertyValue(valueRecord);
                        propertySet.HasProperties.Add(singleValue);
                        writtenCount++;
                    }
                }

                if (propertySet.HasProperties.Count == 0)
                {
                    logger.Info(
                        $"Property set skip: product='{payload.Name}', label={product.EntityLabel}, " +
                        $"pset='{propertySetName}', written=0, skipped={skippedCount}.");
                    continue;
                }

                // The relation's id uses "|relpset|", so it differs from the set's "|pset|" id for
                // the same source.
                var rel = model.Instances.New<IfcRelDefinesByProperties>();
                rel.GlobalId = CreateStableGlobalId(stableKey + "|relpset|" + propertySource.SourceKey);
                rel.RelatingPropertyDefinition = propertySet;
                rel.RelatedObjects.Add(product);
                attachedCount++;
                logger.Info(
                    $"Property set attached: product='{payload.Name}', label={product.EntityLabel}, " +
                    $"pset='{propertySetName}', written={writtenCount}, skipped={skippedCount}, " +
                    $"relationLabel={rel.EntityLabel}.");
            }

            logger.Info($"Attached {attachedCount} property sets to '{payload.Name}'.");
            return attachedCount;
        }

        /// <summary>
        /// Reopens the saved file read-only and logs counts of products, property relations, sets,
        /// values, representation items and styles. It also logs the distinct colours and
        /// transparencies and any products or items lacking properties or styles. Findings are only
        /// logged; an exception here, such as a failed reopen, reaches Export's catch block. The
        /// counts cover the whole file, so after an append they include earlier parts.
        /// </summary>
        private static void ValidateExportedIfc(string ifcPath, IfcExporterLog logger)
        {
            XbimInitializer.EnsureInitialized();
            using var validationModel = IfcStore.Open(ifcPath, accessMode: Xbim.IO.XbimDBAccess.Read);
            var products = validationModel.Instances.OfType<IfcBuildingElementProxy>().ToList();
            var relProps = validationModel.Instances.OfType<IfcRelDefinesByProperties>().ToList();
            var propertySets = validationModel.Instances.OfType<IfcPropertySet>().ToList();
            var propertyValues = validationModel.Instances.OfType<IfcPropertySingleValue>().ToList();
            var styledItems = validationModel.Instances.OfType<IfcStyledItem>().ToList();
            var representationItems = new List<IIfcRepresentationItem>();
            var productsMissingProperties = new List<string>();
            var itemsMissingStyles = new List<string>();
            var rgbValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var transparencyValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var product in products)
            {
                // A product counts as having properties when any property relation lists it; every
                // relation is searched for every product.
                if (!relProps.Any(rel => rel.RelatedObjects.OfType<IfcObjectDefinition>().Any(obj => obj.EntityLabel == product.EntityLabel)))
                {
                    productsMissingProperties.Add($"{product.EntityLabel}:{product.Name}");
                }

                foreach (var shapeRep in product.Representation?.Representations.OfType<IfcShapeRepresentation>() ?? Enumerable.Empty<IfcShapeRepresentation>())
                {
                    foreach (var item in shapeRep.Items.OfType<IIfcRepresentationItem>())
                    {
                        representationItems.Add(item);
                        var itemStyles = styledItems.Where(styledItem => styledItem.Item != null && styledItem.Item.EntityLabel == item.EntityLabel).ToList();
                        if (itemStyles.Count == 0)
                        {
                            itemsMissingStyles.Add($"{product.EntityLabel}:{product.Name}:item{item.EntityLabel}");
                            continue;
                        }

                        foreach (var styledItem in itemStyles)
                        {
                            // Styles are read both when attached directly as surface styles and
                            // when wrapped in a presentation style assignment.
                            foreach (var surfaceStyle in styledItem.Styles.OfType<IfcSurfaceStyle>())
                            {
                                foreach (var rendering in surfaceStyle.Styles.OfType<IfcSurfaceStyleRendering>())
                                {
                                    var color = rendering.SurfaceColour;
                                    if (color != null)
                                    {
                                        rgbValues.Add($"{color.Red:F5},{color.Green:F5},{color.Blue:F5}");
                                    }

                                    transparencyValues.Add(rendering.Transparency.HasValue
                                        ? ((double)rendering.Transparency.Value).ToString("F5", CultureInfo.InvariantCulture)
                                        : "null");
                                }
                            }

                            foreach (var assignment in styledItem.Styles.OfType<IfcPresentationStyleAssignment>())
                            {
                                foreach (var surfaceStyle in assignment.Styles.OfType<IfcSurfaceStyle>())
                                {
                                    foreach (var rendering in surfaceStyle.Styles.OfType<IfcSurfaceStyleRendering>())
                                    {
                                        var color = rendering.SurfaceColour;
                                        if (color != null)
                                        {
                                            rgbValues.Add($"{color.Red:F5},{color.Green:F5},{color.Blue:F5}");
                                        }

                                        transparencyValues.Add(rendering.Transparency.HasValue
                                            ? ((double)rendering.Transparency.Value).ToString("F5", CultureInfo.InvariantCulture)
                                            : "null");
                                    }
                                }
                            }
                        }
                    }
                }
            }

            logger.Info(
                $"xBIM validation summary: " +
                $"products={products.Count}, " +
                $"productsWithRepresentations={products.Count(p => p.Representation != null)}, " +
                $"productsWithRelDefinesByProperties={products.Count - productsMissingProperties.Count}, " +
                $"propertySets={propertySets.Count}, " +
                $"individualProperties={propertyValues.Count}, " +
                $"representationItems={representationItems.Count}, " +
                $"styledItems={styledItems.Count}, " +
                $"representationItemsWithStyle={representationItems.Count - itemsMissingStyles.Count}.");
            logger.Info($"xBIM validation RGB values: {(rgbValues.Count > 0 ? string.Join(" | ", rgbValues) : "none")}");
            logger.Info($"xBIM validation transparency values: {(transparencyValues.Count > 0 ? string.Join(" | ", transparencyValues) : "none")}");
            logger.Info($"xBIM validation products missing properties: {(productsMissingProperties.Count > 0 ? string.Join(" | ", productsMissingProperties) : "none")}");
            logger.Info($"xBIM validation geometry items missing styles: {(itemsMissingStyles.Count > 0 ? string.Join(" | ", itemsMissingStyles) : "none")}");
        }

        /// <summary>
        /// Returns the base name when no property in the set has it, ignoring case; otherwise adds
        /// a number that starts above ordinal, with a negative ordinal treated as 0. Example:
        /// ordinal 4 with "Width" present gives "Width (5)", or "Width (6)" if that is taken too.
        /// With ordinal 0 the first suffix is " (1)".
        /// </summary>
        private static string CreateUniquePropertyName(IfcPropertySet propertySet, string baseName, int ordinal)
        {
            var candidate = baseName;
            var suffix = Math.Max(ordinal, 0);
            while (propertySet.HasProperties.OfType<IfcPropertySingleValue>().Any(p => string.Equals(p.Name.ToString(), candidate, StringComparison.OrdinalIgnoreCase)))
            {
                suffix++;
                candidate = baseName + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
            }

            return candidate;
        }

        private static IfcValue ConvertPropertyValue(NavisPropertyValueRecord valueRecord)
        {
            return IFCPropertyAttacher.CreateNominalValue(valueRecord);
        }

        /// <summary>
        /// Prefers the display value. Otherwise it formats by kind: booleans as Yes or No, integers
        /// as they are, numeric kinds with G17, and dates in the round-trip "O" form. A default
        /// date and any other kind give an empty string, which makes AttachProperties skip the
        /// property.
        /// </summary>
        private static string GetPropertyDisplayText(NavisPropertyValueRecord? valueRecord)
        {
            if (valueRecord == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(valueRecord.DisplayValue))
            {
                return valueRecord.DisplayValue;
            }

            switch (valueRecord.Kind)
            {
                case NavisPropertyValueKind.Boolean:
                    return valueRecord.BooleanValue ? "Yes" : "No";
                case NavisPropertyValueKind.Integer:
                    return valueRecord.IntegerValue.ToString(CultureInfo.InvariantCulture);
                case NavisPropertyValueKind.Real:
                case NavisPropertyValueKind.Length:
                case NavisPropertyValueKind.Area:
                case NavisPropertyValueKind.Volume:
                    return valueRecord.NumericValue.ToString("G17", CultureInfo.InvariantCulture);
                case NavisPropertyValueKind.DateTime:
                    return valueRecord.DateTimeValue != default
                        ? valueRecord.DateTimeValue.ToString("O", CultureInfo.InvariantCulture)
                        : string.Empty;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Category and property names compare ignoring case; the caller logs the reason.
        /// </summary>
        private static bool ShouldSkipProperty(string categoryName, string propertyName, string rawValue, out string reason)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                reason = "Empty value";
                return true;
            }

            if (string.Equals(categoryName, "Element Context", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(propertyName, "Type", StringComparison.OrdinalIgnoreCase))
            {
                reason = "Excluded Element Context.Type property";
                return true;
            }

            reason = string.Empty;
            return false;
        }

        /// <summary>
        /// Records each name in usedNames. The first repeat of a base name becomes " (2)" and the
        /// next " (3)". The base name comes from IFCPropertyAttacher.
        /// </summary>
        private static string CreateSourcePropertySetName(ISet<string> usedNames, string sourceKey)
        {
            var baseName = IFCPropertyAttacher.BuildSourcePropertySetName(sourceKey);
            if (usedNames.Add(baseName))
            {
                return baseName;
            }

            var suffix = 2;
            var candidate = baseName + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
            while (!usedNames.Add(candidate))
            {
                suffix++;
                candidate = baseName + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
            }

            return candidate;
        }

        private static string BuildReadablePropertyName(string categoryName, string propertyName)
        {
            return IFCPropertyAttacher.BuildReadablePropertyPath(categoryName, propertyName);
        }

        /// <summary>
        /// Null text hashes like an empty string, so the two share an id.
        /// </summary>
        private static string CreateStableGlobalId(string value)
        {
            using var md5 = MD5.Create();
            // The same text always gives the same id, so re-exporting the same selection
            // reproduces the same ids. MD5 always yields 16 bytes, which exactly fills a Guid,
            // written in the 22-character compressed form that IFC GlobalIds take.
            var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
            return Xbim.IO.Step21.StepGuidHelper.ConvertToBase64(new Guid(bytes));
        }

        /// <summary>
        /// Returns the first key whose hashed GlobalId isn't yet in usedGlobalIds, and records that
        /// id: the base key, then base + "|append|2", "|append|3" and so on. Because the set is
        /// updated on every call, two payloads with the same base key in one run also get distinct
        /// keys.
        /// </summary>
        private static string CreateUniqueStableKey(string baseKey, ISet<string> usedGlobalIds)
        {
            var candidate = baseKey ?? string.Empty;
            var suffix = 2;
            while (!usedGlobalIds.Add(CreateStableGlobalId(candidate)))
            {
                candidate = (baseKey ?? string.Empty) + "|append|" + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }

            return candidate;
        }

        /// <summary>
        /// Returns an empty string for null; Export filters out blank ids before seeding the set.
        /// </summary>
        private static string GetGlobalId(IIfcRoot? root)
        {
            if (root == null)
            {
                return string.Empty;
            }

            return root.GlobalId.ToString();
        }

        /// <summary>
        /// Builds a new case-insensitive map with all of primary first, then secondary, and
        /// AddUniqueDetailedProperty settles name clashes. The input dictionaries are only read,
        /// not changed.
        /// </summary>
        private static Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> MergePropertyMaps(
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> primary,
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> secondary)
        {
            var merged = new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);
            MergePropertyMapInto(merged, primary);
            MergePropertyMapInto(merged, secondary);
            return merged;
        }

        private static void MergePropertyMapInto(
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> destination,
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> source)
        {
            if (source == null)
            {
                return;
            }

            foreach (var categoryEntry in source)
            {
                if (!destination.TryGetValue(categoryEntry.Key, out var destinationCategory))
                {
                    destinationCategory = new Dictionary<string, NavisPropertyValueRecord>(StringComparer.OrdinalIgnoreCase);
                    destination[categoryEntry.Key] = destinationCategory;
                }

                foreach (var propertyEntry in categoryEntry.Value)
                {
                    AddUniqueDetailedProperty(destinationCategory, propertyEntry.Key, propertyEntry.Value);
                }
            }
        }

        /// <summary>
        /// Adds one property under its trimmed name, with a blank name stored as "Unnamed
        /// Property". On a clash, a meaningful value replaces a blank one and a blank value never
        /// replaces a meaningful one. An equal value is dropped, and a different value goes under
        /// the first free suffixed name.
        /// </summary>
        private static void AddUniqueDetailedProperty(
            Dictionary<string, NavisPropertyValueRecord> propertyMap,
            string baseName,
            NavisPropertyValueRecord? value)
        {
            var normalizedBaseName = string.IsNullOrWhiteSpace(baseName) ? "Unnamed Property" : baseName.Trim();
            if (!propertyMap.TryGetValue(normalizedBaseName, out var existingValue))
            {
                propertyMap[normalizedBaseName] = value;
                return;
            }

            var existingMeaningful = HasMeaningfulDisplayValue(existingValue);
            var incomingMeaningful = HasMeaningfulDisplayValue(value);

            if (!existingMeaningful && incomingMeaningful)
            {
                propertyMap[normalizedBaseName] = value;
                return;
            }

            if (existingMeaningful && !incomingMeaningful)
            {
                return;
            }

            if (DetailedPropertyEquals(existingValue, value))
            {
                return;
            }

            // Example: existing "Width" = 200 and an incoming 250 add "Width (2)" = 250. A later
            // 250 finds "Width (2)" equal and is dropped.
            var suffix = 2;
            var candidate = normalizedBaseName + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
            while (propertyMap.TryGetValue(candidate, out existingValue))
            {
                if (DetailedPropertyEquals(existingValue, value))
                {
                    return;
                }

                suffix++;
                candidate = normalizedBaseName + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
            }

            propertyMap[candidate] = value;
        }

        /// <summary>
        /// Equal only when both records exist, have the same kind and have the same display text
        /// ignoring case. A null on either side is never equal, so a second null record is kept
        /// under a suffixed name.
        /// </summary>
        private static bool DetailedPropertyEquals(NavisPropertyValueRecord? left, NavisPropertyValueRecord? right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (left.Kind != right.Kind)
            {
                return false;
            }

            return string.Equals(
                left.DisplayValue ?? string.Empty,
                right.DisplayValue ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasMeaningfulDisplayValue(NavisPropertyValueRecord? value)
        {
            return !string.IsNullOrWhiteSpace(value?.DisplayValue);
        }

        /// <summary>
        /// Carries the chosen IFC transparency, from 0 opaque to 1 fully transparent after Clamp01,
        /// together with the text, interpretation and property it came from for logging.
        /// </summary>
        private readonly struct TransparencyInfo
        {
            public static TransparencyInfo Default =>
                new TransparencyInfo(0.0, "0", "No reliable Navis transparency found; using opaque default", "None");

            public TransparencyInfo(
                double ifcTransparency,
                string? sourceValueText,
                string? interpretation,
                string? sourceName)
            {
                IfcTransparency = ifcTransparency;
                SourceValueText = sourceValueText ?? string.Empty;
                Interpretation = interpretation ?? string.Empty;
                SourceName = sourceName ?? string.Empty;
            }

            public double IfcTransparency { get; }
            public string SourceValueText { get; }
            public string Interpretation { get; }
            public string SourceName { get; }
        }

        /// <summary>
        /// Red, Green and Blue are the normalized 0–1 values written to IFC; the Raw values are
        /// what Navisworks reported and appear only in logs.
        /// </summary>
        private readonly struct ColorInfo
        {
            public ColorInfo(double red, double green, double blue, float rawRed, float rawGreen, float rawBlue, string? source)
            {
                Red = red;
                Green = green;
                Blue = blue;
                RawRed = rawRed;
                RawGreen = rawGreen;
                RawBlue = rawBlue;
                Source = source ?? string.Empty;
            }

            public double Red { get; }

            public double Green { get; }

            public double Blue { get; }

            public float RawRed { get; }

            public float RawGreen { get; }

            public float RawBlue { get; }

            public string Source { get; }

            public ColorInfo WithSource(string source)
            {
                return new ColorInfo(Red, Green, Blue, RawRed, RawGreen, RawBlue, source);
            }
        }

        /// <summary>
        /// Pairs a matrix with the name of its source; a null matrix becomes the identity.
        /// </summary>
        private readonly struct NamedMatrix
        {
            public NamedMatrix(string source, double[] matrix)
            {
                Source = source ?? string.Empty;
                Matrix = matrix ?? IfcExportService.CreateIdentityMatrix();
            }

            public string Source { get; }
            public double[] Matrix { get; }
        }

        /// <summary>
        /// One matrix tried by ResolveFragmentWorldMatrix, with the source text that is logged if
        /// it wins; a null matrix becomes the identity.
        /// </summary>
        private readonly struct MatrixCandidate
        {
            public MatrixCandidate(double[] matrix, string source)
            {
                Matrix = matrix ?? IfcExportService.CreateIdentityMatrix();
                Source = source ?? string.Empty;
            }

            public double[] Matrix { get; }
            public string Source { get; }
        }

        /// <summary>
        /// A box stored as a per-axis minimum and maximum. default(AxisAlignedBounds) is all zeros,
        /// which is valid but a single point.
        /// </summary>
        private readonly struct AxisAlignedBounds
        {
            public AxisAlignedBounds(
                double minX,
                double minY,
                double minZ,
                double maxX,
                double maxY,
                double maxZ)
            {
                MinX = minX;
                MinY = minY;
                MinZ = minZ;
                MaxX = maxX;
                MaxY = maxY;
                MaxZ = maxZ;
            }

            public double MinX { get; }
            public double MinY { get; }
            public double MinZ { get; }
            public double MaxX { get; }
            public double MaxY { get; }
            public double MaxZ { get; }

            /// <summary>
            /// False for any NaN or infinite coordinate, or when a minimum exceeds its maximum; a
            /// flat box with equal minimum and maximum is valid.
            /// </summary>
            public bool IsValid =>
                !double.IsNaN(MinX) &&
                !double.IsNaN(MinY) &&
                !double.IsNaN(MinZ) &&
                !double.IsNaN(MaxX) &&
                !double.IsNaN(MaxY) &&
                !double.IsNaN(MaxZ) &&
                !double.IsInfinity(MinX) &&
                !double.IsInfinity(MinY) &&
                !double.IsInfinity(MinZ) &&
                !double.IsInfinity(MaxX) &&
                !double.IsInfinity(MaxY) &&
                !double.IsInfinity(MaxZ) &&
                MinX <= MaxX &&
                MinY <= MaxY &&
                MinZ <= MaxZ;

            /// <summary>
            /// Euclidean length of the box's diagonal; a 3 by 4 by 12 box gives 13.
            /// </summary>
            public double DiagonalLength
            {
                get
                {
                    var dx = MaxX - MinX;
                    var dy = MaxY - MinY;
                    var dz = MaxZ - MinZ;
                    return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
                }
            }
        }

        /// <summary>
        /// Holds everything needed to write one product. StableKey seeds all of its GlobalIds,
        /// ParentKey picks its parent (blank means the project), and each mesh fragment becomes one
        /// face set.
        /// </summary>
        private sealed class IfcProductPayload
        {
            public string StableKey { get; set; } = string.Empty;
            public string ParentKey { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string ObjectType { get; set; } = string.Empty;
            public List<MeshFragmentPayload> MeshFragments { get; } = new();
            public List<PropertySource> PropertySources { get; } = new();
        }

        /// <summary>
        /// Counts for one export run, written to the log as the instance resolution summary.
        /// </summary>
        private sealed class IfcInstanceResolutionStats
        {
            public int SelectedRoots { get; set; }
            public int GeometryBearingDescendants { get; set; }
            public int AcceptedInstancePaths { get; set; }
            public int RejectedAlternateInstancePaths { get; set; }
            public int PayloadsCreated { get; set; }
        }

        /// <summary>
        /// One mesh in millimetres relative to the export origin, with colour channels in the 0–1
        /// range and the IFC transparency for that fragment.
        /// </summary>
        private sealed class MeshFragmentPayload
        {
            public DMesh3 Mesh { get; set; } = new DMesh3(true, false, false, false);
            public double ColorR { get; set; }
            public double ColorG { get; set; }
            public double ColorB { get; set; }
            public double Transparency { get; set; }
        }

        /// <summary>
        /// Restores the saved clipping planes once, on the first Dispose; later calls do nothing,
        /// and a restore failure is only logged.
        /// </summary>
        private sealed class ActiveViewClippingScope : IDisposable
        {
            private readonly View _view;
            private readonly string _clippingJson;
            private readonly IfcExporterLog _logger;
            private bool _disposed;

            public ActiveViewClippingScope(View view, string clippingJson, IfcExporterLog logger)
            {
                _view = view;
                _clippingJson = clippingJson ?? string.Empty;
                _logger = logger;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                try
                {
                    if (!_view.TrySetClippingPlanes(_clippingJson))
                    {
                        _view.SetClippingPlanes(_clippingJson);
                    }

                    _logger.Info("Restored active view clipping after IFC geometry collection.");
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Unable to restore active view clipping after IFC export: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// A null property map becomes an empty one. SourceKey names the property set and seeds its
        /// GlobalId.
        /// </summary>
        private sealed class PropertySource
        {
            public PropertySource(string sourceKey, Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>? properties)
            {
                SourceKey = sourceKey ?? string.Empty;
                Properties = properties ?? new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);
            }

            public string SourceKey { get; }
            public Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> Properties { get; }
        }
    }
}
