/*
 * Contract exposing read-write IsEnabled and IsSelected flags to implementing groups.
 */
namespace Q_Midi.ViewModel
{
    public interface IEncodeAlgorithmMappingGroup
    {
        bool IsEnabled { set; get; }
        bool IsSelected { set; get; }
    }
}
