using System;
using System.Runtime.CompilerServices;
#pragma warning disable CS1591

namespace BELLAVAN.Spreadsheet
{
    /// <summary>
    /// Defines an "Underline" type
    /// </summary>
    public enum TypeOfUnderline : byte
    {
        None = 0x00,
        Single = 0x01,
        Double = 0x02,
        /// <summary>
        /// The accounting styles keep the low bits of Single and Double: 0x21 &amp; 0x0F gives
        /// 0x01, and 0x22 &amp; 0x0F gives 0x02.
        /// </summary>
        SingleAccounting = 0x21,
        DoubleAccounting = 0x22
    }

    /// <summary>
    /// Defines a "Script" type
    /// </summary>
    public enum TypeOfScript : byte
    {
        None = 0x00,
        Superscript = 0x01,
        Subscript = 0x02
    }

    /// <summary>
    /// Defines an "Orientation" type
    /// </summary>
    public enum WorksheetOrientation : byte
    {
        /// <summary>
        /// The values are not contiguous (0x00 and 0x02), so converting a 0/1 index by cast gives
        /// an undefined value for portrait.
        /// </summary>
        Landscape = 0x00,
        Portrait = 0x02
    }

    /// <summary>
    /// Defines a "MultipleBorders" type
    /// </summary>
    public enum TypeOfMultipleBorders
    {
        /// <summary>
        /// Values are single bits meant to be combined with |. For example, Top | Left gives 0x05.
        /// </summary>
        Top = 0x01,
        Bottom = 0x02,
        Left = 0x04,
        Right = 0x08,
        Horizontal = (Top | Bottom),
        Vertical = (Left | Right),
        /// <summary>
        /// Outside is its own bit rather than Top | Left | Bottom | Right, so it can be set
        /// alongside any of the side bits.
        /// </summary>
        Outside = 0x40,
        DiagonalUp = 0x10,
        DiagonalDown = 0x20,
        Diagonal = (DiagonalUp | DiagonalDown),
        /// <summary>
        /// All is Horizontal | Vertical, so 0x0F covers only the four sides. It leaves out Outside
        /// (0x40) and both diagonals, which must be added separately.
        /// </summary>
        All = (Horizontal | Vertical)
    }

    /// <summary>
    /// Defines a "VAlignment" type
    /// </summary>
    public enum TypeOfVAlignment : byte
    {
        /// <summary>
        /// Specify a Top Vertical Aligment
        /// </summary>
        Top = 0,
        /// <summary>
        /// Specify a Center Vertical Aligment
        /// </summary>
        Center = 1,
        /// <summary>
        /// Specify a Bottom Vertical Aligment
        /// </summary>
        Bottom = 2,
        /// <summary>
        /// Specify a Justify Vertical Aligment
        /// </summary>
        Justify = 3,
        /// <summary>
        /// Specify a Distributed Vertical Aligment
        /// </summary>
        Distributed = 4
    }

    /// <summary>
    /// Defines a "TypeOfHyperlink" type
    /// </summary>
    enum TypeOfHyperlink : byte
    {
        NONE = 0,
        URL = 1,
        FILE = 2,
        BOOKMARK = 3
    }

    enum TypeOfInputString : int
    {
        Link = 0,
        Description = 1,
        FormulaOrSST = 2,
        NullTerminated = 3,
    }
}
#pragma warning restore CS1591
