// Stand-in for the maker's Nyquest.Core library: receives the progress of a long operation.
namespace Nyquest.Core
{
    public interface IProgressHandler
    {
    }
}
