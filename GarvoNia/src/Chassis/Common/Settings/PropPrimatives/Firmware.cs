/*
 * Wraps a firmware version string and parses its major and minor numbers each time a new string is
 * set. A failed set throws InvalidOperationException and restores both numbers from the previously
 * stored string. The stored string and the notification change only on success. Equality and hash
 * code use the full stored string, while the getter trims the last segment.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class Firmware : System.ComponentModel.INotifyPropertyChanged
    {
        public string FirmwareVersion
        {
            get
            {
                string val = _firmwareVersion;

                // Drops everything from the last dot on: a stored ABC1.2.3 reads back as ABC1.2,
                // and ABC1.2 as ABC1.
                int pos = val.LastIndexOf('.');
                if (-1 != pos)
                {
                    val = val.Substring(0, pos);
                }

                return val;
            }

            set
            {
                // Setting the string already stored does nothing, with no parse and no
                // notification.
                if (_firmwareVersion != value)
                {
                    try
                    {
                        // Searches anywhere for three characters of any kind, a digit run, a dot
                        // and a digit run, so ABC1.2.3 gives 1 and 2; for ABC.5 the first run is
                        // empty and Convert.ToInt32 throws FormatException.
                        Match match = Regex.Match(value, @"...(\d*)\.(\d*)");
                        // If the string does not match, it is not stored and the set fails.
                        if (match.Success && match.Groups.Count >= 3)
                        {
                            FirmwareVersionMajor = Convert.ToInt32(match.Groups[1].Value);
                            FirmwareVersionMinor = Convert.ToInt32(match.Groups[2].Value);
                            _firmwareVersion = value;
                        }
                        else
                        {
                            throw new FormatException();
                        }

                        OnPropertyChanged("FirmwareVersion");
                    }
                    catch
                    {
                        try
                        {
                            // Major may already hold the new number when minor's conversion fails,
                            // so both are recomputed from the old string.
                            if (!String.IsNullOrWhiteSpace(_firmwareVersion))
                            {
                                Match match = Regex.Match(_firmwareVersion, @"...(\d*)\.(\d*)");
                                if (match.Success && match.Groups.Count >= 3)
                                {
                                    FirmwareVersionMajor = Convert.ToInt32(match.Groups[1].Value);
                                    FirmwareVersionMinor = Convert.ToInt32(match.Groups[2].Value);
                                }
                            }
                        }
                        catch { }
                        throw new InvalidOperationException(String.Format("{0} is not a valid Firmware Version string", value));
                    }
                }
            }
        }

        [XmlIgnore]
        public int FirmwareVersionMajor { get; protected set; }
        [XmlIgnore]
        public int FirmwareVersionMinor { get; protected set; }

        protected string _firmwareVersion = String.Empty;

        public Firmware() { }
        public Firmware(string version)
        {
            FirmwareVersion = version;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Used to manually fire PropertyChanged event.  Used with Binding must have Mode="OneWay"
        /// </summary>
        /// <param name="fieldName"> Name of the field who's value has changed.  Linked to datagrid.</param>
        public void OnPropertyChanged(string fieldName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
            }
        }

        public override bool Equals(object obj)
        {
            if ((obj == null) || !(obj is Firmware))
            {
                return false;
            }
            Firmware v = (Firmware)obj;
            // Compares full strings, so ABC1.2.3 and ABC1.2.4 are unequal even though both read
            // back as ABC1.2.
            return (v._firmwareVersion == _firmwareVersion);
        }

        public override int GetHashCode()
        {
            return _firmwareVersion.GetHashCode();
        }
    }
}
