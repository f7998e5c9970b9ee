/*
 * Encoder subtype using the shared messaging helpers; its Encode returns null.
 */
using QMelody.Ui.Encode.Result;

namespace QMelody.Ui.Encode;

internal class Ny5AEncoder : AbstractEncoder
{
    public override IEncodeResult Encode(EncodeConfig encodeConfig)
    {
        return null;
    }
}
