using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using DWGExporter;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.SharedBldgElements;
using Xunit;

namespace DWGExporter.Tests
{
    public class IfcExportServiceTests
    {
        /// <summary>
        /// Absolute per-coordinate tolerance used by SamePoint, applied after the expected corners
        /// are scaled.
        /// </summary>
        private const double Tolerance = 1E-6;

        [Fact]
        public void ExportWritesEachPartWithWorldGeometryColourTransparencyAndProperties()
        {
            using var plant = new StandInModel(Units.Meters, Units.Meters);
            var path = Path.Combine(plant.OutputFolder, "plant.ifc");

            // The two pipes are selected separately, so each is expected to become its own
            // product.
            var result = new IfcExportService(null).Export(new[] { plant.CreateSelection(plant.PipeA), plant.CreateSelection(plant.PipeB) }, path, null);

            Assert.Equal(2, result.GeometryObjectCount);
            using var model = IfcStore.Open(path);
            var proxies = model.Instances.OfType<IfcBuildingElementProxy>().ToList();
            // Sorting by name makes the check independent of the order in which the service writes
            // products.
            Assert.Equal(new[] { "Pipe A", "Pipe B" }, proxies.Select(proxy => proxy.Name.ToString()).OrderBy(name => name));
            // These values mirror CreatePipe in StandInModel; the "40%" and "0%" transparency
            // strings there are expected as 0.4 and 0.0.
            var expected = new[]
            {
                (Part: plant.PipeA, Red: 0.8, Green: 0.2, Blue: 0.1, Transparency: 0.4),
                (Part: plant.PipeB, Red: 0.1, Green: 0.4, Blue: 0.7, Transparency: 0.0)
            };
            foreach (var part in expected)
            {
                var proxy = proxies.Single(candidate => candidate.Name.ToString() == part.Part.DisplayName);
                var faceSet = FaceSets(proxy).Single();
                // Twelve triangles: six box faces of two triangles each, matching the 36 indices
                // of BoxTriangles.
                Assert.Equal(12, faceSet.CoordIndex.Count);
                // Scale 1.0 because both document and display units are metres, so the file holds
                // world coordinates unchanged.
                AssertCorners(plant.WorldCorners(part.Part), faceSet, 1.0);

                var rendering = Rendering(model, faceSet);
                Assert.Equal(part.Red, (double)rendering.SurfaceColour.Red, 5);
                Assert.Equal(part.Green, (double)rendering.SurfaceColour.Green, 5);
                Assert.Equal(part.Blue, (double)rendering.SurfaceColour.Blue, 5);
                Assert.Equal(part.Transparency, (double)rendering.Transparency.Value, 5);

                // Collects the property sets related to this proxy, keyed by set name;
                // ToDictionary throws if two sets share a name.
                var propertySets = model.Instances.OfType<IfcRelDefinesByProperties>()
                    .Where(rel => rel.RelatedObjects.Any(related => related.EntityLabel == proxy.EntityLabel))
                    .Select(rel => (IfcPropertySet)rel.RelatingPropertyDefinition)
                    .ToDictionary(set => set.Name.ToString());
                var relevant = Properties(propertySets["Relevant"]);
                Assert.Equal(new IfcLabel(part.Part.DisplayName), relevant["Item.Name"]);
                // Diameter was stored with FromDoubleLength and Insulated with FromBoolean, so
                // their IFC value types are checked instead of their values.
                Assert.IsType<IfcLengthMeasure>(relevant["Pipe.Diameter"]);
                Assert.IsType<IfcBoolean>(relevant["Pipe.Insulated"]);
                Assert.Equal(new IfcLabel("plant.nwd"), Properties(propertySets["C8Context"])["Context.Source Model"]);
            }
        }

