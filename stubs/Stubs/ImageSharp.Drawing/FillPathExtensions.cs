// Stands in for the Fill extension of SixLabors.ImageSharp.Drawing
// (SixLabors.ImageSharp.Drawing.Processing): paints a shape in a colour, blending by the
// context's graphics options (antialiasing by 4x4 supersampling, colour blending and alpha
// composition by ImageSharp's own pixel blenders).
using System;
using System.Numerics;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    public static class FillPathExtensions
    {
        const int Samples = 4;

        public static IImageProcessingContext Fill(this IImageProcessingContext source, Color color, IPath path)
        {
            GraphicsOptions options = source.GetGraphicsOptions();
            Size size = source.GetCurrentSize();

            RectangleF bounds = path.Bounds;
            int left = Math.Max(0, (int)MathF.Floor(bounds.Left));
            int top = Math.Max(0, (int)MathF.Floor(bounds.Top));
            int right = Math.Min(size.Width, (int)MathF.Ceiling(bounds.Right));
            int bottom = Math.Min(size.Height, (int)MathF.Ceiling(bounds.Bottom));
            if (right <= left || bottom <= top)
                return source;

            PixelBlender<RgbaVector> blender = PixelOperations<RgbaVector>.Instance.GetPixelBlender(options);
            RgbaVector brush = color.ToPixel<RgbaVector>();
            bool antialias = options.Antialias;
            float opacity = options.BlendPercentage;

            return source.ProcessPixelRowsAsVector4((Span<Vector4> row, Point start) =>
            {
                for (int i = 0; i < row.Length; i++)
                {
                    float coverage = Coverage(path, start.X + i, start.Y, antialias);
                    if (coverage <= 0f)
                        continue;

                    var background = new RgbaVector();
                    background.FromScaledVector4(row[i]);
                    row[i] = blender.Blend(background, brush, coverage * opacity).ToScaledVector4();
                }
            }, new Rectangle(left, top, right - left, bottom - top));
        }

        /// <summary>
        /// The share of pixel (x, y) that the shape covers: a grid of samples when antialiasing,
        /// else the pixel centre alone.
        /// </summary>
        static float Coverage(IPath path, int x, int y, bool antialias)
        {
            if (!antialias)
                return path.Contains(new PointF(x + 0.5f, y + 0.5f)) ? 1f : 0f;

            int hits = 0;
            for (int sy = 0; sy < Samples; sy++)
            {
                for (int sx = 0; sx < Samples; sx++)
                {
                    if (path.Contains(new PointF(x + (sx + 0.5f) / Samples, y + (sy + 0.5f) / Samples)))
                        hits++;
                }
            }
            return hits / (float)(Samples * Samples);
        }
    }
}
