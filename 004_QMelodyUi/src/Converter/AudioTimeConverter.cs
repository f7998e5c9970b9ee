/*
 * A one-way WPF binding converter that shows an audio source's length in whole milliseconds as
 * grouped text. Anything that is not an AbstractRawAudioSource gives an empty string, and
 * ConvertBack always returns null.
 */
using System;
using System.Speech.AudioFormat;
using System.Windows.Data;
using Nyquest.Audio.Core;

namespace QMelody.Ui.Converter
{
    public class AudioTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = string.Empty;

            if (!(value is IAudioSource audio))
            {
                return result;
            }
            var source = audio as AbstractRawAudioSource;
            if (source == null)
            {
                return result;
            }

            // The SampleDatas length divided by SamplesPerSecond gives seconds, and times 1000
            // gives milliseconds. For example, 24000 at 16000 per second is 1500, and adding 0.5
            // before truncating rounds halves up.
            double duration = source.SampleDatas.Length / (double)((SpeechAudioFormatInfo)source.Format).SamplesPerSecond * 1000;
            duration = (int)(duration + 0.5);
            result = duration.ToString("N0");
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
