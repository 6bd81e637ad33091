// Small replacement for the xBIM toolkit (not the real library): the IFC4 project, with the
// set-up of its units and geometric context.
using Xbim.Common;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.RepresentationResource;

namespace Xbim.Ifc4.Kernel
{
    public class IfcProject : IfcContext
    {
        // SIUnitsUK, the only choice, means SI units with lengths in millimetres.
        public void Initialize(ProjectUnits units)
        {
            var unitAssignment = Model.Instances.New<IfcUnitAssignment>();
            unitAssignment.SetOrChangeSiUnit(IfcUnitEnum.LENGTHUNIT, IfcSIUnitName.METRE, IfcSIPrefix.MILLI);
            unitAssignment.SetOrChangeSiUnit(IfcUnitEnum.AREAUNIT, IfcSIUnitName.SQUARE_METRE, null);
            unitAssignment.SetOrChangeSiUnit(IfcUnitEnum.VOLUMEUNIT, IfcSIUnitName.CUBIC_METRE, null);
            unitAssignment.SetOrChangeSiUnit(IfcUnitEnum.PLANEANGLEUNIT, IfcSIUnitName.RADIAN, null);
            UnitsInContext = unitAssignment;

            var origin = Model.Instances.New<IfcCartesianPoint>(point => point.Coordinates.AddRange(new IfcLengthMeasure[] { 0, 0, 0 }));
            var worldCoordinateSystem = Model.Instances.New<IfcAxis2Placement3D>(placement => placement.Location = origin);
            RepresentationContexts.Add(Model.Instances.New<IfcGeometricRepresentationContext>(context =>
            {
                context.ContextType = "Model";
                context.CoordinateSpaceDimension = 3;
                context.Precision = 1E-05;
                context.WorldCoordinateSystem = worldCoordinateSystem;
            }));
        }
    }
}
