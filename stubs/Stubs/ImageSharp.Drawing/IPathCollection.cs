// Stands in for IPathCollection and PathCollection of SixLabors.ImageSharp.Drawing
// (SixLabors.ImageSharp.Drawing).
using System.Collections;
using System.Collections.Generic;

namespace SixLabors.ImageSharp.Drawing
{
    /// <summary>
    /// Unlike the library's interface, this one declares no Bounds or Transform.
    /// </summary>
    public interface IPathCollection : IEnumerable<IPath>
    {
    }

    public class PathCollection : IPathCollection
    {
        readonly List<IPath> paths;

        public PathCollection(params IPath[] paths)
        {
            this.paths = new List<IPath>(paths);
        }

        public IEnumerator<IPath> GetEnumerator() => paths.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
