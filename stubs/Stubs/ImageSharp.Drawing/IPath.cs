// Stands in for the path types of SixLabors.ImageSharp.Drawing (SixLabors.ImageSharp.Drawing):
// closed shapes that tell whether a point lies inside them, enough to fill them.
using System.Numerics;

namespace SixLabors.ImageSharp.Drawing
{
    public interface IPath
    {
        /// <summary>
        /// The smallest rectangle holding the shape.
        /// </summary>
        RectangleF Bounds { get; }

        /// <summary>
        /// Whether a point lies inside the shape.
        /// </summary>
        bool Contains(PointF point);

        /// <summary>
        /// The shape moved by a matrix.
        /// </summary>
        IPath Transform(Matrix3x2 matrix);
    }
}
