// Stand-in for the maker's framework (FrameworkCore), which is not part of this project: a path
// split into parts on the delimiter that its type parameter names.
using System.Linq;

namespace Torritix.Obviria.FrameworkCore.IO
{
    public abstract class PathDelimiter
    {
        public abstract char Delimiter { get; }
    }

    public sealed class BackSlash : PathDelimiter
    {
        public override char Delimiter => '\\';
    }

    public sealed class Path<TDelimiter> where TDelimiter : PathDelimiter, new()
    {
        private static readonly char DELIMITER = new TDelimiter().Delimiter;

        private readonly string[] _Parts;

        public Path()
            : this(new string[] { })
        {
        }

        /// <summary>
        /// A trailing delimiter leaves an empty last part; an empty string has no parts.
        /// </summary>
        public Path(string path)
            : this(string.IsNullOrEmpty(path) ? new string[] { } : path.Split(DELIMITER))
        {
        }

        private Path(string[] parts)
        {
            _Parts = parts;
        }

        public int PartCount => _Parts.Length;

        public string this[int index] => _Parts[index];

        public Path<TDelimiter> Subpath(int start, int count)
        {
            return new Path<TDelimiter>(_Parts.Skip(start).Take(count).ToArray());
        }

        public override string ToString()
        {
            return string.Join(DELIMITER.ToString(), _Parts);
        }
    }
}
