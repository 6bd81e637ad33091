// Stand-in for the Navisworks host API (not the real product): an axis-aligned box in world
// coordinates.
using System;
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    public class BoundingBox3D
    {
        // An empty box has both corners at the origin.
        public BoundingBox3D()
        {
            Min = new Point3D(0, 0, 0);
            Max = new Point3D(0, 0, 0);
            IsEmpty = true;
        }

        public BoundingBox3D(Point3D min, Point3D max)
        {
            Min = min;
            Max = max;
            IsEmpty = min.X > max.X || min.Y > max.Y || min.Z > max.Z;
        }

        public Point3D Min { get; }

        public Point3D Max { get; }

        public bool IsEmpty { get; }

        internal static BoundingBox3D Enclosing(IEnumerable<Point3D> points)
        {
            var found = false;
            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            foreach (var point in points)
            {
                if (!found)
                {
                    minX = maxX = point.X;
                    minY = maxY = point.Y;
                    minZ = maxZ = point.Z;
                    found = true;
                    continue;
                }

                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                minZ = Math.Min(minZ, point.Z);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
                maxZ = Math.Max(maxZ, point.Z);
            }

            return found
                ? new BoundingBox3D(new Point3D(minX, minY, minZ), new Point3D(maxX, maxY, maxZ))
                : new BoundingBox3D();
        }
    }
}
