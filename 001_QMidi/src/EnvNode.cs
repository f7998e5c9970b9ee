/*
 * One point of an envelope: a double Abscissa and Ordinate, plus an EnvNodeType that the reader
 * and writer store as the text Line or Curve. The reader and AdsrEnvFile.Clone use the
 * parameterless constructor with object initializers. The other constructors set the fields
 * directly.
 */
using System;

namespace Q_Midi
{
    public class EnvNode
    {
        #region フィールド

        private double _abscissa;
        private double _ordinate;
        private EnvNodeType _type;

        #endregion

        //--------------------------------------------------

        #region プロパティ

        public double Abscissa
        {
            get
            {
                return this._abscissa;
            }

            set
            {
                this._abscissa = value;
            }
        }

        public double Ordinate
        {
            get
            {
                return this._ordinate;
            }

            set
            {
                this._ordinate = value;
            }
        }

        public EnvNodeType Type
        {
            get
            {
                return this._type;
            }

            set
            {
                this._type = value;
            }
        }

        #endregion

        //--------------------------------------------------

        #region コンストラクタ

        public EnvNode()
        {
        }

        /// <summary>
        /// Leaves Type at the enum's default value.
        /// </summary>
        public EnvNode(double abscissa, double ordinate)
        {
            _abscissa = abscissa;
            _ordinate = ordinate;
        }

        public EnvNode(double abscissa, double ordinate, EnvNodeType type)
        {
            _abscissa = abscissa;
            _ordinate = ordinate;
            _type = type;
        }

        #endregion
    }
}
