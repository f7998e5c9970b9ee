// Stand-in for the maker's Nyquest.Core library: the noise-filter setting of the voice encoders.
namespace Nyquest.Core
{
    public enum NoiseFilterEqOptimizerType
    {
        Eq100,
        Smart,
        DirectFilter
    }
}
