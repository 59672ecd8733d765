// Stand-in for Revit's API (geometry and units): written from what Sellario calls; lengths are in feet, as in Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);

        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public double DistanceTo(XYZ o) => Math.Sqrt((this - o).DotProduct(this - o));
        public bool IsZeroLength() => DotProduct(this) < 1e-18;

        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }

        internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points, double grow = 0)
        {
            var p = points.ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(p.Min(q => q.X) - grow, p.Min(q => q.Y) - grow, p.Min(q => q.Z) - grow),
                Max = new XYZ(p.Max(q => q.X) + grow, p.Max(q => q.Y) + grow, p.Max(q => q.Z) + grow)
            };
        }
    }

    public abstract class GeometryObject
    {
    }

    /// <summary>A bounded straight curve: raw parameters run 0..Length, normalised ones 0..1.</summary>
    public abstract class Curve : GeometryObject
    {
        readonly XYZ start, end;

        protected Curve(XYZ start, XYZ end)
        {
            this.start = start;
            this.end = end;
        }

        public double Length => start.DistanceTo(end);

        public XYZ GetEndPoint(int index) => index == 0 ? start : end;

        public double GetEndParameter(int index) => index == 0 ? 0 : Length;

        public XYZ Evaluate(double parameter, bool normalized)
        {
            double t = normalized ? parameter : parameter / Length;
            return start + (end - start) * t;
        }

        public IList<XYZ> Tessellate() => new List<XYZ> { start, end };

        /// <summary>
        /// The nearest point is clamped to the ends, as for Revit's bound curves, but only XYZPoint
        /// is filled, whereas Revit's result also gives the parameter and the distance.
        /// </summary>
        public IntersectionResult Project(XYZ point)
        {
            XYZ d = end - start;
            double t = Math.Max(0, Math.Min(1, (point - start).DotProduct(d) / d.DotProduct(d)));
            return new IntersectionResult { XYZPoint = Evaluate(t, true) };
        }
    }

    public class Line : Curve
    {
        Line(XYZ start, XYZ end) : base(start, end)
        {
        }

        public XYZ Direction => (GetEndPoint(1) - GetEndPoint(0)) * (1 / Length);

        /// <summary>As in Revit, a line shorter than the short-curve tolerance cannot be made.</summary>
        public static Line CreateBound(XYZ start, XYZ end)
        {
            if (start.DistanceTo(end) < ApplicationServices.Application.ShortCurveToleranceFeet)
                throw new ArgumentException("Curve length is too small.");
            return new Line(start, end);
        }
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
    }

    public class CurveLoop
    {
        internal List<Curve> Curves;

        public static CurveLoop Create(IList<Curve> curves) => new CurveLoop { Curves = curves.ToList() };
    }

    public class Plane
    {
        public XYZ Normal { get; private set; }
        public XYZ Origin { get; private set; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.IsZeroLength())
                throw new ArgumentException("The normal has zero length.");
            return new Plane { Normal = normal * (1 / Math.Sqrt(normal.DotProduct(normal))), Origin = origin };
        }
    }

    /// <summary>A prism: the profile loops swept along a direction.</summary>
    public class Solid : GeometryObject
    {
        internal List<XYZ> Corners = new List<XYZ>();
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>
        /// Unlike Revit, which rejects loops that are not closed and planar, this stub checks
        /// nothing and builds no solid. It keeps only each curve's start point and that point moved
        /// by extrusionDir times extrusionDist, and DirectShape bounds read these corners.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            var solid = new Solid();
            foreach (CurveLoop loop in profileLoops)
            {
                var pts = loop.Curves.Select(c => c.GetEndPoint(0)).ToList();
                solid.Corners.AddRange(pts);
                solid.Corners.AddRange(pts.Select(p => p + extrusionDir * extrusionDist));
            }
            return solid;
        }
    }

    public class ForgeTypeId
    {
        internal readonly double FeetPerUnit;

        internal ForgeTypeId(double feetPerUnit)
        {
            FeetPerUnit = feetPerUnit;
        }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId(1 / 0.3048);
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId(1 / (0.3048 * 0.3048));
        public static ForgeTypeId Inches { get; } = new ForgeTypeId(1 / 12.0);
    }

    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value * unit.FeetPerUnit;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value / unit.FeetPerUnit;
    }
}
