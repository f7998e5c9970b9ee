/*
 * Holds only a Name string. Name starts empty rather than null, so code reading it needs no null
 * check.
 */
namespace Q_Midi
{
    public class EnvelpoeFile
    {
        #region フィールド

        private string _name = string.Empty;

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

        #endregion
    }
}
