/*
 * Defines bindable message records: a Message with a number, type, description and a list of
 * DetailMessage entries, plus a ContentHeight that reports zero whenever there are no details.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;


using GalaSoft.MvvmLight;

namespace Q_Midi
{
    public class DetailMessage : ObservableObject
    {
        private string _detailDescription = string.Empty;
        public DetailMessage()
        {
        }

        public string DetailDescription
        {
            get { return _detailDescription; }
            set
            {
                if (_detailDescription == value)
                {
                    return;
                }
                _detailDescription = value;
                RaisePropertyChanged("DetailDescription");
            }
        }
    }

    public class Message : ObservableObject
    {
        /// <summary>
        /// Number starts at -1 and Type starts at Information. Message setters have no equality
        /// check, so every assignment raises PropertyChanged even when the value is unchanged.
        /// </summary>
        private int _number = -1;

        private MessageType _type = MessageType.Information;

        private string _description = string.Empty;
        private List<DetailMessage> _details = new List<DetailMessage>();

        private double _height = 210.0;
       
        public int Number
        {
            get { return _number; }
            set
            {
                _number = value;
                RaisePropertyChanged("Number");
            }
        }

        public MessageType Type
        {
            get { return _type; }
            set
            {
                _type = value;
                RaisePropertyChanged("Type");
            }
        }
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                RaisePropertyChanged("Description");
            }
        }


        public List<DetailMessage> DetailMessages
        {
            get
            {
                return _details;
            }
            set
            {
                _details = value;
                RaisePropertyChanged("DetailMessages");
            }
        }

        
        /// <summary>
        /// A plain auto-property with no notification; it starts null.
        /// </summary>
        public string[] Parameters { get; set; }

        
        private bool _isExpand;

        public bool IsExpand
        {
            get
            {
                return _isExpand;
            }
            set
            {
                _isExpand = value;
                RaisePropertyChanged("IsExpand");
            }
        }

        /// <summary>
        /// Reports the stored height only while DetailMessages has entries. With no details it
        /// returns 0.0 even after 300 is set. Once a detail exists it returns 300, or 210.0 if no
        /// height was ever set. Adding to the List raises no notification, so a bound view re-reads
        /// this value only when ContentHeight is notified.
        /// </summary>
        public double ContentHeight
        {
            get
            {
                if (_details.Count > 0)
                {
                    return _height;
                }
                return 0.0;
            }
            set
            {
                // Stores the value even while there are no details, so the height takes effect as
                // soon as details exist.
                _height = value;

                RaisePropertyChanged("ContentHeight");
            }
        }

    }
}
