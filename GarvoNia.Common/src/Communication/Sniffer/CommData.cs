/*
 * Holds one display row of communication bytes for a WPF list and derives its text, font weight
 * and colour from them. Bytes accumulate through AddData, and CommDataText renders them on each
 * read, either as ASCII or as hex digits with no separators, optionally showing CR and LF as
 * visible escapes. Changing DataType, IsShowHexString or IsReplaceCrLf, or adding bytes, raises
 * PropertyChanged for the derived properties so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarvoNia.Common.Communication.Sniffer
{
    public class CommData : INotifyPropertyChanged
    {
        /// <summary>
        /// Values combine, so a manual send is sent | comm_watcher_sent = 5, while unk is zero.
        /// </summary>
        [FlagsAttribute]
        public enum Type
        {
            unk = 0,
            sent = 1,
            received = 2,
            comm_watcher_sent = 4,
        }

        private Type _dataType;

        public Type DataType
        {
            get { return _dataType; }
            // Notifies FontWeight and Color rather than DataType, because those two are the values
            // computed from it.
            set
            {
                if (value != _dataType)
                {
                    _dataType = value;
                    OnPropertyChanged("FontWeight");
                    OnPropertyChanged("Color");
                }
            }
        }

        private bool _isShowHexString;
        public bool IsShowHexString
        {
            get { return _isShowHexString; }
            set
            {
                if(_isShowHexString != value)
                {
                    _isShowHexString = value;
                    OnPropertyChanged("CommDataText");
                }
            }
        }

        private bool _isReplaceCrLf;
        public bool IsReplaceCrLf
        {
            get { return _isReplaceCrLf; }
            set
            {
                if (_isReplaceCrLf != value)
                {
                    _isReplaceCrLf = value;
                    OnPropertyChanged("CommDataText");
                }
            }
        }

        public string CommDataText
        {
            get
            {
                string return_string;
                if (IsShowHexString)
                {
                    // Each byte becomes two hex digits, e.g. bytes 0x0D 0x0A give "0D0A", so in
                    // this mode the CR/LF replacement below finds nothing to change.
                    return_string = BitConverter.ToString(_dataBytes.ToArray()).Replace("-", string.Empty);
                }
                else
                {
                    // Encoding.ASCII turns any byte above 0x7F into '?'.
                    return_string = Encoding.ASCII.GetString(_dataBytes.ToArray());
                }
                

                // Each CR or LF becomes two characters (a backslash and a letter), so line breaks
                // stay on one visible row.
                if (IsReplaceCrLf)
                {
                    return_string = return_string.Replace("\r", "\\r");
                    return_string = return_string.Replace("\n", "\\n");
                }
                return return_string;
            }
        }

        public FontWeight FontWeight
        {
            get
            {
                if (DataType.HasFlag(Type.comm_watcher_sent)) // Sent from the comm sniffer. We will highlight this a bit to distinguish automatic messages from manual ones
                {
                    return FontWeights.Bold;
                }
                else
                {
                    return FontWeights.Normal;
                }
            }            
        }

        public SolidColorBrush Color
        {
            get
            {
                // The comm_watcher_sent check comes first, so a manual send carrying both flags
                // shows green-yellow rather than orange-red; received and unk both fall through to
                // yellow.
                if (DataType.HasFlag(Type.comm_watcher_sent)) // Sent from the comm sniffer
                {
                    return new SolidColorBrush(Colors.GreenYellow);
                }
                else if (DataType.HasFlag(Type.sent))
                {
                    return new SolidColorBrush(Colors.OrangeRed);
                }
                else // received
                {
                    return new SolidColorBrush(Colors.Yellow);
                }
            }
        }

        public int DataCount()
        {
            return _dataBytes.Count;
        }

        public void AddData(byte[] data)
        {
            // Bytes are appended and never removed; a null array makes List.AddRange throw.
            _dataBytes.AddRange(data);
            OnPropertyChanged("CommDataText");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no listener is attached.
        /// </summary>
        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        List<byte> _dataBytes = new List<byte>();
    }
}
