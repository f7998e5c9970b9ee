// Stand-in for the maker's Nyquest.Core library: the chip families and bodies the tools target.
namespace Nyquest.Core
{
    /// <summary>
    /// A chip family, or a chip body of one. The parts spell some families two ways; both name one value.
    /// </summary>
    public enum ChipFamily
    {
        NX1,
        Nx1 = NX1,
        Nx1_FS23A,
        Nx1_FS23N,
        NY5Plus,
        NY6,
        Ny6_FS24A,
        NY7,
        Ny7 = NY7
    }
}