        [Fact]
        public void ExportRefusesAnEmptySelectionAndOneWithoutGeometry()
        {
            using var plant = new StandInModel(Units.Meters, Units.Meters);
            var path = Path.Combine(plant.OutputFolder, "plant.ifc");
            // Support is given no geometry, so selecting it alone leaves nothing to export.
            var support = plant.Root.AddChild(new ModelItem("Support"));
            var service = new IfcExportService(null);

            var empty = Assert.Throws<InvalidOperationException>(() => service.Export(Array.Empty<IfcSelectionItem>(), path, null));
            var withoutGeometry = Assert.Throws<InvalidOperationException>(() => service.Export(new[] { plant.CreateSelection(support) }, path, null));

            Assert.Equal("Select at least one model item before exporting to IFC.", empty.Message);
            Assert.Equal("No geometry-bearing items were found in the current selection.", withoutGeometry.Message);
            // Neither refused export may leave a file behind.
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void AppendKeepsTheFirstProductsAndGivesEveryRootItsOwnGlobalId()
        {
            using var plant = new StandInModel(Units.Meters, Units.Meters);
            var path = Path.Combine(plant.OutputFolder, "plant.ifc");
            // The first export runs without settings and only creates the file that the second
            // export appends to.
            new IfcExportService(null).Export(new[] { plant.CreateSelection(plant.PipeA) }, path, null);

            var settings = new IfcExporterSettings
            {
                AppendToExistingIfcIfSamePath = true
            };
            var result = new IfcExportService(settings).Export(new[] { plant.CreateSelection(plant.PipeA), plant.CreateSelection(plant.PipeB) }, path, null);

            Assert.True(result.AppendedToExistingFile);
            using var model = IfcStore.Open(path);
            // Pipe A appears twice: the proxy from the first file is kept, and the second export
            // adds another one.
            Assert.Equal(
                new[] { "Pipe A", "Pipe A", "Pipe B" },
                model.Instances.OfType<IfcBuildingElementProxy>().Select(proxy => proxy.Name.ToString()).OrderBy(name => name));
            // Appended products must join the existing project instead of creating a second one.
            Assert.Single(model.Instances.OfType<IfcProject>());
            var globalIds = model.Instances.OfType<IIfcRoot>().Select(root => root.GlobalId.ToString()).ToList();
            // GlobalIds are compared ignoring case, so even ids differing only in letter case
            // count as duplicates.
            Assert.Equal(globalIds.Count, globalIds.Distinct(StringComparer.OrdinalIgnoreCase).Count());
            // Each id must match the 22-character compressed IFC GlobalId form, whose first
            // character is 0 to 3.
            Assert.All(globalIds, globalId => Assert.Matches("^[0-3][0-9A-Za-z_$]{21}$", globalId));
        }

        [Fact]
        public void AppendWithoutPreservedCoordinatesPlacesNewPartsByTheOriginRecordedInTheFile()
        {
            using var plant = new StandInModel(Units.Meters, Units.Meters);
            var path = Path.Combine(plant.OutputFolder, "plant.ifc");
            var settings = new IfcExporterSettings
            {
                AppendToExistingIfcIfSamePath = true,
                PreserveModelCoordinates = false
            };

            new IfcExportService(settings).Export(new[] { plant.CreateSelection(plant.PipeA) }, path, null);
            new IfcExportService(settings).Export(new[] { plant.CreateSelection(plant.PipeB) }, path, null);

            using var model = IfcStore.Open(path);
            // The origin is read from the first representation context, and the second export must
            // place its geometry by this recorded origin rather than by one of its own.
            var origin = model.Instances.OfType<IfcGeometricRepresentationContext>().First().WorldCoordinateSystem.Location.Coordinates
                .Select(coordinate => (double)coordinate)
                .ToArray();
            foreach (var part in new[] { plant.PipeA, plant.PipeB })
            {
                var proxy = model.Instances.OfType<IfcBuildingElementProxy>().Single(candidate => candidate.Name.ToString() == part.DisplayName);
                // Each world corner is shifted by the recorded origin axis by axis; for example,
                // with an origin of (10, 20, 5), Pipe A's corner (14, 20.5, 5.25) becomes (4, 0.5,
                // 0.25).
                var localCorners = plant.WorldCorners(part).Select(corner => corner.Zip(origin, (world, shift) => world - shift).ToArray()).ToList();
                AssertCorners(localCorners, FaceSets(proxy).Single(), 1.0);
            }
        }

        [Fact]
        public void CombinedModeWritesOneProductHoldingEveryBoxUnderTheSelectedParent()
        {
            using var plant = new StandInModel(Units.Meters, Units.Meters);
            var path = Path.Combine(plant.OutputFolder, "plant.ifc");
            var settings = new IfcExporterSettings
            {
                CombineGeometryBySelectedParentItem = true
            };

            // Only the parent is selected; with combining on, both of its child boxes must end up
            // in a single product named after it.
            new IfcExportService(settings).Export(new[] { plant.CreateSelection(plant.Root) }, path, null);

            using var model = IfcStore.Open(path);
            var proxy = Assert.Single(model.Instances.OfType<IfcBuildingElementProxy>());
            Assert.Equal("Plant", proxy.Name.ToString());
            var faceSets = FaceSets(proxy);
            Assert.Equal(2, faceSets.Count);
            // The two face sets together must cover all 16 corners of both boxes.
            AssertCorners(plant.WorldCorners(plant.PipeA).Concat(plant.WorldCorners(plant.PipeB)).ToList(), faceSets, 1.0);
        }

        [Fact]
        public void DisplayUnitsInFeetWriteAFootUnitAndCoordinatesInFeet()
        {
            // Document units stay metres while display units are feet, so the file is expected to
            // follow the display units.
            using var plant = new StandInModel(Units.Meters, Units.Feet);
            var path = Path.Combine(plant.OutputFolder, "plant.ifc");

            new IfcExportService(null).Export(new[] { plant.CreateSelection(plant.PipeA) }, path, null);

            using var model = IfcStore.Open(path);
            var lengthUnit = model.Instances.OfType<IfcProject>().Single().UnitsInContext.Units
                .OfType<IfcNamedUnit>()
                .Single(unit => unit.UnitType == IfcUnitEnum.LENGTHUNIT);
            var foot = Assert.IsType<IfcConversionBasedUnit>(lengthUnit);
            Assert.Equal("FOOT", foot.Name.ToString());
            // One foot is 0.3048 of an unprefixed metre.
            Assert.Equal(new IfcLengthMeasure(0.3048), foot.ConversionFactor.ValueComponent);
            var metre = Assert.IsType<IfcSIUnit>(foot.ConversionFactor.UnitComponent);
            Assert.Equal(IfcSIUnitName.METRE, metre.Name);
            Assert.Null(metre.Prefix);
            var proxy = Assert.Single(model.Instances.OfType<IfcBuildingElementProxy>());
            // Metre coordinates are divided by 0.3048; for example, Pipe A's x of 10 m becomes
            // about 32.8084 ft.
            AssertCorners(plant.WorldCorners(plant.PipeA), FaceSets(proxy).Single(), 1.0 / 0.3048);
        }

        /// <summary>
        /// Gathers triangulated face sets from every shape representation of the proxy and ignores
        /// all other item types.
        /// </summary>
        private static List<IfcTriangulatedFaceSet> FaceSets(IfcBuildingElementProxy proxy)
        {
            return proxy.Representation.Representations
                .OfType<IfcShapeRepresentation>()
                .SelectMany(representation => representation.Items.OfType<IfcTriangulatedFaceSet>())
                .ToList();
        }

        private static IfcSurfaceStyleRendering Rendering(IfcStore model, IfcTriangulatedFaceSet faceSet)
        {
            // Each Single call throws unless the face set has exactly one styled item, holding one
            // surface style with one rendering.
            return model.Instances.OfType<IfcStyledItem>()
                .Single(styledItem => styledItem.Item.EntityLabel == faceSet.EntityLabel)
                .Styles.OfType<IfcSurfaceStyle>().Single()
                .Styles.OfType<IfcSurfaceStyleRendering>().Single();
        }

        /// <summary>
        /// Only single-value properties are kept, keyed by name; a duplicate name throws.
        /// </summary>
        private static Dictionary<string, IfcValue> Properties(IfcPropertySet propertySet)
        {
            return propertySet.HasProperties
                .OfType<IfcPropertySingleValue>()
                .ToDictionary(property => property.Name.ToString(), property => property.NominalValue);
        }

        private static void AssertCorners(List<double[]> worldCorners, IfcTriangulatedFaceSet faceSet, double scale)
        {
            AssertCorners(worldCorners, new List<IfcTriangulatedFaceSet> { faceSet }, scale);
        }

        /// <summary>
        /// Every point of the face sets is one of the corners scaled into the file's units, and
        /// every corner is used.
        /// </summary>
        private static void AssertCorners(List<double[]> worldCorners, List<IfcTriangulatedFaceSet> faceSets, double scale)
        {
            var expected = worldCorners.Select(corner => corner.Select(value => value * scale).ToArray()).ToList();
            var points = faceSets
                .SelectMany(faceSet => faceSet.Coordinates.CoordList)
                .Select(point => point.Select(value => (double)value).ToArray())
                .ToList();
            // Containment is checked both ways, so every point must be a corner and every corner
            // must appear, while duplicate points and point counts are not checked.
            Assert.All(points, point => Assert.Contains(expected, corner => SamePoint(corner, point)));
            Assert.All(expected, corner => Assert.Contains(points, point => SamePoint(corner, point)));
        }

        private static bool SamePoint(double[] left, double[] right)
        {
            // Points match when each pair of coordinates differs by less than Tolerance.
            return left.Zip(right, (a, b) => Math.Abs(a - b)).All(difference => difference < Tolerance);
        }
    }
}
