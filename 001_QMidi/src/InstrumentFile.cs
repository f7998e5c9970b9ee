/*
 * Pairs a name with an integer base pitch. Name starts empty rather than null, and BasePitch
 * starts at zero.
 */
namespace Q_Midi
{
    public class InstrumentFile
    {
        #region フィールド

        private string _name = string.Empty;
        /// <summary>
        /// No range is enforced here, so any int, including a negative one, is kept as given.
        /// </summary>
        private int _basePitch;

        #endregion

        //--------------------------------------------------

        #region プロパティ

        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                _name = value;
            }
        }

        public int BasePitch
        {
            get
            {
                return _basePitch;
            }

            set
            {
                _basePitch = value;
            }
        }

        #endregion
    }
}
