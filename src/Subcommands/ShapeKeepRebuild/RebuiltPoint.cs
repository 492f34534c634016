/*
 * A sample on a curve: its parameter, position and the kind of feature it marks.
 */
using System;
using Rhino.Geometry;

namespace LorleLix.Subcommands.ShapeKeepRebuild
{
    class RebuiltPoint
    {
        /// <summary>
        /// Fields are public and mutable; MinimizeDeviation moves Point in place while T keeps the
        /// original parameter.
        /// </summary>
        public double T;
        public Point3d Point;
        public PointKind Kind;

        public RebuiltPoint(double t, Point3d point, PointKind kind)
        {
            this.T = t;
            this.Point = point;
            this.Kind = kind;
        }

        /// <summary>
        /// Evaluates the curve at t and rejects parameters outside the domain with
        /// ArgumentException.
        /// </summary>
        public static RebuiltPoint OnCurve(Curve curve, double t, PointKind kind)
        {
            if (t < curve.Domain.Min)
            {
                throw new ArgumentException("t must be >= curve.Domain.Min");
            }

            if (t > curve.Domain.Max)
            {
                throw new ArgumentException("t must be <= curve.Domain.Max");
            }

            return new RebuiltPoint(t, curve.PointAt(t), kind);

        }
    }
}
