/*
 * Turns spreadsheet data to and from its stored forms: a gradient fill element in styles XML is
 * reduced to a fill-pattern code plus background and foreground colors, and a few worksheet
 * functions set their ID, localized name, parameter counts and classes in their constructors and
 * compute results in Calculate. Pictures and charts of a worksheet are read from a drawing part
 * into a collection that keeps distinct images in a shared list indexed by the pictures. They are
 * written back as drawing, media and chart parts whose file numbers come from those indexes. A
 * compound file is read as a header plus numbered sectors linked through a FAT, with the root
 * stream split into mini sectors, and is saved by appending stream, directory and FAT sectors in
 * that order. Directory entries are arranged into a red-black tree per storage, whose colors and
 * child IDs are copied back into the entries.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Resources;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Policy;
using System.Xml.XPath;
using System.Xml.Xsl;
namespace BELLAVAN.Spreadsheet
{
    #region XmlGradientFill Class

    #region Using Derectives

    using System;
    using System.Xml;
    using System.Drawing;
    using System.Globalization;

    #endregion

    ///<summary>
    /// Class for reading of gradient fill from XML document.
    ///</summary>
    internal class XmlGradientFill
    {
        /// <summary>
        /// Pattern code from TypeOfFillPattern stored as a byte; it stays 0 when the fill tag has
        /// no children, because the constructor then assigns nothing.
        /// </summary>
        public readonly byte FillType;

        /// <summary>
        /// Color of the stop at position "0"; it keeps its default value if no such stop is read.
        /// </summary>
        public readonly Color BackgroundColor;

        /// <summary>
        /// Color of the stop at position "0.5" or "1"; when both exist, the "0.5" stop wins because
        /// the stop loop ends there.
        /// </summary>
        public readonly Color ForegroundColor;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="Fills">Tag for gradient fill.</param>
        public XmlGradientFill(XmlNode Fills)
        {
            #region Fields

            // Parsing uses the en-US culture so that decimal points in the XML read the same
            // whatever the thread culture is; NumberStyles.Any also admits signs, thousands
            // separators and exponents.
            CultureInfo UsCultureInfo = new CultureInfo("en-US", false);
            NumberStyles Styles = NumberStyles.Any;

            // These defaults stand for a gradient with no attributes: linear at 0 degrees with all
            // path offsets 0, which yields GradientVertical unless a 0.5 stop is present.
            int Degree = 0;

            string type = "linear";

            float Left = 0;

            float Right = 0;

            float Top = 0;

            float Bottom = 0;

            // Set when a stop at exactly "0.5" is found; it selects the centered variant in
            // GetLinerGradientFill.
            bool Position05 = false;

            // Fills is the parent of the gradient element: its first child carries the gradient
            // attributes, and that child's own children are the stop tags.
            XmlNode StopTag = Fills.FirstChild;

            #endregion

            // With no children the constructor finishes without assigning the readonly fields,
            // leaving FillType 0 and both colors at their defaults.
            if (Fills.HasChildNodes)
            {
                XmlAttributeCollection GradientFillAttrCollection = StopTag.Attributes;

                #region Processing GradientFill Attributes

                // Every attribute must be one of six known names; any other name aborts reading
                // with ExcelDataFormatException rather than being ignored.
                foreach (XmlAttribute GradientFillAttr in GradientFillAttrCollection)
                {
                    switch (GradientFillAttr.Name)
                    {
                        case "bottom":
                            if (!float.TryParse(GradientFillAttr.Value, Styles, UsCultureInfo, out Bottom))
                            {
                                throw new ExcelDataFormatException("Incorrect value of bottom - attribute of \"gradientFill\" - tag. Value of bottom - attribute = " + GradientFillAttr.Value + ".");
                            }
                            break;

                        // Degree is parsed as an integer, so a fractional value such as "45.5"
                        // fails and throws; the parsed value must later be one of the eight angles
                        // accepted by GetLinerGradientFill.
                        case "degree":
                            if (!int.TryParse(GradientFillAttr.Value, Styles, UsCultureInfo, out Degree))
                            {
                                throw new ExcelDataFormatException("Incorrect value of degree - attribute of \"gradientFill\" - tag. Value of degree - attribute = " + GradientFillAttr.Value + ".");
                            }
                            break;

                        case "left":
                            if (!float.TryParse(GradientFillAttr.Value, Styles, UsCultureInfo, out Left))
                            {
                                throw new ExcelDataFormatException("Incorrect value of left - attribute of \"gradientFill\" - tag. Value of left - attribute = " + GradientFillAttr.Value + ".");
                            }
                            break;

                        case "right":
                            if (!float.TryParse(GradientFillAttr.Value, Styles, UsCultureInfo, out Right))
                            {
                                throw new ExcelDataFormatException("Incorrect value of right - attribute of \"gradientFill\" - tag. Value of right - attribute = " + GradientFillAttr.Value + ".");
                            }
                            break;

                        case "top":
                            if (!float.TryParse(GradientFillAttr.Value, Styles, UsCultureInfo, out Top))
                            {
                                throw new ExcelDataFormatException("Incorrect value of top - attribute of \"gradientFill\" - tag. Value of top - attribute = " + GradientFillAttr.Value + ".");
                            }
                            break;

                        // The type is not checked here; anything other than "linear" or "path"
                        // throws only after the stops have been read.
                        case "type":
                            type = GradientFillAttr.Value;
                            break;

                        default:
                            throw new ExcelDataFormatException("Unknown name of attribute of \"gradientFill\" - tag. Name of attribute - " + GradientFillAttr.Name + ".");
                    }
                }

                #endregion

                #region Processing Stop Tags

                XmlNodeList StopList = StopTag.ChildNodes;

                foreach (XmlNode Stop in StopList)
                {
                    // Any child node not named "stop" aborts reading.
                    if (Stop.Name != "stop")
                    {
                        throw new ExcelDataFormatException("Unknown name of attribute of \"stop\" - tag. Name of attribute - " + Stop.Name + ".");
                    }

                    // The position comes from the first attribute and is compared as exact text,
                    // so "0.50" or "1.0" match none of the three cases and that stop is skipped.
                    XmlAttribute StopPosition = Stop.Attributes[0];

                    if (StopPosition.Value == "0")
                    {
                        // Reading the color from the stop's first child is left to
                        // XmlColor.GetColor.
                        BackgroundColor = XmlColor.GetColor(Stop.FirstChild);
                    }

                    if (StopPosition.Value == "0.5")
                    {
                        Position05 = true;

                        ForegroundColor = XmlColor.GetColor(Stop.FirstChild);

                        // Leaving the loop here means a later stop at "1" cannot overwrite the
                        // foreground color taken from the middle stop.
                        break;
                    }

                    if (StopPosition.Value == "1")
                    {
                        ForegroundColor = XmlColor.GetColor(Stop.FirstChild);
                    }
                }

                #endregion

                #region Setting of Fill Type

                // Example: type "linear", degree 90, with stops at 0 and 1 gives
                // GradientHorizontal; adding a 0.5 stop gives GradientHorizontalCenter.
                if (type == "linear")
                {
                    FillType = (byte)GetLinerGradientFill(Degree, Position05);

                    return;
                }

                if (type == "path")
                {
                    // Path fills ignore Degree and the stop positions, and choose the pattern only
                    // from the four offsets.
                    FillType = (byte)GetPathGradientFill(Top, Right, Bottom, Left);

                    return;
                }

                throw new ExcelDataFormatException("Incorrect type of gradient fill. Type of gradient fille = " + type + ".");

                #endregion
            }
        }

        /// <summary>
        /// Create tag for the gradine fill.
        /// </summary>
        /// <param name="ParentDocument">Parent document that create this tag.</param>
        /// <returns>Tag for gradient fill.</returns>
        public XmlElement CreateGradientFillTag(XmlDocument ParentDocument)
        {
            // Creates only an empty gradientFill element in the SpreadsheetML main namespace; none
            // of this object's type or colors are written into it.
            return ParentDocument.CreateElement("gradientFill", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        }

        /// <summary>
        /// Gets type of liner gradient fill.
        /// </summary>
        /// <param name="Degree">Gradient fill's angle.</param>
        /// <param name="Position05">Gradient fill's type in center.</param>
        /// <returns>Type of gradient fill.</returns>
        private TypeOfFillPattern GetLinerGradientFill(int Degree, bool Position05)
        {
            #region Switch

            // Only the eight multiples of 45 from 0 to 315 are accepted; any other angle,
            // including 360 or a negative value, throws. Opposite angles share one centered
            // result, e.g. 0 and 180 both give GradientVarticalCenter when Position05 is set.
            switch (Degree)
            {
                case 0:
                    if (Position05)
                    {
                        return TypeOfFillPattern.GradientVarticalCenter;
                    }

                    return TypeOfFillPattern.GradientVertical;

                case 90:
                    if (Position05)
                    {
                        return TypeOfFillPattern.GradientHorizontalCenter;
                    }

                    return TypeOfFillPattern.GradientHorizontal;

                case 180:
                    if (Position05)
                    {
                        return TypeOfFillPattern.GradientVarticalCenter;
                    }

                    return TypeOfFillPattern.GradientVerticalRevers;

                case 270:
                    if (Position05)
                    {
                        return TypeOfFillPattern.GradientHorizontalCenter;
                    }

                    return TypeOfFillPattern.GradientHorizontalRevers;

                case 45:
                    if (Position05)
                    {
                        return TypeOfFillPattern.GradientDiagonalUpCenter;
                    }

                    return TypeOfFillPattern.GradientDiagonalUp;

                case 135:
                    if (Position05)
                    {
                        return TypeOfFillPattern.GradientDiagonalDownCenter;
                    }

                    return TypeOfFillPattern.GradientDiagonalDown;

                case 225:
                    if (Position05)
                    {
                        return TypeOfFillPattern.GradientDiagonalUpCenter;
                    }

                    return TypeOfFillPattern.GradientDiagonalUpRevers;

                case 315:
                    if (Position05)
                    {
                        return TypeOfFillPattern.GradientDiagonalDownCenter;
                    }

                    return TypeOfFillPattern.GradientDiagonalDownRevers;

                default:
                    throw new ExcelDataFormatException("Incorrect value of degree of liner gradient fill. Degree = " + Degree + ".");
            }

            #endregion
        }

        /// <summary>
        /// Gets type of path gradient fill.
        /// </summary>
        /// <param name="Top">Top point.</param>
        /// <param name="Right">Right point.</param>
        /// <param name="Bottom">Bottom point.</param>
        /// <param name="Left">Left point.</param>
        /// <returns>Type of gradient fill.</returns>
        private TypeOfFillPattern GetPathGradientFill(float Top, float Right, float Bottom, float Left)
        {
            #region Return

            // Offsets are compared with exact float equality, so only five exact combinations map
            // to a pattern. For example, Top 0, Right 1, Bottom 0, Left 1 gives
            // GradientFromCornerTopRight, while Top 0, Bottom 1 with the others 0 falls through to
            // the exception.
            if (Top == 0 && Right == 0 && Bottom == 0 && Left == 0)
            {
                return TypeOfFillPattern.GradientFromCornerTopLeft;
            }

            if (Top == 0 && Right == 1 && Bottom == 0 && Left == 1)
            {
                return TypeOfFillPattern.GradientFromCornerTopRight;
            }

            if (Top == 1 && Right == 0 && Bottom == 1 && Left == 0)
            {
                return TypeOfFillPattern.GradientFromCornerBottomLeft;
            }

            if (Top == 1 && Right == 1 && Bottom == 1 && Left == 1)
            {
                return TypeOfFillPattern.GradientFromCornerBottomRigth;
            }

            // 0.5f is exactly representable in binary, so a parsed "0.5" compares equal here.
            if (Top == 0.5f && Right == 0.5f && Bottom == 0.5f && Left == 0.5f)
            {
                return TypeOfFillPattern.GradientFromCenter;
            }

            throw new ExcelDataFormatException("Incorrect value of path gradient fill. Top = " + Top + "; Right = " + Right + "; Bottom = " + Bottom + "; Left = " + Left + ".");

            #endregion
        }
    }

    #endregion
}

namespace BELLAVAN.Spreadsheet
{
    #region FunctionTIMEVALUE Class

    #region Using Derectives

    using System;
    using System.Globalization;

    #endregion

    /// <summary>
    /// Parsing of text represeting a time and returns the time as a number between 0 (zero) and 0,99999999 (23:59:59).
    /// </summary>
    internal class FunctionTIMEVALUE : Function
    {
        /// <summary>
        /// Kept so that Calculate can build FunctionTIME for the same location.
        /// </summary>
        private int locationId;

        /// <summary>
        /// Parsing of text represeting a time and returns the time as a number between 0 (zero) and 0,99999999 (23:59:59).
        /// </summary>
        /// <param name="locationId">Location ID.</param>
        public FunctionTIMEVALUE(int locationId)
        {
            // locationId indexes this seven-entry table, so it must lie in 0..6 or the constructor
            // throws IndexOutOfRangeException; the other function constructors in this code use
            // the same scheme.
            string[] Names = new string[] { "TIMEVALUE", "TIDSVERDI", "ZEITWERT", "VALHORA", "TEMPSVAL", "ORARIO.VALORE", "VALOR.TEMPO" };

            this.locationId = locationId;

            // Fixed function ID and English name; LocalName is the localized spelling picked from
            // the table.
            this._ID = 141;
            this._Name = "TIMEVALUE";
            this.LocalName = Names[locationId];
            // Exactly one argument is taken, and both the argument and the result use parameter
            // class 'V'.
            this._MinPar = 1;
            this._MaxPar = 1;
            this._RetClass = 'V';
            this._ParamClass = new char[_MaxPar];

            _ParamClass[0] = 'V';
        }

        /// <summary>
        /// The TIMEVALUE function syntax has the following arguments: Time_text - required. 
        /// </summary>
        /// <param name="Values">Values for the Function.</param>
        /// <returns>A number between 0 (12:00:00 AM) and 0.999988426 (11:59:59 PM).</returns>
        public override object Calculate(object[] Values)
        {
            // The text is parsed with the current culture, so the accepted formats follow the
            // running thread's settings, and text that cannot be parsed makes DateTime.Parse throw
            // FormatException. Any date part and milliseconds are dropped.
            DateTime dt = DateTime.Parse(Convert.ToString(Values[0], CultureInfo.CurrentCulture));
            // Example: "6:30:15 PM" parses to hour 18, minute 30 and second 15, which are passed
            // to FunctionTIME to build the fraction of a day.
            return new FunctionTIME(locationId).Calculate(Convert.ToDouble(dt.Hour), Convert.ToDouble(dt.Minute), Convert.ToDouble(dt.Second));
        }
    }

    #endregion
}

namespace BELLAVAN.Spreadsheet
{
    #region FunctionTAN Class

    #region Using Derectives

    using System;

    #endregion

    /// <summary>
    /// Returns the tangent of the given angle.
    /// </summary>
    internal class FunctionTAN : Function
    {                      
        /// <summary>
        /// Returns the tangent of the given angle.
        /// </summary>
        /// <param name="locationId">Location ID.</param>
        public FunctionTAN(int locationId)
        {
            // All seven localized names are the same, but locationId must still lie in 0..6 to
            // index the table.
            string[] Names = new string[] { "TAN", "TAN", "TAN", "TAN", "TAN", "TAN", "TAN" };

            this._ID = 17;
            this._Name = "TAN";
            this.LocalName = Names[locationId];
            this._MinPar = 1;
            this._MaxPar = 1;
            this._RetClass = 'V';
            this._ParamClass = new char[_MaxPar];

            _ParamClass[0] = 'V';
        }

        /// <summary>
        /// The TAN function syntax has the following arguments: Number - required.
        /// </summary>
        /// <param name="Values">Values for the Function.</param>
        /// <returns>The tangent of the number.</returns>
        public override object Calculate(object[] Values)
        {
            // Arguments go through Functions.ObjectToDouble first, and only the first converted
            // value is used.
            double[] number = Functions.ObjectToDouble(Values);

            // Math.Tan takes radians, e.g. an argument of Math.PI/4 gives about 1.
            return Math.Tan(number[0]);
        }
    }

    #endregion
}

namespace BELLAVAN.Spreadsheet
{
    #region FunctionSUBSTITUTE Class

    #region Using Derectives

    using System;

    #endregion

    ///<summary>
    /// Replaces new_text for old_text in a text string.
    ///</summary>
    internal class FunctionSUBSTITUTE : Function
    {
        /// <summary>
        ///  Replaces new_text for old_text in a text string. Replaces occurrences of a given text using the number of occurrence.
        /// </summary>
        /// <param name="locationId">Location ID.</param>
        public FunctionSUBSTITUTE(int locationId)
        {
            string[] Names = new string[] { "SUBSTITUTE", "BYTT.UT", "WECHSELN", "SUSTITUIR", "SUBSTITUE", "SOSTITUISCI", "SUBST" };

            this._ID = 120;
            this._Name = "SUBSTITUTE";
            this.LocalName = Names[locationId];
            // Three arguments are required and a fourth, the instance number, is optional; all
            // four slots use class 'V'.
            this._MinPar = 3;
            this._MaxPar = 4;
            this._RetClass = 'V';
            this._ParamClass = new char[_MaxPar];

            for(int i = 0; i < _MaxPar; i ++)
            { 
                _ParamClass[i] = 'V';
            }
        }

        /// <summary>
        /// The SUBSTITUTE function syntax has the following arguments: Text - required, 
        /// Old_text - required; New_text - required; Instance_num - optional.  
        /// </summary>
        /// <param name="Values">Values for the Function.</param>
        /// <returns>Substitute new_text for old_text in a text string.</returns>
        public override object Calculate(object[] Values)
        {
            // Values is read from its end: the last element is the text, then the old text, then
            // the new text, and with four values the instance number sits at index 0, so the
            // arguments arrive in reverse of their written order.
            int v_num = Values.Length;

            string text = Convert.ToString(Values[v_num - 1]);

            string oldText = Convert.ToString(Values[v_num - 2]);

            string newText = Convert.ToString(Values[v_num - 3]);

            int oldTextLength = oldText.Length;

            int textLength = text.Length;

            // -1 stands for replacing every occurrence; it stays -1 when only three values are
            // given.
            double number = -1;

            int occurrence = 0;
   
            if(v_num == 4)
            {
                number = Convert.ToDouble(Values[0]);
            }

            // An explicit instance number of -1 takes this same path. string.Replace throws
            // ArgumentException when oldText is empty.
            if(number == -1)
            {
                text = text.Replace(oldText, newText);
            }
            else
            {
                // The scan moves one character at a time, so overlapping matches are counted: for
                // text "aaaa", old text "aa" and instance 2, matches at 0 and at 1 are counted and
                // the one at index 1 is replaced.
                for(int i = 0; i + oldTextLength <= textLength; i ++)
                {
                    if (text.Substring(i, oldTextLength) == oldText)
                    {
                        occurrence ++;

                        // The instance is a double compared with an int count, so a fractional
                        // instance such as 1.5, or zero, or one above the number of matches never
                        // matches, and the text comes back unchanged.
                        if (occurrence == number)
                        {
                            text = text.Remove(i, oldTextLength);

                            text = text.Insert(i, newText);

                            // Only the requested occurrence is replaced; stopping here avoids
                            // scanning the changed text with the old length.
                            break;
                        }
                    }
                }
            }

            return text;
        }
    }

    #endregion
}

namespace BELLAVAN.Spreadsheet
{
    #region FunctionPI Class

    #region Using Derectives

    using System;

    #endregion

    ///<summary>
    /// Returns the PI.
    ///</summary>
    internal class FunctionPI : Function
    {
        /// <summary>
        ///  Returns the PI.
        /// </summary>
        /// <param name="locationId">Location ID.</param>
        public FunctionPI(int locationId)
        {
            string[] Names = new string[] { "PI", "PI", "PI", "PI", "PI", "PI.GRECO", "PI" };

            this._ID = 19;
            this._Name = "PI";
            this.LocalName = Names[locationId];
            this._MinPar = 0;
            this._MaxPar = 0;
            this._RetClass = 'V';
            // With zero parameters this allocates an empty class array.
            this._ParamClass = new char[_MaxPar];
        }

        /// <summary>
        /// The PI function syntax has no arguments.
        /// </summary>
        /// <param name="values">Values for the Function.</param>
        /// <returns>The PI.</returns>
        public override object Calculate(object[] values)
        {
            // Any arguments are ignored; the result is the double Math.PI.
            return Math.PI;
        }
    }

    #endregion
}

namespace BELLAVAN.Spreadsheet
{
    #region ExcelChart Class

    #region Using Derectives

    using System.Xml;

    using System.IO;

    using System.Text;

    using BELLAVAN.Packaging;

    #endregion

    ///<summary>
    /// Class for chart in the excel's pictures.
    ///</summary>
    internal class ExcelChart
    {
        /// <summary>
        /// Picture that owns this chart; both constructors set it.
        /// </summary>
        private ExcelPicture _ParentPicture;

        /// <summary>
        /// Chart part XML; the picture collection's CreateXmlChart saves this document as the chart
        /// part when writing.
        /// </summary>
        private XmlDocument _ChartXmlDoc;

        /// <summary>
        /// Constructor between ExcelChart and ExcelPicture.
        /// </summary>
        /// <param name="ParentPicture">Excel picture.</param>
        public ExcelChart(ExcelPicture ParentPicture)
        {
            // This constructor leaves ChartXmlDoc null until it is set through the property.
            this._ParentPicture = ParentPicture;
        }

        ///<summary>
        /// Costructor ExcelChart for reading an excel file.
        ///</summary>
        ///<param name="ParentPicture">Parent picture for this chart.</param>
        ///<param name="ChartingPart">Part for this chart.</param>
        public ExcelChart(ExcelPicture ParentPicture, PackagePart ChartingPart)
        {
            this._ParentPicture = ParentPicture;

            XmlDocument ChartDocument = new XmlDocument();

            // The whole part payload is loaded from memory; malformed XML makes Load throw.
            ChartDocument.Load(new MemoryStream(ChartingPart.PartData));

            this.ChartXmlDoc = ChartDocument;
        }

        internal XmlDocument ChartXmlDoc
        {
            get
            {
                return _ChartXmlDoc;
            }

            set
            {
                _ChartXmlDoc = value;
            }
        }
    }

    #endregion
}

namespace BELLAVAN.Spreadsheet
{
    #region ExcelPictureCollection Class

    #region Using Derectives

    using BELLAVAN.Packaging;

    using System;

    using System.Drawing;

    using System.Drawing.Imaging;

    using System.Collections.Generic;

    using System.IO;

    using System.Text;

    using System.Xml;

    #endregion

    ///<summary>
    /// Collection of the excel's pictures.
    ///</summary>
    public class ExcelPictureCollection
    {
        /// <summary>
        /// Pictures and charts in worksheet order; the list position is the index used by the
        /// indexer and by RemoveAt.
        /// </summary>
        private List<ExcelPicture> ExcelPictureList;

        /// <summary>
        /// Distinct images shared by the pictures; a picture's _ImageIndex points into this list,
        /// and the entry at index i is saved as image(i+1).jpeg.
        /// </summary>
        private List<Image> OriginalImageList;

        internal ExcelWorksheet ParentWorksheet;
        
        /// <summary>
        /// Costructor.
        /// </summary>
        /// <param name="ParentWorksheet">Worksheet of Excel file.</param>
        internal ExcelPictureCollection(ExcelWorksheet ParentWorksheet)
        {
            this.ParentWorksheet = ParentWorksheet;

            this.ExcelPictureList = new List<ExcelPicture>();

            this.OriginalImageList = new List<Image>();
        }

        ///<summary>
        /// Costructor ExcelPictureCollection for reading an excel file.
        ///</summary>
        ///<param name="ParentWorksheet">Parent worksheet for this picture collection.</param>
        ///<param name="DrawingPart">Part for this picture collection.</param>
        internal ExcelPictureCollection(ExcelWorksheet ParentWorksheet, PackagePart DrawingPart)
        {
            this.ParentWorksheet = ParentWorksheet;

            this.ExcelPictureList = new List<ExcelPicture>();

            this.OriginalImageList = new List<Image>();

            XmlDocument DrawingDocument = new XmlDocument();

            DrawingDocument.Load(new MemoryStream(DrawingPart.PartData));

            // Index 1 expects the document's first child to be the XML declaration and the second
            // the wsDr root element.
            XmlNode WsDrNode = DrawingDocument.ChildNodes[1];

            XmlNodeList NodeList = WsDrNode.ChildNodes;

            if (NodeList != null)
            {
                foreach (XmlNode Child in NodeList)
                {
                    switch (Child.Name)
                    {
                        // Only two-cell anchors become pictures, and those whose ImageType is 3
                        // are read but not kept.
                        case "xdr:twoCellAnchor":
                            ExcelPicture p = new ExcelPicture(Child, DrawingPart, this);
                            if(p.ImageType != 3)
                                this.ExcelPictureList.Add(p);
                            
                            break;

                        // Absolute and one-cell anchors are skipped and do not appear in the
                        // collection; any other element name throws.
                        case "xdr:absoluteAnchor":
                            break;
                        case "xdr:oneCellAnchor":
                            break;
                        default:
                            throw new ExcelDataFormatException("Unknown name of child element of xdrWsDr. Name of child element - " + Child.Name + ".");
                    }
                }
            }
        }

        ///<summary>
        /// Add the picture by size in cel's field: Image = 0;Chart = 1.
        ///</summary>
        ///<param name="FileName">File name of the image.</param>
        public void Add(string FileName)
        {
            // Image.FromFile throws if the file is missing or is not an image format it can read.
            Image Image = System.Drawing.Image.FromFile(FileName);

            // The picture is made for this collection and given the image through its Image
            // property; its place in the list, not the file name, sets its position.
            ExcelPicture Picture = new ExcelPicture(this);
            Picture.Image = Image;

            ExcelPictureList.Add(Picture);
        }

        ///<summary>
        /// Add image in to original list and return index in the original list.
        ///</summary>
        ///<param name="UserImage">Image from user.</param>
        ///<returns>Index in the original list.</returns>
        internal int AddImage(Image UserImage)
        {
            // This local hides the inherited Equals inside the method; it tracks whether the
            // current candidate matched.
            bool Equals = false;

            MemoryStream UserStream = new MemoryStream();

            MemoryStream OriginalStream = new MemoryStream();

            // Images are compared by their JPEG encoding, so two images count as duplicates when
            // they encode to identical bytes, whatever format they came from.
            UserImage.Save(UserStream, System.Drawing.Imaging.ImageFormat.Jpeg);

            for (int i = 0; i < OriginalImageList.Count; i++)
            {
                OriginalStream = new MemoryStream();

                OriginalImageList[i].Save(OriginalStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                
                // Lengths are checked first so that the byte comparison runs only for encodings of
                // equal size.
                if (UserStream.Length != OriginalStream.Length)
                {
                    continue;
                }

                // GetBuffer hands back the streams' internal arrays without copying them.
                Byte[] UserByte = UserStream.GetBuffer();

                Byte[] OriginalByte = OriginalStream.GetBuffer();

                OriginalStream.Dispose();

                Equals = true;
        
                for (int j = 0; j < UserByte.Length; j ++) 
                { 
                    if (UserByte[j] != OriginalByte[j])
                    {
                        Equals = false;

                        break;
                    }
                }

                if (Equals)
                {
                    // Duplicate found: the existing index is returned and nothing is added, which
                    // is how several pictures come to share one image entry.
                    return i;
                }
            }

            UserStream.Dispose();

            // A new image is appended and its index is the new last position; e.g. with two stored
            // images and no match, the result is 2.
            this.OriginalImageList.Add(UserImage);

            return OriginalImageList.Count - 1;
        }

        /// <summary>
        /// Create xml drawing in the package.
        /// </summary>
        /// <param name="_package">Package uri to which will be save this drawing.</param>
        /// <param name="UriDrawing">Uri to drawing.</param>
        internal void CreateXmlDrawing(Package _package, Uri UriDrawing, CompressionOption ComprOpt)
        {
            // The relative URI is made package-absolute by replacing ".." with "/xl", e.g.
            // "../drawings/drawing1.xml" becomes "/xl/drawings/drawing1.xml".
            UriDrawing = new System.Uri(UriDrawing.OriginalString.Replace("..", "/xl"), System.UriKind.Relative);

            // The part is created with the drawing content type; its data is filled at the end
            // from the in-memory stream.
            PackagePart MyPart = _package.CreatePart(UriDrawing, @"application/vnd.openxmlformats-officedocument.drawing+xml");

            MemoryStream stream = new MemoryStream();

            // The XML is written as raw text, so name and description values placed in attributes
            // go through SecurityElement.Escape below.
            StreamWriter stw = new StreamWriter(stream, Encoding.UTF8);

            stw.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?>");
            
            stw.Write("<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" >");

            // Charts are numbered 1, 2 and so on in list order within this call, and that number
            // names both the relationship target and the chart part.
            int ChartCounter = 0;

            // The first two entries name the anchor ends, and the last four the child elements
            // written for each end, in this order.
            string[] NameTag = new string[] { "from", "to", "col", "colOff", "row",  "rowOff"};

            for (int i = 0; i < this.ExcelPictureList.Count; i ++)
            { 
                ExcelPicture ExcPictur = this.ExcelPictureList[i];

                // Every picture opens one two-cell anchor; EditAs is written without escaping.
                stw.Write("<xdr:twoCellAnchor editAs=\"" + ExcPictur.Anchor.EditAs + "\" >");

                // j selects the from (0) or to (1) end, and k the value: Anchor[j][k] for k = 0..3
                // is written as col, colOff, row and rowOff.
                for (int j = 0; j < 2; j++ )
                {
                    stw.Write("<xdr:" + NameTag[j] +">");

                    for (int k = 0; k < 4; k++)
                    {
                        stw.Write("<xdr:" + NameTag[k+2] + ">");
                        stw.Write(ExcPictur.Anchor[j][k].ToString());
                        stw.Write("</xdr:" + NameTag[k + 2] + ">");
                    }

                    stw.Write("</xdr:" + NameTag[j] + ">");
                }
                
                // ImageType 0 writes a picture element and ImageType 1 a chart frame.
                if (ExcPictur.ImageType == 0)
                {
                    stw.Write("<xdr:pic><xdr:nvPicPr><xdr:cNvPr ");

                    stw.Write("id=\"" + ExcPictur.Id.ToString() + "\" ");
                    // Escape turns &, <, >, quotes and apostrophes into entities so a name cannot
                    // break out of its attribute.
                    stw.Write("name=\"" + System.Security.SecurityElement.Escape(ExcPictur.Name) + "\" ");
                    stw.Write("descr=\"" + System.Security.SecurityElement.Escape(ExcPictur.Descriptor) + "\" />");

                    stw.Write("<xdr:cNvPicPr><a:picLocks noChangeAspect=\"1\" /></xdr:cNvPicPr></xdr:nvPicPr>");

                    // The image file number is _ImageIndex + 1, matching the part names written in
                    // the media loop below; pictures that share an image point at the same file.
                    System.Uri UriImage = new System.Uri("../media/image" + ( ExcPictur._ImageIndex + 1).ToString() + ".jpeg", System.UriKind.Relative);

                    // The relationship belongs to the drawing part; its generated Id is written as
                    // r:embed so the blip resolves to the media file.
                    Relationship ImageRel = MyPart.CreateRelationship(UriImage, TargetMode.Internal, @"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image");

                    stw.Write("<xdr:blipFill><a:blip xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:embed=\"" + ImageRel.Id + "\" />");
                    stw.Write("<a:stretch><a:fillRect /></a:stretch></xdr:blipFill><xdr:spPr bwMode=\"auto\"><a:prstGeom prst=\"rect\"><a:avLst /></a:prstGeom></xdr:spPr></xdr:pic><xdr:clientData /></xdr:twoCellAnchor>");
                }
                else if (ExcPictur.ImageType == 1)
                {
                    ChartCounter++;

                    stw.Write("<xdr:graphicFrame macro=\"\"><xdr:nvGraphicFramePr><xdr:cNvPr ");
                    
                    stw.Write("id=\"" + ExcPictur.Id.ToString() + "\" ");
                    stw.Write("name=\"" + System.Security.SecurityElement.Escape(ExcPictur.Name) + "\" ");
                    stw.Write("descr=\"" + System.Security.SecurityElement.Escape(ExcPictur.Descriptor) + "\" />");

                    stw.Write("<xdr:cNvGraphicFramePr><a:graphicFrameLocks /></xdr:cNvGraphicFramePr></xdr:nvGraphicFramePr>");

                    // The frame transform is written with zero offset and size; placement comes
                    // from the anchor points.
                    stw.Write("<xdr:xfrm><a:off x=\"0\" y=\"0\" /><a:ext cx=\"0\" cy=\"0\" /></xdr:xfrm>");
                    
                    stw.Write("<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/chart\">");

                    // Example: the second chart in the list gets "../charts/chart2.xml", which
                    // CreateXmlChart turns into "/xl/charts/chart2.xml".
                    System.Uri ChartUri = new System.Uri(@"../charts/chart" + ChartCounter.ToString() + ".xml", System.UriKind.Relative);

                    Relationship Rel = MyPart.CreateRelationship(ChartUri, TargetMode.Internal, @"http://schemas.openxmlformats.org/officeDocument/2006/relationships/chart");

                    stw.Write("<c:chart xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:id=\"" + Rel.Id + "\" />");
                    
                    stw.Write("</a:graphicData></a:graphic></xdr:graphicFrame><xdr:clientData /></xdr:twoCellAnchor>");

                    // The chart part is created right away, once per chart, from the picture's
                    // Chart document.
                    CreateXmlChart(_package, ChartUri, ComprOpt, ExcPictur);
                }
            }

            stw.Write("</xdr:wsDr>");
            
            // Flush pushes the buffered writer text into stream before its bytes are copied to the
            // part at the end.
            stw.Flush();

            #region Adding images to package

            // Every stored image is written once as /xl/media/image(i+1).jpeg and re-encoded as
            // JPEG whatever its source format; the relative image URIs above rely on this
            // numbering.
            for (int i = 0; i < this.OriginalImageList.Count; i ++)
            {
                    System.Uri uri = new Uri("/xl/media/image" + ( i + 1).ToString() + ".jpeg", System.UriKind.Relative);

                    PackagePart image = _package.CreatePart(uri, "image/jpeg");

                    MemoryStream strm = new MemoryStream();

                    this.OriginalImageList[i].Save(strm, ImageFormat.Jpeg);

                    image.PartData = strm.ToArray();

                    strm.Close();

                strm.Dispose();
            }

            #endregion

            // The drawing XML is assigned only after its relationships and the media parts were
            // created.
            MyPart.PartData = stream.ToArray();

            stream.Close();

            stream.Dispose();
        }

        /// <summary>
        /// Writes the chart's XML document as a new part at the package-absolute form of UriChart;
        /// CreateXmlDrawing calls it with the same relative URI it used for the drawing's
        /// relationship.
        /// </summary>
        internal void CreateXmlChart(Package _package, Uri UriChart, CompressionOption ComprOpt, ExcelPicture Picture)
        {
            UriChart = new System.Uri(UriChart.OriginalString.Replace("..", "/xl"), System.UriKind.Relative);

            PackagePart MyPart = _package.CreatePart(UriChart, @"application/vnd.openxmlformats-officedocument.drawingml.chart+xml");

            XmlDocument ChartDoc = Picture.Chart.ChartXmlDoc;
            
            MemoryStream MemStr = new MemoryStream();

            XmlTextWriter XmlTxtWr = new XmlTextWriter(MemStr, Encoding.UTF8);

            XmlTxtWr.Indentation = 0;

            ChartDoc.Save(XmlTxtWr);

            MyPart.PartData = MemStr.ToArray();
        }

        /// <summary>
        /// Returns the shared image for an _ImageIndex; an index outside the list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal Image GetImage(int Index)
        {
            return OriginalImageList[Index];
        }

        ///<summary>
        /// Remove picture or chart by specified PictureId.
        ///</summary>
        ///<param name="PictureId">Id of picture or chart in collection.</param>
        public bool Remove(int PictureId)
        {
            // Ids are compared, not positions; only the first match is removed, and unlike
            // RemoveAt no Ids, names or stored images are renumbered or dropped.
            for (int i = 0; i < this.ExcelPictureList.Count; i++)
            {
                if (this.ExcelPictureList[i].Id == PictureId)
                {
                    this.ExcelPictureList.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        ///<summary>
        /// Remove picture or chart by specified PictureIndex.
        ///</summary>
        ///<param name="PictureIndex">Index of picture or chart in collection.</param>
        public bool RemoveAt(int PictureIndex)
        {
            // Only the upper bound is checked; a negative index reaches the list and throws
            // ArgumentOutOfRangeException.
            if (PictureIndex >= Count)
            {
                return false;
            }

            // Count the pictures that use the same stored image to decide whether the image itself
            // must go.
            int index = this.ExcelPictureList[PictureIndex]._ImageIndex;

            int IndexCalls = 0;

            foreach(ExcelPicture picture in ExcelPictureList)
            { 
                if (picture._ImageIndex == index)
                {
                    IndexCalls++;
                }
            }

            // Shared image: only the picture goes, and every later picture's Id drops by one with
            // its name rebuilt as "Picture " plus Id - 1, e.g. Id 5 becomes 4 with the name
            // "Picture 3".
            if (IndexCalls > 1)
            {
                ExcelPictureList.RemoveAt(PictureIndex);

                for (int i = PictureIndex; i < ExcelPictureList.Count; i++)
                {
                    ExcelPictureList[i].Id -= 1;

                    ExcelPictureList[i].Name = "Picture " + (ExcelPictureList[i].Id - 1).ToString();
                }
            }
            else
            { 
                // Sole user: the stored image is removed too, so image indexes above it must shift
                // down.
                OriginalImageList.RemoveAt(index);

                ExcelPictureList.RemoveAt(PictureIndex);

                for (int i = 0; i < ExcelPictureList.Count; i++)
                {
                    // After the removal no remaining picture uses index itself, so this lowers
                    // only the indexes that were above it; e.g. removing image 1 of four turns
                    // index 3 into 2, which is then saved as image3.jpeg.
                    if (ExcelPictureList[i]._ImageIndex >= index)
                    {
                        ExcelPictureList[i]._ImageIndex -= 1;
                    }

                    // Ids and names are renumbered only from the removed position onward; earlier
                    // pictures keep theirs.
                    if (i < PictureIndex)
                    {
                        continue;
                    }

                    ExcelPictureList[i].Id -= 1;

                    ExcelPictureList[i].Name = "Picture " + (ExcelPictureList[i].Id - 1).ToString();
                }
            }

            return true;
        }

        ///<summary>
        /// Gets the count of Excel's pictures. 
        ///</summary>
        public int Count
        {
            get
            {
                return ExcelPictureList.Count;
            }
        }

        ///<summary>
        /// Gets the count of original images.
        ///</summary>
        internal int CountOriginalImage
        {
            get
            {
                return OriginalImageList.Count;
            }
        }

        ///<summary>
        /// Access to ExcelPicture in collection.
        ///</summary>
        public ExcelPicture this[int Index]
        {
            get
            {
                return ExcelPictureList[Index];
            }

            // The setter replaces the picture in place without touching the stored images or any
            // Ids.
            set
            {
                ExcelPictureList[Index] = value;
            }
        }
    }

    #endregion
}

namespace BELLAVAN.Spreadsheet
{
    #region Pending Structure

    /// <summary>
    /// Bytes pending to be written at an offset.
    /// </summary>
    internal struct Pending
    {
        public int offset;
        public byte[] encryptBytes;

        /// <summary>
        /// Both values are stored as given; the array reference is kept, not copied.
        /// </summary>
        public Pending(int offset, byte[] encryptBytes)
        {
            this.offset = offset;
            this.encryptBytes = encryptBytes;
        }
    }

    #endregion
}

namespace BELLAVAN.Spreadsheet
{
    #region CompoundFile Class

    #region Using Derectives

    using System;
    using System.Text;
    using System.IO;
    using System.Collections;

    #endregion

    ///<summary>
    /// Class CompoundFile.
    ///</summary>
    internal class CompoundFile
    {
        // Compound File Binary File Format
        // http://msdn2.microsoft.com/en-us/library/aa380374.aspx
        #region Fields

        /// <summary>
        /// Header of XLS file.
        /// </summary>
        public XlsHeader Header;

        /// <summary>
        /// Sector allocation table: entry n holds the number of the sector that follows sector n in
        /// its chain, or a marker such as ENDOFCHAIN, FATSECT or DIFSECT.
        /// </summary>
        public FatTable FAT;

        /// <summary>
        /// Null after reading a file whose header lists no mini FAT sectors.
        /// </summary>
        public MiniFatTable MiniFAT;

        /// <summary>
        /// Regular sectors after the header, numbered from 0 in file order.
        /// </summary>
        public SectorCollection Sectors;

        /// <summary>
        /// Blocks of SECTOR_SIZE_MINI cut from the root entry's stream; the reading constructor
        /// leaves this null unless the file has a mini FAT and the root has a first sector.
        /// </summary>
        public SectorCollection MiniSectors;

        public Directory Directory;

        #endregion

        /// <summary>
        /// Class CompoundFile.
        /// </summary>
        public CompoundFile()
        {
            // Empty parts, ready for building a new file with Save.
            this.Header = new XlsHeader();
            this.FAT = new FatTable();
            this.MiniFAT = new MiniFatTable();
            this.Sectors = new SectorCollection();
            this.MiniSectors = new SectorCollection();
            this.Directory = new Directory();
        }

        /// <summary>
        /// Class CompoundFile.
        /// </summary>
        /// <param name="stream">Stream of the compound file.</param>
        public CompoundFile(Stream stream)
        {
            // The first block read from the stream is the header; every later block read up to the
            // end becomes a numbered sector.
            Sector sect = new Sector(stream);
            this.Header = new XlsHeader(sect);
            this.Sectors = new SectorCollection();

            while (stream.Position != stream.Length)
            {
                sect = new Sector(stream);
                this.Sectors.Add(sect);
            }
            // The FAT and mini FAT are built from the header and the sectors just read, so they
            // must come after the sector loop, and the directory comes after them.
            this.FAT = new FatTable(this);
            this.MiniFAT = null;
            if (this.Header.numSectMiniFat > 0) this.MiniFAT = new MiniFatTable(this);
            this.Directory = new Directory(this);

            // Mini sectors come from the root entry's stream: its FAT chain is followed, and every
            // regular sector in it is split into mini sectors in chain order, so mini sector n is
            // the n-th SECTOR_SIZE_MINI block of that stream.
            if (this.MiniFAT != null && this.Directory.RootStorage.FirstSectorID >= 0)
            {
                MiniSectors = new SectorCollection();

                ArrayList sectorIDs = this.FAT.FindChain(this.Directory.RootStorage.FirstSectorID);
                for (int loop = 0; loop < sectorIDs.Count; loop++)
                {
                    int sectorID = (int)sectorIDs[loop];
                    Stream ministream = this.Sectors[sectorID].GetStream();
                    while (ministream.Position != ministream.Length)
                    {
                        Sector minisect = new Sector(ministream, Sector.SECTOR_SIZE_MINI);
                        this.MiniSectors.Add(minisect);
                    }
                }
            }
            // Stream data is read last, once Sectors, the FAT and any mini sectors are in place.
            this.Directory.ReadStreamData();
        }

        /// <summary>
        /// Saves the streams into a compound file.
        /// </summary>
        /// <param name="Streams">Streams to save.</param>
        /// <param name="StreamNames">Names of the streams.</param>
        /// <returns>Stream of the compound file.</returns>
        public MemoryStream Save(MemoryStream[] Streams, string[] StreamNames)
        {
            // Every stream is laid out as a contiguous run of regular sectors appended after all
            // earlier ones.
            for (int loop = 0; loop < Streams.Length; loop++)
            {
                MemoryStream stream = new MemoryStream();
                // Streams below the cutoff are copied and zero-padded to exactly the cutoff
                // length, so no saved stream needs the mini FAT; the StreamLength recorded below
                // is then the padded size.
                if (Streams[loop].Length < XlsHeader.MiniStreamCutoff)
                {
                    // Avoid to use Mini Fat
                    Streams[loop].WriteTo(stream);
                    stream.SetLength(XlsHeader.MiniStreamCutoff);
                }
                else
                {
                    // Large streams are used as given, so the reads below change the caller's
                    // stream Position.
                    stream = Streams[loop];
                }

                stream.Position = 0;
                DirectoryEntry entry = this.Directory.AddDirectoryEntry(StreamNames[loop]);
                entry.EntryType = 2;
                // The stream's first sector is the next sector number to be added.
                entry.FirstSectorID = this.Sectors.Count;
                entry.StreamLength = (int)stream.Length;
                entry.Data = stream.ToArray();
                while (stream.Position < stream.Length)
                {
                    Sector sect = new Sector(stream);
                    this.Sectors.Add(sect);
                    // After sector n is added the count is n + 1, so the FAT entry for n points to
                    // the sector that follows; e.g. with the FAT and sector list starting empty, a
                    // stream of two sectors gives FAT[0] = 1 and FAT[1] = 2, and the next line
                    // turns FAT[1] into ENDOFCHAIN.
                    this.FAT.Add(this.Sectors.Count);
                }
                // Closes the chain at the stream's last sector.
                this.FAT[this.FAT.Count - 1] = Sector.ENDOFCHAIN;
            }

            // The directory stream follows all data streams, and its start sector is recorded in
            // the header.
            this.Header.sectDirStart = this.Sectors.Count;
            MemoryStream dirstream = this.Directory.SaveStreamData();
            while (dirstream.Position < dirstream.Length)
            {
                Sector sect = new Sector(dirstream);
                this.Sectors.Add(sect);
                this.FAT.Add(this.Sectors.Count);
            }
            this.FAT[this.FAT.Count - 1] = Sector.ENDOFCHAIN;

            MemoryStream fatstream;
            Sector fatsect;
            // FAT sectors are added until they cover the whole FAT: each pass marks one more
            // sector as FATSECT, which itself adds an entry, then copies the next sector-sized
            // slice of the FAT into a new sector. The loop ends once the slice just taken reaches
            // the end of the FAT stream.
            do
            {
                this.FAT.Add(Sector.FATSECT);
                fatstream = this.FAT.GetStream();
                fatstream.Position = this.Header.numSectFat * Sector.SECTOR_SIZE;
                fatsect = new Sector(fatstream);
                this.Sectors.Add(fatsect);
                this.Header.numSectFat++;
            }
            while (fatstream.Position < fatstream.Length);
            // The FAT sectors are the last numSectFat sectors added, so they are numbered
            // consecutively from this value.
            int fatsectid = this.Sectors.Count - this.Header.numSectFat;
            int loop2;
            // The header lists at most 109 FAT sector numbers; any further FAT sectors are handled
            // through the DIF sectors below.
            for (loop2 = 0; loop2 < this.Header.numSectFat && loop2 < 109; loop2++)
            {
                this.Header.sectFat[loop2] = fatsectid++;
            }

            if (this.Header.numSectFat > 109)
            {
                do
                {
                    // When a DIF sector already exists, its last 4 bytes are overwritten with the
                    // number the next sector will receive, chaining the DIF sectors together.
                    if (this.Header.numSectDif > 0)
                    {
                        MemoryStream stm = this.Sectors[this.Sectors.Count - 1].GetStream();
                        BinaryWriter bw = new BinaryWriter(stm);
                        stm.Position = stm.Length - 4;
                        bw.Write(this.Sectors.Count);
                    }
                    // Each new sector is marked DIFSECT in the FAT, and its content is read from
                    // the FAT stream at the offset computed below; the loop stops once that read
                    // reaches the end of the FAT stream.
                    this.FAT.Add(Sector.DIFSECT);
                    fatstream = this.FAT.GetStream();
                    fatstream.Position = (109 + this.Header.numSectDif) * Sector.SECTOR_SIZE;
                    fatstream.Position -= 4 * this.Header.numSectDif;
                    fatsect = new Sector(fatstream);
                    this.Sectors.Add(fatsect);
                    this.Header.numSectDif++;
                }
                while (fatstream.Position < fatstream.Length);
                // The DIF sectors are the last ones added, so the first of them lies numSectDif
                // back from the end.
                this.Header.sectDifStart = this.Sectors.Count - this.Header.numSectDif;
            }

            // The output is the header block followed by all sectors in number order.
            MemoryStream result = new MemoryStream();

            this.Header.GetStream().WriteTo(result);

            this.Sectors.GetStream().WriteTo(result);

            return result;
        }

        /// <summary>
        /// Method FindStream.
        /// </summary>
        /// <param name="StreamName">Name of the stream.</param>
        /// <returns>Data of the stream.</returns>
        public MemoryStream FindStream(string StreamName)
        {
            // The search starts at the root storage; a missing name raises IOException rather than
            // returning null.
            DirectoryEntry de = this.Directory.FindDirectoryEntry(this.Directory.RootStorage, StreamName);
            if (de != null)
            {
                // The returned stream wraps the entry's data array.
                return new MemoryStream(de.Data);
            }
            else
            {
                throw new IOException("Stream [" + StreamName + "] was not found.");
            }
        }
    }

    #endregion
}

namespace BELLAVAN.Spreadsheet
{
    #region DirectoryTree Class

    using System;

    ///<summary>
    /// A utility class to build the directory tree.
    ///</summary>
    internal class DirectoryTree
    {
        /// <summary>
        /// Build the directory tree with depth-First traversal (pre-order).
        /// </summary>
        /// <param name="rootEntry">The storage entry that represents the root directory of the file.</param>
        public static void Build(DirectoryEntry rootEntry)
        {
            // A root with no members is left unchanged.
            if (rootEntry.Members.Count > 0)
            {
                // The root's member tree node becomes the ID of the red-black tree root built from
                // its members.
                rootEntry.MembersTreeNodeDID = BuildStorageEntry(rootEntry);
            }
        }

        ///<summary>
        ///Build the directory tree of the storage entry.
        ///</summary>
        ///<param name="storageEntry">The storage entry that builds directory tree on.</param>
        private static int BuildStorageEntry(DirectoryEntry storageEntry)
        {
            RedBlackTree<DirectoryEntry> mTree = new RedBlackTree<DirectoryEntry>();
            foreach (DirectoryEntry entry in storageEntry.Members.Values)
            {
                mTree.Add(entry);
            }

            DirectoryEntry node;
            // An in-order walk in which every member records its color and its children's IDs, so
            // the stored tree mirrors the in-memory one.
            foreach (RedBlackTreeNode<DirectoryEntry> rbNode in mTree.InorderTreeWalk(mTree.Root))
            {
                node = rbNode.Data;
                node.NodeColor = GetNodeColor(rbNode.Color);
                node.LeftChildDID = GetNodeID(rbNode.Left);
                node.RightChildDID = GetNodeID(rbNode.Right);

                // Entries with members become storages (type 1) and are built recursively; all
                // others become streams (type 2) with no member tree (-1), so a storage without
                // members is stored with the stream type.
                if (node.Members.Count > 0)
                {
                    node.EntryType = 1;
                    node.MembersTreeNodeDID = BuildStorageEntry(node);
                }
                else
                {
                    node.EntryType = 2;
                    node.MembersTreeNodeDID = -1;
                }
            }
            // At least one member is needed because Root.Data is read; this method is only called
            // when Members is non-empty.
            return mTree.Root.Data.ID;
        }

        /// <summary>
        ///Get the ID of the node in the directory tree node.
        /// </summary>
        /// <param name="node">The tree node that its unique ID will be got.</param>
        /// <returns> The ID of the node.</returns>
        private static int GetNodeID(RedBlackTreeNode<DirectoryEntry> node)
        {
            // Nil is the sentinel for a missing child and maps to -1, the value stored in
            // LeftChildDID or RightChildDID when there is no child.
            if (node == RedBlackTreeNode<DirectoryEntry>.Nil)
            {
                return -1;
            }

            return node.Data.ID;
        }

        /// <summary>
        /// Get the color value .
        /// </summary>
        /// <param name="nodeColor">The enum NodeColor.</param>
        /// <returns>Return 0 for red, 1 for black.</returns>
        private static byte GetNodeColor(NodeColor nodeColor)
        {
            // Black maps to 1 and red to 0; any other enum value throws ArgumentException.
            switch (nodeColor)
            {
                case NodeColor.Black:
                    return 1;

                case NodeColor.Red:
                    return 0;

                default:
                    throw new ArgumentException();
            }
        }
    }

    #endregion
}
