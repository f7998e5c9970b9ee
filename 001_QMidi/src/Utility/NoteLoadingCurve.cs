/*
 * Estimates a loading value for a note played at some pitch from a timbre at a base pitch, using
 * one of twelve cubic polynomials in the pitch distance. Each property setter reruns InitialCurve,
 * which picks the polynomial from the output and timbre sample rates and stores its index in
 * _condition. GetLoading then only reads that index. The properties can be set in any order,
 * because every setter recomputes from the current values of all three.
 */
using System;

namespace Q_Midi.Utility
{
    public class NoteLoadingCurve
    {

        public NoteLoadingCurve() { }

        private double _outputSampleRate;
        private double _timbreSampleRate;
        private int _basePitch;
        /// <summary>
        /// Index of the chosen polynomial, 0 to 11, or -1 when the rates fall outside the table; -1
        /// makes GetLoading return 0.
        /// </summary>
        private int _condition = -1;

        /// <summary>
        /// The output rate picks a band of four (up to 16000, 24000 or 32000), and the timbre rate
        /// picks the slot within it (up to 16000, 22050, 32000 or 44100), so the index is band
        /// times four plus slot. For example, output 24000 and timbre 22050 give band 1, slot 1,
        /// index 5. An output rate above 32000 or a timbre rate above 44100 leaves -1.
        /// </summary>
        private void InitialCurve()
        {

            // Reset first so that an old index cannot survive a change to rates that no longer
            // match any branch.
            _condition = -1;

            if (_outputSampleRate <= 16000)
            {

                if (_timbreSampleRate <= 16000)
                {
                    _condition = 0;
                }
                else if (_timbreSampleRate <= 22050)
                {
                    _condition = 1;
                }
                else if (_timbreSampleRate <= 32000)
                {
                    _condition = 2;
                }
                else if (_timbreSampleRate <= 44100)
                {
                    _condition = 3;
                }

            }
            else if (_outputSampleRate <= 24000)
            {
                if (_timbreSampleRate <= 16000)
                {
                    _condition = 4;
                }
                else if (_timbreSampleRate <= 22050)
                {
                    _condition = 5;
                }
                else if (_timbreSampleRate <= 32000)
                {
                    _condition = 6;
                }
                else if (_timbreSampleRate <= 44100)
                {
                    _condition = 7;
                }
            }
            else if (_outputSampleRate <= 32000)
            {
                if (_timbreSampleRate <= 16000)
                {
                    _condition = 8;
                }
                else if (_timbreSampleRate <= 22050)
                {
                    _condition = 9;
                }
                else if (_timbreSampleRate <= 32000)
                {
                    _condition = 10;
                }
                else if (_timbreSampleRate <= 44100)
                {
                    _condition = 11;
                }
            }

        }
        public double OutputSampleRate
        {
            get { return _outputSampleRate; }
            set { _outputSampleRate = value; InitialCurve(); }
        }
        public double TimbreSampleRate
        {
            get { return _timbreSampleRate; }
            set { _timbreSampleRate = value; InitialCurve(); }
        }
        public int BasePitch
        {
            get { return _basePitch; }
            // BasePitch does not affect which curve is chosen, but its setter recomputes the index
            // like the others.
            set { _basePitch = value; InitialCurve(); }
        }

        public double GetLoading(int targetPitch)
        {

            double loading = 0;

            // Pitches more than 24 away from the base give 0 without evaluating any curve.
            if (Math.Abs(targetPitch - _basePitch) > 24)
            {
                return loading;
            }

            // Signed distance, so notes below the base give a negative argument. For example, base
            // 60 and target 48 give -12, and curve 0 yields 0.00002 × -1728 + 0.0014 × 144 -
            // 0.0588 × 12 + 3.1273, about 2.589.
            int midValue = targetPitch - _basePitch;

            // An index of -1 matches no case, so the loading stays 0.
            switch (_condition)
            {
                case 0:
                    {
                        loading = 0.00002 * Math.Pow(midValue, 3) + 0.0014 * Math.Pow(midValue, 2) + 0.0588 * midValue + 3.1273;
                        break;
                    }

                case 1:
                    {
                        loading = 0.00008 * Math.Pow(midValue, 3) + 0.0024 * Math.Pow(midValue, 2) + 0.0514 * midValue + 3.6211;
                        break;
                    }
                case 2:
                    {
                        loading = 0.0001 * Math.Pow(midValue, 3) + 0.0043 * Math.Pow(midValue, 2) + 0.094 * midValue + 4.121;
                        break;
                    }
                case 3:
                    {
                        loading = 0.00001 * Math.Pow(midValue, 3) + 0.0052 * Math.Pow(midValue, 2) + 0.175 * midValue + 4.5507;
                        break;
                    }

                case 4:
                    {
                        loading = 0.000009 * Math.Pow(midValue, 3) + 0.0004 * Math.Pow(midValue, 2) + 0.0651 * midValue + 4.1428;
                        break;
                    }
                case 5:
                    {
                        loading = 0.00008 * Math.Pow(midValue, 3) + 0.0015 * Math.Pow(midValue, 2) + 0.0517 * midValue + 4.4318;
                        break;
                    }
                case 6:
                    {
                        loading = 0.0001 * Math.Pow(midValue, 3) + 0.0036 * Math.Pow(midValue, 2) + 0.0621 * midValue + 4.7731;
                        break;
                    }
                case 7:
                    {
                        loading = 0.0002 * Math.Pow(midValue, 3) + 0.0062 * Math.Pow(midValue, 2) + 0.1092 * midValue + 5.1917;
                        break;
                    }

                case 8:
                    {
                        loading = -0.00002 * Math.Pow(midValue, 3) + 0.0003 * Math.Pow(midValue, 2) + 0.0913 * midValue + 4.5832;
                        break;
                    }
                case 9:
                    {
                        loading = 0.00004 * Math.Pow(midValue, 3) + 0.0011 * Math.Pow(midValue, 2) + 0.0764 * midValue + 4.8565;
                        break;
                    }
                case 10:
                    {
                        loading = 0.0001 * Math.Pow(midValue, 3) + 0.0026 * Math.Pow(midValue, 2) + 0.0789 * midValue + 5.4578;
                        break;
                    }

                case 11:
                    {
                        loading = 0.0002 * Math.Pow(midValue, 3) + 0.0053 * Math.Pow(midValue, 2) + 0.1061 * midValue + 5.8075;
                        break;
                    }

            }

            return loading;


        }

    }
}
