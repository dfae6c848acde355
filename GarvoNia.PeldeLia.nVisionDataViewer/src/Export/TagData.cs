using System;

namespace GarvoNia.PeldeLia.nVisionDataViewer.Export
{
    /// <summary>
    /// Class to store values depending on datatype
    /// </summary>
    public class TagData
    {
        private object _value;
        private string _numberFormat;
        private string _numberFormatCSV;

        /// <summary>
        /// Create an empty TagData
        /// </summary>
        public TagData()
        {
            // Empty string rather than null, so Value is never null for this overload and the CSV
            // export takes the string branch.
            _value = string.Empty;
        }

        /// <summary>
        /// Create a string TagData
        /// </summary>
        /// <param name="value">The value of the Tag</param>
        public TagData(string value)
        {
            _value = value;
        }

        /// <summary>
        /// Create a TagData
        /// </summary>
        /// <param name="value">The value of the Tag</param>
        /// <param name="numberFormat">The format of the Tag generated with the current display nFormat</param>
        /// <param name="numberFormatCSV">The format of the Tag generated with the CSV nFormat</param>
        public TagData(DateTime value, string numberFormat, string numberFormatCSV)
        {
            // A DateTime value is the only non-string kind; the CSV export casts any non-string
            // Value straight to DateTime.
            _value = value;
            _numberFormat = numberFormat;
            // Only NumberFormatCSV is read by the CSV export; a null format falls back to the
            // default DateTime format.
            _numberFormatCSV = numberFormatCSV;
        }

        /// <summary>
        /// The value for the TagData
        /// </summary>
        public object Value
        {
            get => _value;
        }

        /// <summary>
        /// The numberFormat for the TagData with the display nFormat
        /// </summary>
        public string NumberFormat
        {
            get => _numberFormat;
        }

        /// <summary>
        /// The numberFormat for the TagData with the CSV nFormat 
        /// </summary>
        public string NumberFormatCSV
        {
            get => _numberFormatCSV;
        }
    }
}
