// Stand-in for the maker's common library (mio.Common), which no registry serves: only the members talraRel calls.
namespace mio.Common.Core.Helper
{
    public interface IStringAnonymizer
    {
        string TryAnonymizePathOrUrl(string pathOrUrl);
    }
}
