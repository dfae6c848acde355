/*
 * Wraps one DataFormat value so it can be compared and displayed. ToString returns a label from
 * the project resources, and GetHashCode derives from that label. Equals accepts a DataFormat, a
 * boxed int or another DataTimeFormat.
 */
using System;
using GarvoNia.Common.Properties;

namespace GarvoNia.Common.Util
{
    public class DataTimeFormat
    {
        public enum DataFormat { DDMMYYhhmmss, MMDDYYhhmmss, hhmmssElapsed, hoursElapsed, minutesElapsed, secondsElapsed };

        private DataFormat _format;

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override bool  Equals(object obj)
        {
 	        bool result = false;
            if (obj != null)
            {
                // A boxed int is unboxed straight to the enum, so Equals(1) is true when the
                // format is MMDDYYhhmmss, the second member; any other argument type leaves result
                // false.
                if (obj is DataFormat || obj is Int32)
                {
                    result = ((DataFormat)obj == _format);
                }
                else if (obj is DataTimeFormat)
                {
                    result = ((DataTimeFormat)obj).Format == _format;
                }
            }
            else
            {
                // Reached only for null, which the base instance Equals treats as unequal.
                result = base.Equals(obj);
            }

            return result;
        }

        public DataTimeFormat(DataFormat format)
        {
            _format = format;
        }

        public DataFormat Format
        {
            get { return _format; }
        }

        public override string ToString()
        {
            // The type name stays as the result for a value outside the declared members, such as
            // a DataFormat cast from 99.
            string result = base.ToString();
            switch (_format)
            {
                case DataFormat.DDMMYYhhmmss:
                    result = Resources.DDMMYYhhmmss;
                    break;

                case DataFormat.MMDDYYhhmmss:
                    result = Resources.MMDDYYhhmmss;
                    break;

                case DataFormat.hhmmssElapsed:
                    result = Resources.hhmmssElapsed;
                    break;

                case DataFormat.hoursElapsed:
                    result = Resources.hoursElapsed;
                    break;

                case DataFormat.minutesElapsed:
                    result = Resources.minutesElapsed;
                    break;

                case DataFormat.secondsElapsed:
                    result = Resources.secondsElapsed;
                    break;
            }
            return result;
        }
    }
}
