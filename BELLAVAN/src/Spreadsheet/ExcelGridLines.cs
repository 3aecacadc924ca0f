/*
 * Keeps whether a sheet shows its grid lines, starting as shown, and exposes that one flag as a
 * bool through three members and as the text "1" or "0".
 */
using System;

namespace BELLAVAN.Spreadsheet
{
    public class ExcelGridLines
    {
        private bool _showGridLines;
        internal ExcelGridLines()
        {
            _showGridLines = true;
        }

        public void SetShowGridLines(bool GridLines)
        {
            _showGridLines = GridLines;
        }

        public bool ShowGridLines
        {
            get { return _showGridLines; }
            set { _showGridLines = value; }
        }

        /// <summary>
        /// Text form of the flag: true reads as "1" and false reads as "0".
        /// </summary>
        internal string strGridLineVal
        {
            get
            {
                if (ShowGridLines)
                    return "1";
                else
                    return "0";
            }
            set
            {
                if (value == "0")
                {
                    _showGridLines = false;
                    return;
                }
                if (value == "1")
                {
                    _showGridLines = true;
                    return;
                }
                // Any other value, null included, throws and leaves the flag unchanged.
                throw new ArgumentException("String Value of strGridLineVal must be 0 or 1!");
            }
        }

        internal bool IsShowGridLines
        {
            get { return _showGridLines; }
        }

    }
}
