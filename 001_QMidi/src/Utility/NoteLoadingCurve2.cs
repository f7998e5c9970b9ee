/*
 * Estimates a loading value for a note at some pitch from a timbre at a base pitch, as a cubic in
 * the pitch distance whose four coefficients are looked up in parallel tables. The setters only
 * store values; every GetLoading call picks the table row afresh from the output and timbre sample
 * rates. The row is the block for the output rate, offset by a multiple of the number of timbre
 * rates, plus the timbre rate snapped to its nearest table entry. Dispose empties and drops all
 * the tables, so GetLoading can only be used before it.
 */
using System;
using System.Collections.Generic;

namespace Q_Midi.Utility
{
    public class NoteLoadingCurve2:IDisposable
    {

        public NoteLoadingCurve2() { }

        /// <summary>
        /// Clears and then nulls every table. GetLoading indexes these lists, so it can only be
        /// called before Dispose.
        /// </summary>
        public void Dispose()
        {
            timebreSampleRates.Clear();
            x3List.Clear();
            x2List.Clear();
            x1List.Clear();
            x0List.Clear();
            timebreSampleRates = null;
            x3List = null;
            x2List = null;
            x1List = null;
            x0List = null;

        }

        private double _outputSampleRate;
        private double _timbreSampleRate;
        private int _basePitch;
        /// <summary>
        /// Row chosen by the latest GetLoading call. It is reset to -1 at the start of each
        /// evaluation, so its value between calls has no effect.
        /// </summary>
        private int _condition = -1;


        /// <summary>
        /// Ascending timbre sample rates, 29 entries. The nearest-rate search relies on this order,
        /// and each adjacent pair defines one interval.
        /// </summary>
        private List<double> timebreSampleRates = new List<double>() { 16000, 17510, 18270, 19030, 20540, 21290, 22050, 23290, 24540, 25780, 26400, 27030, 28270, 29510, 30760, 31380, 32000, 33510, 34270, 35030, 36540, 37290, 38050, 39560, 40320, 41080, 42590, 43340, 44100 };

        /// <summary>
        /// The four coefficient lists are parallel: one row index gives the cubic, square, linear
        /// and constant terms. Rows 0 to 28 serve output rates up to 16000, rows 29 to 57 up to
        /// 24000, and rows 58 to 86 up to 32000.
        /// </summary>
        private List<double> x3List = new List<double>() { 0.0, 0.000015, 0.000023, 0.00003, 0.000045, 0.000053, 0.00006, 0.000063, 0.000065, 0.000068, 0.000069, 0.00007, 0.000073, 0.000075, 0.000078, 0.000079, 0.00008, 0.000069, 0.000063, 0.000058, 0.000047, 0.000041, 0.000035, 0.000024, 0.000018, 0.000013, 0.000002, -0.000004, -0.00001, 0.000007, 0.000025, 0.000034, 0.000043, 0.00006, 0.000069, 0.000078, 0.000081, 0.000083, 0.000086, 0.000087, 0.000088, 0.000091, 0.000093, 0.000096, 0.000097, 0.000098, 0.000111, 0.000117, 0.000123, 0.000136, 0.000142, 0.000148, 0.000161, 0.000167, 0.000173, 0.000186, 0.000192, 0.000198, 0.000063, 0.000065, 0.000065, 0.000066, 0.000067, 0.000068, 0.000068, 0.000076, 0.000083, 0.000091, 0.000095, 0.000098, 0.000106, 0.000113, 0.000121, 0.000124, 0.000128, 0.000141, 0.000147, 0.000153, 0.000166, 0.000172, 0.000178, 0.000191, 0.000197, 0.000203, 0.000216, 0.000222, 0.000228 };

