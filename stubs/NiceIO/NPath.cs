// Stand-in for NiceIO's NPath, the path library of the engine's tools: only the members this project calls, over System.IO.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    /// <summary>
    /// Wraps a path string over System.IO; Parent always resolves to an absolute folder, and a null
    /// NPath converts to a null string.
    /// </summary>
    public class NPath
    {
        readonly string _path;

        public NPath(string path)
        {
            _path = path;
        }

        public NPath Parent => new NPath(Path.GetDirectoryName(Path.GetFullPath(_path)));

        public string FileName => Path.GetFileName(_path);

        public NPath Combine(params string[] append) => new NPath(Path.Combine(new[] { _path }.Concat(append).ToArray()));

        public bool FileExists(string append = "") => File.Exists(Path.Combine(_path, append));

        public bool Exists(string append = "") => FileExists(append) || Directory.Exists(Path.Combine(_path, append));

        public IEnumerable<NPath> Directories(bool recurse) =>
            Directory.GetDirectories(_path, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Select(d => new NPath(d));

        public string InQuotes() => $"\"{_path}\"";

        public override string ToString() => _path;

        public static implicit operator string(NPath path) => path?._path;
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => path == null ? null : new NPath(path);
    }
}
