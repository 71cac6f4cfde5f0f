// Stands in for the shapes RectangularPolygon and EllipsePolygon of SixLabors.ImageSharp.Drawing
// (SixLabors.ImageSharp.Drawing), and for the shapes that clipping and transforming them give.
using System;
using System.Numerics;

namespace SixLabors.ImageSharp.Drawing
{
    public class RectangularPolygon : IPath
    {
        public RectangularPolygon(float x, float y, float width, float height)
        {
            Bounds = new RectangleF(x, y, width, height);
        }

        public RectangleF Bounds { get; }

        public bool Contains(PointF point) =>
            point.X >= Bounds.Left && point.X < Bounds.Right && point.Y >= Bounds.Top && point.Y < Bounds.Bottom;

        public IPath Transform(Matrix3x2 matrix) => new TransformedPath(this, matrix);
    }

    public class EllipsePolygon : IPath
    {
        readonly PointF center;
        readonly float radiusX;
        readonly float radiusY;

        /// <summary>
        /// A circle around (x, y).
        /// </summary>
        public EllipsePolygon(float x, float y, float radius)
        {
            center = new PointF(x, y);
            radiusX = radius;
            radiusY = radius;
        }

        public RectangleF Bounds => new RectangleF(center.X - radiusX, center.Y - radiusY, radiusX * 2, radiusY * 2);

        public bool Contains(PointF point)
        {
            float dx = (point.X - center.X) / radiusX;
            float dy = (point.Y - center.Y) / radiusY;
            return dx * dx + dy * dy <= 1f;
        }

        public IPath Transform(Matrix3x2 matrix) => new TransformedPath(this, matrix);
    }

    /// <summary>
    /// A shape less the parts that other shapes cover.
    /// </summary>
    public class ClippedPath : IPath
    {
        readonly IPath shape;
        readonly IPath[] holes;

        public ClippedPath(IPath shape, IPath[] holes)
        {
            this.shape = shape;
            this.holes = holes;
        }

        public RectangleF Bounds => shape.Bounds;

        public bool Contains(PointF point)
        {
            if (!shape.Contains(point))
                return false;
            foreach (var hole in holes)
            {
                if (hole.Contains(point))
                    return false;
            }
            return true;
        }

        public IPath Transform(Matrix3x2 matrix) => new TransformedPath(this, matrix);
    }

    /// <summary>
    /// A shape moved by a matrix; points are tested by moving them back.
    /// </summary>
    public class TransformedPath : IPath
    {
        readonly IPath source;
        readonly Matrix3x2 matrix;
        readonly Matrix3x2 inverse;

        public TransformedPath(IPath source, Matrix3x2 matrix)
        {
            this.source = source;
            this.matrix = matrix;
            // A matrix with no inverse, such as a scale by zero, throws here; the library
            // transforms a path's points and needs no inverse.
            if (!Matrix3x2.Invert(matrix, out inverse))
                throw new ArgumentException("The matrix cannot be inverted.", nameof(matrix));
        }

        public RectangleF Bounds
        {
            get
            {
                RectangleF b = source.Bounds;
                Vector2[] corners =
                {
                    Vector2.Transform(new Vector2(b.Left, b.Top), matrix),
                    Vector2.Transform(new Vector2(b.Right, b.Top), matrix),
                    Vector2.Transform(new Vector2(b.Left, b.Bottom), matrix),
                    Vector2.Transform(new Vector2(b.Right, b.Bottom), matrix),
                };
                float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
                foreach (var c in corners)
                {
                    left = Math.Min(left, c.X);
                    top = Math.Min(top, c.Y);
                    right = Math.Max(right, c.X);
                    bottom = Math.Max(bottom, c.Y);
                }
                return RectangleF.FromLTRB(left, top, right, bottom);
            }
        }

        public bool Contains(PointF point)
        {
            Vector2 p = Vector2.Transform(new Vector2(point.X, point.Y), inverse);
            return source.Contains(new PointF(p.X, p.Y));
        }

        public IPath Transform(Matrix3x2 next) => new TransformedPath(source, matrix * next);
    }
}
