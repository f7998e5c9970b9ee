// Stand-in for the maker's Nyquest.Core library: how a chip reads its SPI flash.
namespace Nyquest.Core
{
    public enum SpiAccessMode
    {
        NotUse,
        Single,
        Quad
    }
}
