// Stand-in for System.Web.Optimization (package Microsoft.AspNet.Web.Optimization, not served on NuGet here):
// only what BundleConfig and the layout use. Render writes one tag per file (unbundled, as the real one in debug mode).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Hosting;

namespace System.Web.Optimization
{
    public class Bundle
    {
        private readonly List<string> includes = new List<string>();

        public Bundle(string virtualPath) { Path = virtualPath; }

        public string Path { get; }

        /// <summary>
        /// Paths are kept unchecked here; the library's Bundle constructor and Include throw an
        /// ArgumentException for a virtual path that is not app-relative (starting with ~/).
        /// </summary>
        public Bundle Include(params string[] virtualPaths)
        {
            includes.AddRange(virtualPaths);
            return this;
        }

        // Files on disk matching the includes ({version} = 3.7.1, * = anything); a .min file is skipped when its plain one is there.
        internal IEnumerable<string> Files()
        {
            foreach (var include in includes)
            {
                int slash = include.LastIndexOf('/');
                string dir = include.Substring(0, slash), physical = HostingEnvironment.MapPath(dir);
                if (!Directory.Exists(physical)) continue;
                var pattern = new Regex("^" + Regex.Escape(include.Substring(slash + 1)).Replace(@"\{version}", @"\d+(\.\d+)+").Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
                var names = Directory.GetFiles(physical).Select(f => System.IO.Path.GetFileName(f)).Where(n => pattern.IsMatch(n)).OrderBy(n => n, StringComparer.Ordinal).ToList();
                foreach (var name in names)
                    if (!Regex.IsMatch(name, @"(\.intellisense|-vsdoc)\.js$", RegexOptions.IgnoreCase) && !(name.Contains(".min.") && names.Contains(name.Replace(".min.", "."))))
                        yield return VirtualPathUtility.ToAbsolute(dir + "/" + name);
            }
        }
    }

    public class ScriptBundle : Bundle
    {
        public ScriptBundle(string virtualPath) : base(virtualPath) { }
    }

    public class StyleBundle : Bundle
    {
        public StyleBundle(string virtualPath) : base(virtualPath) { }
    }

    public class BundleCollection : List<Bundle>
    {
    }

    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();

        internal static IHtmlString Render(string tag, string[] paths)
        {
            var urls = paths.SelectMany(p => Bundles.Find(b => string.Equals(b.Path, p, StringComparison.OrdinalIgnoreCase))?.Files()
                ?? new[] { p.StartsWith("~") ? VirtualPathUtility.ToAbsolute(p) : p });
            return new HtmlString(string.Concat(urls.Select(u => string.Format(tag, u) + "\r\n")));
        }
    }

    public static class Scripts
    {
        public static IHtmlString Render(params string[] paths) => BundleTable.Render("<script src=\"{0}\"></script>", paths);
    }

    public static class Styles
    {
        public static IHtmlString Render(params string[] paths) => BundleTable.Render("<link href=\"{0}\" rel=\"stylesheet\"/>", paths);
    }
}
