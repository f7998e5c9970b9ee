/*
 * Picks an encoder for the configured IC series, runs it on the config and returns its result.
 * While the encoder runs, its message lists are relayed through this service's own
 * ConvertMessageEvent, so listeners subscribe once here rather than to each encoder.
 */
using QMelody.Ui.Encode;
using QMelody.Ui.Encode.Result;
using QMelody.Ui.Enum;
using System.Collections.Generic;

namespace QMelody.Ui.Service
{
    class ConvertService
    {
        public delegate void ConvertMessageEventHandler(object sender, List<string> messageList);
        public event ConvertMessageEventHandler? ConvertMessageEvent;

        public IEncodeResult Convert(EncodeConfig config)
        {
            IcSeries enumType = config.IcSeries;
            AbstractEncoder encoder = GetEncoder(enumType);

            // Each call builds a fresh encoder, so this handler is added once per encoder instead
            // of piling up on a shared one.
            encoder.ConvertMessageEvent += SendMessage;
            IEncodeResult result = encoder.Encode(config);

            return result;
        }

        /// <summary>
        /// Passes the encoder's sender through unchanged, so listeners see the encoder, not this
        /// service, as the source.
        /// </summary>
        void SendMessage(object sender, List<string> messageList)
        {
            ConvertMessageEvent?.Invoke(sender, messageList);
        }

        AbstractEncoder GetEncoder(IcSeries enumType)
        {
            switch (enumType)
            {
                case IcSeries.Ny5B5C:
                    return new Ny5BcEncoder();
                case IcSeries.Ny2C:
                    return new Ny2CEncoder();
                case IcSeries.Ny2A2B:
                    return new Ny2AbEncoder();
            }
            return null;
        }

    }
}