        private List<double> x2List = new List<double>() { 0.000337, 0.000587, 0.000712, 0.000837, 0.001087, 0.001212, 0.001337, 0.001574, 0.001812, 0.002049, 0.002168, 0.002287, 0.002524, 0.002762, 0.002999, 0.003118, 0.003237, 0.003349, 0.003406, 0.003462, 0.003574, 0.003631, 0.003681, 0.003799, 0.003856, 0.003912, 0.004024, 0.004081, 0.004137, -0.000192, 0.000083, 0.00022, 0.000358, 0.000633, 0.00077, 0.000908, 0.00117, 0.001433, 0.001695, 0.001827, 0.001958, 0.00222, 0.002483, 0.002745, 0.002877, 0.003008, 0.003333, 0.003495, 0.003658, 0.003983, 0.004145, 0.004308, 0.004633, 0.004795, 0.004958, 0.005283, 0.005445, 0.005608, 0.000333, 0.000405, 0.000441, 0.000477, 0.000549, 0.000584, 0.00062, 0.000802, 0.000985, 0.001167, 0.001258, 0.001349, 0.001531, 0.001713, 0.001895, 0.001986, 0.002077, 0.00242, 0.002592, 0.002763, 0.003106, 0.003277, 0.003449, 0.003792, 0.003963, 0.004135, 0.004477, 0.004649, 0.00482 };

        private List<double> x1List = new List<double>() { 0.042897, 0.041047, 0.040122, 0.039197, 0.037347, 0.036422, 0.035497, 0.040822, 0.046147, 0.051472, 0.054135, 0.056797, 0.062122, 0.067447, 0.072772, 0.075435, 0.078097, 0.088222, 0.093285, 0.098347, 0.108472, 0.113535, 0.118597, 0.128722, 0.133785, 0.138847, 0.148972, 0.154035, 0.159097, 0.051093, 0.047743, 0.046068, 0.044393, 0.041043, 0.039368, 0.037693, 0.038993, 0.040293, 0.041593, 0.042243, 0.042893, 0.044193, 0.045493, 0.046793, 0.047443, 0.048093, 0.05398, 0.056924, 0.059868, 0.065755, 0.068699, 0.071643, 0.07753, 0.080474, 0.083418, 0.089305, 0.092249, 0.095193, 0.030151, 0.032557, 0.03376, 0.034963, 0.037369, 0.038572, 0.039775, 0.040086, 0.040397, 0.040708, 0.040864, 0.041019, 0.04133, 0.041641, 0.041952, 0.042108, 0.042263, 0.045665, 0.047365, 0.049066, 0.052468, 0.054168, 0.055869, 0.059271, 0.060972, 0.062672, 0.066074, 0.067775, 0.069475 };

        private List<double> x0List = new List<double>() { 3.073, 3.1964, 3.2582, 3.3199, 3.4433, 3.5051, 3.5668, 3.6293, 3.6918, 3.7543, 3.7855, 3.8167, 3.8792, 3.9417, 4.0042, 4.0355, 4.0667, 4.1204, 4.1473, 4.1741, 4.2278, 4.2547, 4.2815, 4.3353, 4.3621, 4.389, 4.4427, 4.4695, 4.4964, 4.0842, 4.1564, 4.1926, 4.2287, 4.3009, 4.3371, 4.3732, 4.4158, 4.4585, 4.5012, 4.5225, 4.5438, 4.5865, 4.6292, 4.6718, 4.6931, 4.7145, 4.7668, 4.793, 4.8191, 4.8715, 4.8976, 4.9238, 4.9761, 5.0023, 5.0284, 5.0808, 5.1069, 5.1331, 4.0665, 4.1907, 4.2528, 4.3149, 4.4391, 4.5012, 4.5633, 4.6401, 4.7168, 4.7936, 4.832, 4.8704, 4.9472, 5.024, 5.1008, 5.1392, 5.1776, 5.2196, 5.2407, 5.2617, 5.3038, 5.3249, 5.3459, 5.388, 5.409, 5.4301, 5.4722, 5.4932, 5.5143 };

        public double OutputSampleRate
        {
            get { return _outputSampleRate; }
            set { _outputSampleRate = value; }
        }
        public double TimbreSampleRate
        {
            get { return _timbreSampleRate; }
            set { _timbreSampleRate = value; }
        }
        public int BasePitch
        {
            get { return _basePitch; }
            set { _basePitch = value; }
        }

