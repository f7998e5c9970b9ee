/*
 * Pairs a tool name with its Version. Name starts empty.
 */
using System;

namespace Q_Midi
{
    public class ToolInformation
    {
        #region フィールド

        /// <summary>
        /// Starts null. AdsrEnvFile sets it in its constructor, and AdsrEnvFileWriter reads its
        /// parts without a null check.
        /// </summary>
        private Version _version;
        private string _name = string.Empty;

        #endregion

        //--------------------------------------------------

        #region プロパティ

        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                this._name = value;
            }
        }

        public Version Version
        {
            get
            {
                return _version;
            }

            set
            {
                _version = value;
            }
        }

        #endregion
    }
}
