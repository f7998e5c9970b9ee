/*
 * Groups four optional Range values named Attack, Decay, Sustain and Release, and its setters do
 * no checks. Each one stays null until it is set. AdsrEnvFileReader leaves one null when its
 * element is absent or has an empty or incomplete span, and AdsrEnvFileWriter skips the null ones.
 */
using System;

namespace Q_Midi
{
    public class ADSR
    {
        #region フィールド

        /// <summary>
        /// These are held by reference, so AdsrEnvFile.Clone gives its copy the same Range objects
        /// as the original.
        /// </summary>
        private Range _attack;
        private Range _decay;
        private Range _sustain;
        private Range _release;

        #endregion

        //--------------------------------------------------

        #region プロパティ

        public Range Attack
        {
            get
            {
                return _attack;
            }

            set
            {
                _attack = value;
            }
        }

        public Range Decay
        {
            get
            {
                return _decay;
            }

            set
            {
                _decay = value;
            }
        }

        public Range Sustain
        {
            get
            {
                return _sustain;
            }

            set
            {
                _sustain = value;
            }
        }

        public Range Release
        {
            get
            {
                return this._release;
            }

            set
            {
                this._release = value;
            }
        }

        #endregion
    }
}
