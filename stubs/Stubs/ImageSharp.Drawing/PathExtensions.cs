// Stands in for the path extensions Clip, RotateDegree and Translate of
// SixLabors.ImageSharp.Drawing (SixLabors.ImageSharp.Drawing).
using System;
using System.Numerics;

namespace SixLabors.ImageSharp.Drawing
{
    public static class PathExtensions
    {
        /// <summary>
        /// The shape less what the given shapes cover.
        /// </summary>
        public static IPath Clip(this IPath shape, params IPath[] holes) => new ClippedPath(shape, holes);

        /// <summary>
        /// The shape turned clockwise by degrees around the centre of its bounds.
        /// </summary>
        public static IPath RotateDegree(this IPath shape, float degrees)
        {
            RectangleF b = shape.Bounds;
            var centre = new Vector2(b.Left + b.Width / 2, b.Top + b.Height / 2);
            return shape.Transform(Matrix3x2.CreateRotation(degrees * MathF.PI / 180f, centre));
        }

        /// <summary>
        /// The shape moved by (x, y).
        /// </summary>
        public static IPath Translate(this IPath shape, float x, float y) => shape.Transform(Matrix3x2.CreateTranslation(x, y));
    }
}