        public double GetLoading(int targetPitch)
        {

            double loading = 0;

            // Pitches more than 24 away from the base return 0 before any row is chosen.
            if (Math.Abs(targetPitch - _basePitch) > 24)
            {
                return loading;
            }
            _condition = -1;

            int midValue = targetPitch - _basePitch;


            // The output rate chooses the block offset: 0, the rate-table length, or twice that
            // length. Above 32000 the method returns 0.
            if (_outputSampleRate <= 16000)
            {
                // A timbre rate at or below the first entry takes the first row of the block. The
                // loop below then never matches, because it needs the rate to be strictly above
                // the lower neighbour.
                if (_timbreSampleRate <= timebreSampleRates[0])
                {
                    _condition = 0;
                }
                for (int i = 1; i < timebreSampleRates.Count; i++)
                {
                    double smallValue = timebreSampleRates[i - 1];
                    double largevalue = timebreSampleRates[i];
                    // Finds the interval whose upper end is the first entry at or above the timbre
                    // rate, then snaps to the nearer end; a rate exactly halfway goes to the upper
                    // one. For example, 17000 lies between 16000 and 17510, half the gap is 755,
                    // and 1000 is not below it, so row 1 is chosen. With an output rate of 20000
                    // the same timbre gives row 1 + 29 = 30.
                    if (smallValue < _timbreSampleRate && _timbreSampleRate <= largevalue)
                    {
                        double distance = largevalue - smallValue;
                        if ((_timbreSampleRate - smallValue) < (distance / 2))
                        {
                            _condition = i - 1;
                            break;
                        }
                        else
                        {
                            _condition = i;
                            break;
                        }
                    }
                }

            }
            else if (_outputSampleRate <= 24000)
            {
                if (_timbreSampleRate <= timebreSampleRates[0])
                {
                    _condition = timebreSampleRates.Count;
                }

                for (int i = 1; i < timebreSampleRates.Count; i++)
                {
                    double smallValue = timebreSampleRates[i - 1];
                    double largevalue = timebreSampleRates[i];
                    if (smallValue < _timbreSampleRate && _timbreSampleRate <= largevalue)
                    {
                        double distance = largevalue - smallValue;
                        if ((_timbreSampleRate - smallValue) < (distance / 2))
                        {
                            _condition = i - 1 + timebreSampleRates.Count;
                            break;
                        }
                        else
                        {
                            _condition = i + timebreSampleRates.Count;
                            break;
                        }
                    }
                }

            }
            else if (_outputSampleRate <= 32000)
            {
                if (_timbreSampleRate <= timebreSampleRates[0])
                {
                    _condition = timebreSampleRates.Count * 2;
                }

                for (int i = 1; i < timebreSampleRates.Count; i++)
                {
                    double smallValue = timebreSampleRates[i - 1];
                    double largevalue = timebreSampleRates[i];
                    if (smallValue < _timbreSampleRate && _timbreSampleRate <= largevalue)
                    {
                        double distance = largevalue - smallValue;
                        if ((_timbreSampleRate - smallValue) < (distance / 2))
                        {
                            _condition = i - 1 + timebreSampleRates.Count * 2;
                            break;
                        }
                        else
                        {
                            _condition = i + timebreSampleRates.Count * 2;
                            break;
                        }
                    }
                }

            }
            else
            {
                return loading;
            }
            // A timbre rate above the last table entry matches no interval and leaves -1, which
            // gives 0.
            if (_condition == -1)
            { return loading; }

            // Every row uses the same polynomial form in the signed pitch distance. At distance 0
            // the result is just the row's constant term, for example 3.073 for row 0.
            loading = x3List[_condition] * Math.Pow(midValue, 3) + x2List[_condition] * Math.Pow(midValue, 2) + x1List[_condition] * midValue + x0List[_condition];

            return loading;


        }

    }
}
