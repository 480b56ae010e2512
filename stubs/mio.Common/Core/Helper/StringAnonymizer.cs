// Stand-in for the maker's common library (mio.Common), which no registry serves: only the members talraRel calls.
using System.Text.RegularExpressions;

namespace mio.Common.Core.Helper
{
    public class StringAnonymizer : IStringAnonymizer
    {
        // The user name: the path segment after a "Users" segment, with either separator.
        private static readonly Regex UserSegment = new Regex(@"(?<=(^|[\\/])Users[\\/])[^\\/]+", RegexOptions.IgnoreCase);

        public string TryAnonymizePathOrUrl(string pathOrUrl) =>
            string.IsNullOrEmpty(pathOrUrl) ? pathOrUrl : UserSegment.Replace(pathOrUrl, "***");
    }
}
