using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace BELLAVAN.Spreadsheet
{
    /// <summary>
    /// Sector of xls file
    /// </summary>
    /// <remarks>Incapsulate the logic work with sector of CompoundFile structure</remarks>
	class Sector
	{
		/// <summary>
		/// End of Chain sector magic number
		/// </summary>
		public const int ENDOFCHAIN = -2;
		/// <summary>
		/// Free sector magic number
		/// </summary>
		public const int FREESECT = -1;
		/// <summary>
		/// Fat sector magick number
		/// </summary>
		public const int FATSECT = -3;
		/// <summary> 
		/// Dif sector magick number
		/// </summary>
		public const int DIFSECT = -4;
		
		/// <summary>
		/// Size of sector in byte
		/// </summary>
		public const int SECTOR_SIZE = 512;
		/// <summary>
		/// Size of mini sector in byte
		/// </summary>
		public const int SECTOR_SIZE_MINI = 64;

		/// <summary>
		/// Data buffer
		/// </summary>
		public byte[] data; 

		/// <summary>
		/// Initialize an instance of the Sector class.
		/// </summary>
		/// <param name="stream">A stream contains sector data.</param>
		public Sector(Stream stream)
		{
			// Uses the standard sector size; mini sectors must go through the two-argument
			// constructor.
			ReadSector(stream, SECTOR_SIZE);
		}

		/// <summary>
		/// Initialize an instance of the Sector class.
		/// </summary>
		/// <param name="stream">A stream contains sector data.</param>
		/// <param name="SectorSize">Size of sector in byte</param>
		public Sector(Stream stream, int SectorSize)
		{
			ReadSector(stream, SectorSize);
		}

		/// <summary>
		/// Read sector from stream
		/// </summary>
		/// <param name="stream">A stream contains sector data.</param>
		/// <param name="SectorSize">Size of sector in byte</param>
        public void ReadSector(Stream stream, int SectorSize)
		{
			// A new array per read, so bytes the stream cannot supply stay zero. Each read
			// advances the stream, so consecutive calls take consecutive sectors.
			data = new byte[SectorSize];
			stream.Read(data, 0, SectorSize);
		}

		/// <summary>
		/// Returns a new instance of the MemoryStream class based on the sector.
		/// </summary>
		/// <returns>A  new instance of the MemoryStream class based on the sector.</returns>
		public MemoryStream GetStream()
		{
			// The MemoryStream wraps this same array without copying it, so writes through the
			// stream change data.
			return new MemoryStream(this.data);
		}
	}

	#region ExcelHelperClasses
	/// <summary>
	/// Holds styles in insertion order; the order is kept when writing, so an index returned by the
	/// indexer matches the written position.
	/// </summary>
	class DefinedStyleCollection
	{
		List<DefinedStyle> Styles;

		public DefinedStyleCollection()
		{
			Styles = new List<DefinedStyle>();
		}

		internal void AddStyle(DefinedStyle NewStyle)
		{
            Styles.Add(NewStyle);
		}

		internal DefinedStyle this[int index]
		{
			get
			{
				return Styles[index];
			}
		}

		internal int Count
		{
			get
			{
				return Styles.Count;
			}
		}

		internal void WriteTo(WorkbookWriter writer)
		{
			// Styles are written in list order, which must match the indexes other records use.
			for (int count = 0; count < Styles.Count; count ++)
			{
                Styles[count].WriteTo(writer);
			}
		}
	}

	/// <summary>
	/// Rows and columns are widened into int and short fields, but the file stores them in fewer
	/// bits, as the constructor shows.
	/// </summary>
	struct SHRFMLA
	{
		public int FirstRow;
		public int LastRow;
		public short FirstCol;
		public short LastCol;
		public byte NumOfExistFORMULA;
		public short Length;
		public byte[] Data;

		public byte[] RPN;
		public string FormulaString;

		/// <summary>
		/// SHRFMLA
		/// </summary>
		/// <remarks>
		/// Constructor generates information from GenericBiff with type 000004BCh, that
		/// describe behavior of SHARED_FMLA records.
		/// </remarks>
		/// <param name="Biff">Instance of GenericBiff.</param>
		public SHRFMLA(GenericBiff Biff)
		{
			try
			{
				MemoryStream biffStream = new MemoryStream(Biff.Data);
				BinaryReader biffReader = new BinaryReader(biffStream);
				// Record layout: two 16-bit rows, two 8-bit columns, one skipped byte, a count
				// byte, a 16-bit length, then that many formula bytes.
				FirstRow = biffReader.ReadUInt16();
				LastRow = biffReader.ReadUInt16();
				FirstCol = biffReader.ReadByte();
				LastCol = biffReader.ReadByte();
				biffReader.ReadByte();
				NumOfExistFORMULA = biffReader.ReadByte();
				Length = biffReader.ReadInt16();
				Data = new byte[Length];
				// ReadBytes replaces the array allocated above and can return fewer than Length
				// bytes at the end of the record.
				Data = biffReader.ReadBytes(Length);

				// The parsed form starts empty and is filled later, outside this constructor.
				RPN = new byte[0];
				FormulaString = "";
			}
			catch (Exception e)
			{
				// Any read failure, including a record that is too short, is rethrown as a format
				// error with the original as the inner exception.
				throw new ExcelDataFormatException("Invalid data of RSTRING record.", e);
			}
		}
	}
    /// <summary>
    /// DIF table contain information about location of sector chain in CompoundElement structure
    /// </summary>
    /// <remarks>Recursive structure that extends FAT table</remarks>
    class DifTable
    {
        /// <summary>
		/// 512 byte in DIFT sector, 4 of it use for pointer to next DIF
		/// The number less by 1 because 508-th element is the pointer
        /// </summary>
        private const byte blockNumber = 127;
        
        /// <summary>
        /// DIF Table
        /// </summary>
        /// <remarks>Internal representation of the DIF table</remarks>
        public List<int> difTable;

        /// <summary>
        /// Initialize a new instance of the <see cref="DifTable"/> class. 
        /// </summary>
        /// <param name="CompoundFile">Instance of the <see cref="CompoundFile"/> class.</param>
        public DifTable(CompoundFile CompoundFile)
        {
            // Reads the chain of DIF sectors that extends the FAT. Each 512-byte sector holds 128
            // four-byte entries: 127 FAT sector indexes, then the next DIF sector index at byte
            // 508 (127 * 4).
            SectorCollection sectors = CompoundFile.Sectors;
            
            int currentIndex = CompoundFile.Header.sectDifStart;
            int numberOFDif = CompoundFile.Header.numSectDif;
            difTable = new List<int>();
            HashSet<int> visitedSectors = new HashSet<int>();
            //Read the DIF table
            for (int i = 0; i < numberOFDif; i++)
            {
                // A negative index, such as ENDOFCHAIN, ends the chain before the header count is
                // reached.
                if (currentIndex < 0)
                    break;
                // Revisiting a sector would loop forever, so a repeated index is rejected.
                if (!visitedSectors.Add(currentIndex))
                    throw new ExcelDataFormatException("The DIF sector chain contains a loop.");
                Sector currentSector = sectors[currentIndex];
                
                for(int j = 0; j < blockNumber; j++)
                {
                    //Save sector index
                    int sectorIndex = BitConverter.ToInt32(currentSector.data, 4 * j);
                    // Zero or any negative marker ends the entries of this sector, though the
                    // next-sector pointer is still followed.
                    if (sectorIndex <= 0)
                        break;
                    difTable.Add(sectorIndex);
                }
                //Get next index of DIF sector
                currentIndex = BitConverter.ToInt32(currentSector.data, 508);
            }
        }
        /// <summary>
        /// Obtains the index of sector by given number
        /// </summary>
        public int this[int Number]
        {
            get
            {
                return difTable[Number];
            }
        }
        /// <summary>
        /// Get the size of DIF table
        /// </summary>
        public int Count
        {
            get
            {
                // The constructor always sets the list, so this throws only if the field is
                // cleared from outside.
                if (difTable != null)
                    return difTable.Count;
                else 
                    throw new ArgumentException("The DIF table is null.");
            }
        }
    }
	#endregion

	#region Functions
	/// <summary>
	/// DepreciationFunction for Excel
	/// </summary>
	class FunctionSLN : Function
	{
		/// <summary>
		/// Initialize a new instance of the <b>FunctionSLN</b> class. 
		/// </summary>
		/// <param name="locationId">Country version of Excel.</param>
		public FunctionSLN(int locationId)
		{
			// locationId indexes this table directly, so a value outside 0 to 6 throws
			// IndexOutOfRangeException.
			string[] Names = {"SLN", "LINAVS", "LIA", "SLN", "AMORLIN", 
								 "AMMORT.COST", "AMORT"};
			_ID = 142;
			_Name = "SLN";
			base.LocalName = Names[locationId];
			_MinPar = 3;
			_MaxPar = 3;
			_RetClass = 'V';
			// All three arguments are value-class parameters.
			_ParamClass = new char[_MaxPar];
			for (int i = 0; i < _MaxPar; i++)
				_ParamClass[i] = 'V';
		}
		/// <summary>
		/// Calculate the straight-line depreciation of an asset for one period.
		/// </summary>
		public override object Calculate(object[] Values)
		{
			double[] doubleValues = Functions.ObjectToDouble(Values);
			// Plain double division: a zero in Values[0] yields Infinity or NaN rather than an
			// exception.
			return (doubleValues[2] - doubleValues[1]) / doubleValues[0];
		}
	}

	/// <summary>
	/// Rounding-up function for Excel.
	/// </summary>
	class FunctionROUNDUP : Function
	{
		/// <summary>
		/// Initialize a new instance of the <b>FunctionROUNDUP</b> class. 
		/// </summary>
		/// <param name="locationId">Country version of Excel.</param>
		public FunctionROUNDUP(int locationId)
		{
			string[] Names = {"ROUNDUP", "AVRUND.OPP", "AUFRUNDEN", "REDONDEAR.MAS", 
								 "ARRONDI.SUP", "ARROTONDA.PER.ECC", "ARRED.PARA.CIMA"};
			_ID = 212;
			_Name = "ROUNDUP";
			base.LocalName = Names[locationId];
			_MinPar = 2;
			_MaxPar = 2;
			_RetClass = 'V';
			_ParamClass = new char[_MaxPar];
			_ParamClass[0] = 'V';
			_ParamClass[1] = 'V';
		}
		/// <summary>
		/// Rounds a number up, away from zero.
		/// </summary>
		public override object Calculate(object[] Values)
		{
			// DValues[0] holds the digit count and DValues[1] the number being rounded.
			double[] DValues = Functions.ObjectToDouble(Values);
			int signX = Math.Sign(DValues[0]);
			double step = 0;
			// Positive digits give step = 10^-digits; for example, 2 gives 0.1 * 0.1 = 0.01.
			if (signX > 0)
			{
				step = 0.1;
				DValues[0] = Math.Abs(DValues[0]);
				for (byte i = 1; i < DValues[0]; i++)
				{
					step *= 0.1;
				}
			}
			// Zero digits round to whole numbers.
			if (signX == 0)
				step = 1;
			// Negative digits give step = 10^|digits|; for example, -2 gives 100.
			if (signX < 0)
			{
				step = 10;
				DValues[0] = Math.Abs(DValues[0]);
				for (byte i = 1; i < DValues[0]; i++)
				{
					step *= 10;
				}
			}

			double Div = DValues[1] / step;
			double TrDiv = Math.Truncate(Div);
			// Any fractional part moves the quotient one unit away from zero, so the sign of the
			// number is preserved. Example: 3.141 with step 0.01 gives 314.1, which truncates to
			// 314, then becomes 315, so the result is 3.15.
			if (Div - TrDiv != 0)
			{
				TrDiv += Math.Sign(Div);
			}
			return TrDiv * step;
		}
	}
	#endregion

	/// <summary>
	/// Describes an individual cell's hyperlink information.
	/// </summary>
	/// <remarks>
	/// Hyperlinks can be used to generate anchor tags, launch applications 
	/// with specific files, launch a web site, or open another open Microsoft 
	/// Excel document. Use the members of this class to get information about 
	/// a cell's hyperlink.
	/// </remarks>
	/// <example>
	/// This example illustrates writing a hyperlink in an Excel spreadsheet.
	/// <code>
	/// BasicExcelCell cell = myWorksheet.Cells[1, 1];
	/// cell.Value = "Find more about this on the Internet.";
	/// cell.Hyperlink.Link = "http://www.google.com/search?hl=en&q=how+to+write+to+excel";
	/// </code>
	/// </example>
	public class ExcelCellHyperlink 
	{
		#region File Monikers
        /// <summary>
        /// Initializes a new instance of the <see cref="ExcelCellHyperlink"/> class.
        /// </summary>
        /// <param name="Cell">The parent cell.</param>
        internal ExcelCellHyperlink( BasicExcelCell Cell )
        {
            // The hyperlink writes back into this cell's type, style and value, so the cell must
            // be set.
            this.ParentCell = Cell;
        }
        #endregion

		#region Private Vars
		BasicExcelCell ParentCell;
		internal string _Link;
		internal string _Tooltip;
		internal string _Description;
		private TypeOfHyperlink _TypeLink = TypeOfHyperlink.NONE;
		/// <summary>
		/// The first header place. This data its unchangeable.
		/// </summary>
		private readonly byte[] _StreamVersion = {0xD0, 0xC9, 0xEA, 0x79, 0xF9, 0xBA, 0xCE, 0x11, 0x8C, 0x82, 0x00, 0xAA, 0x00, 0x4B, 0xA9, 0x0B};
		
		/// <summary>
		/// The url moniker.
		/// </summary>
		private readonly byte[] UrlMonikerGuid = {0xE0, 0xC9, 0xEA, 0x79, 0xF9, 0xBA, 0xCE, 0x11, 0x8C, 0x82, 0x00, 0xAA, 0x00, 0x4B, 0xA9, 0x0B};

		/// <summary>
		/// The file moniker.
		/// </summary>
		private readonly byte[] FileMonikerGuid = { 0x03, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 };

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets or sets the hyperlink address or local file path.
		/// </summary>
		public string Link
		{
			get 
			{ 
				return _Link; 
			}
			set
			{
				this._TypeLink = GetTypeOfHyperlink(ref value);		
                this._Link = value;
				if (this._TypeLink != TypeOfHyperlink.NONE)
				{
					// A recognised link turns the cell into a hyperlink cell with palette colour 4
					// and a single underline.
					ParentCell.CellType = TypeOfCells.Hyperlink;					
					ParentCell.Style.Font._Color = ColorPalette.GetColor(4);
					ParentCell.Style.Font._Underline = TypeOfUnderline.Single;
				}
				else
				{
					// With no link, the cell value is cleared, so the next branch sets the
					// description (and the cell value) to the null or empty link.
					ParentCell.Value = null;					
				}

				if (ParentCell.Value == null)
				{
					this.Description = value;
				}
				else
				{
					// An existing cell value becomes the description without being written back to
					// the cell.
					this._Description = ParentCell.Value.ToString();
				}
			}
		}

        /// <summary>
        /// Gets or sets the hyperlink description.
        /// </summary>
        public string Description
        {
            get { return _Description; }
            set 
            { 
                _Description = value;
                // Writes the backing field directly so that the description always becomes the
                // cell's shown value.
                ParentCell._Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the hyperlink tooltip.
        /// </summary>
        /// <exception cref="System.Exception">
        /// Throw when length of assigned string in method <see cref="Tooltip"/> is largest that 256 or lowest that 2.
        /// </exception>
        public string Tooltip
        {
            get
            {
                return _Tooltip;
            }
            set 
            {
                // Accepts lengths 2 to 256 inclusive. A null value throws NullReferenceException
                // when Length is read.
                if (value.Length < 2 || value.Length > 256)
                {
                    throw new Exception("Incorrect length of Help string. Length of Help string must be greater than or equal to 2 and less than or equal to 256.");
                }
                _Tooltip = value; 
            }
        }
        #endregion

		#region Internal Properties
		/// <summary>
		/// Used for everything EXCEPT books.
		/// </summary>
		internal TypeOfHyperlink TypeOfLink
		{
			get
			{
				return _TypeLink;
			}
			set
			{
				_TypeLink = value;
			}
		}	

		/// <summary>
		/// The first header place. This data its unchangeable.
		/// </summary>
		internal byte[] StreamVersion
		{
			get
			{
				return _StreamVersion;
			}
		}
		/// <summary>
		/// For type URL, equal to UrlMonikerGuid.
		/// For type FILE, equal to FileMonikerGuid.
		/// </summary>
		internal byte[] MonikerGuid
		{
			// Every type except URL, including BOOKMARK and NONE, gets the file moniker.
			get
			{
				if (_TypeLink == TypeOfHyperlink.URL)
					return UrlMonikerGuid;
				else
					return FileMonikerGuid;
			}
		}
		#endregion

		#region Internal Methods
        /// <summary>
        /// Identify the link type.
        /// </summary>
        /// <param name="Link">The link.</param>
        /// <returns>Type of found link.</returns>
        internal TypeOfHyperlink GetTypeOfHyperlink(ref string Link)
		{
			// Null and empty strings are NONE; every other non-empty string ends as URL or
			// BOOKMARK.
			if (Link != null)
			{
				if (Link != "")
				{
				// Check if it's a URL
					if (Link.Length >= 7)
					{                        
						// Only these exact lowercase prefixes are matched here; other text goes on
						// to the checks below.
						if (Link.Substring(0, 7) == "http://")
						{
							return TypeOfHyperlink.URL;
						}
                        else if (Link.Substring(0, 7) == "mailto:")
                        {
                            return TypeOfHyperlink.URL;
                        }
					}

                    if (Link.Length >= 4)
                    {
                        if (Link.Substring(0, 4) == "www.")
                        {
                            Link = Link.Insert(0, "http://");
                            return TypeOfHyperlink.URL;
                        }
                    }
				// Check if it's a same-sheet bookmark
					string[] WorksheetsNames = ParentCell.ParentWsheet.ParentWbook.Worksheets.Names;
					// Text before the first '!' is treated as a sheet name; without '!' the whole
					// link is compared.
					string[] SplitLink = Link.Split('!');
					string BookmarkWSheetName = SplitLink[0];
					// A quoted name loses its first and last characters, so 'My Sheet'!A1 matches
					// the sheet My Sheet. This needs at least one character in the link before
					// '!'.
					if (BookmarkWSheetName[0] == '\'')
					{
						BookmarkWSheetName = BookmarkWSheetName.Remove(0, 1);
						BookmarkWSheetName = BookmarkWSheetName.Remove(BookmarkWSheetName.Length - 1);
					}
					for (int counter = 0; counter < WorksheetsNames.Length; counter ++)
					{
						if (BookmarkWSheetName == WorksheetsNames[counter])
						{
							return TypeOfHyperlink.BOOKMARK;
						}
					}

					// Only links with a file extension are treated as file paths below.
					if (Path.GetExtension(Link).Length > 0)
					{
						if (Link.Length >= 4)
						{
							// Check whether the link starts with one of the available drives
							string[] arrayDrives = System.IO.Directory.GetLogicalDrives();
							// The first three characters are compared with entries such as "C:\",
							// so an absolute path on a present drive is kept unchanged.
							string driveLetter = Link.Substring(0, 3);
							driveLetter = driveLetter.ToUpper();
							for (int count = 0; count < arrayDrives.Length; count++)
							{
								if (driveLetter == arrayDrives[count])
								{
									return TypeOfHyperlink.URL;
								}
							}
						}

						// Resolves a relative path against the current directory, with one ".."
						// removing one trailing directory. Example: a current directory of
						// C:\work\books and "../data/a.xls" give C:\work\data\a.xls.
						string PreviousDirectory = System.IO.Directory.GetCurrentDirectory();
						SplitLink = Link.Split('/');
						string[] splittedDirectory = PreviousDirectory.Split('\\');
						int countUp = 0;
						// Relative path
						for (int counter = 0; counter < SplitLink.Length; counter ++)
						{
							if (SplitLink[counter] == "..")
							{
								countUp ++;
							}
						}
						Link = "";
						for (int counter = 0; counter < splittedDirectory.Length - countUp; counter ++)
						{
							Link += splittedDirectory[counter] + "\\";
						}
						// Starts at countUp, which assumes every ".." segment comes before the
						// names.
						for (int counter = countUp; counter < SplitLink.Length; counter ++)
						{
							Link += SplitLink[counter];
							Link += "\\";
						}
						// Drops the trailing backslash added after the last segment.
						Link = Link.Substring(0, Link.Length - 1);
						return TypeOfHyperlink.URL;
					}
					return TypeOfHyperlink.URL;
				}
				else
					return TypeOfHyperlink.NONE;
			}
			return TypeOfHyperlink.NONE;
			
		}
		#endregion
    }

    /// <summary>
    /// Structure contains information about picture.
    /// </summary>
    /// <remarks>
    /// Incapsulate the logic work with pictures.
    /// </remarks>
    public class ExcelPicture
    {
        #region Private variables
        ExcelPictureCollection _ParentCollection;
        internal int _ImageIndex = 0;
        private string _Name;
        private ExcelCellAnchor _Anchor;
        private string _Descriptor;
        private int _Id;
        private int _imgType;
        private ExcelChart _Chart;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ExcelPicture"/> class.
        /// </summary>
        /// <param name="ParentCollection">The parent collection.</param>
        internal ExcelPicture(ExcelPictureCollection ParentCollection)
        {
            this._ParentCollection = ParentCollection;
            _Anchor = new ExcelCellAnchor();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExcelPicture"/> class.
        /// </summary>
        /// <param name="XmlAnchorTag">The XML anchor tag.</param>
        /// <param name="DrawingPart">The drawing part.</param>
        /// <param name="ParentCollection">The parent collection.</param>
        internal ExcelPicture(XmlNode XmlAnchorTag, BELLAVAN.Packaging.PackagePart DrawingPart, ExcelPictureCollection ParentCollection)
        {
            // 3 stays only when the anchor holds neither xdr:pic (0) nor xdr:graphicFrame (1).
            _imgType = 3;
            _Anchor = new ExcelCellAnchor();
            _ParentCollection = ParentCollection;
            foreach(XmlAttribute attr in XmlAnchorTag.Attributes)
            {
                if (attr.Name == "editAs")
                {
                    _Anchor.EditAs = attr.Value;
                    break;
                }
            }
            // Anchors without an editAs attribute are treated as two-cell anchors.
            if (_Anchor.EditAs == null)
            {
                _Anchor.EditAs = "twoCell";
            }
            foreach (XmlNode node in XmlAnchorTag.ChildNodes)
            {
                switch (node.Name)
                {
                    case "xdr:from":
                        {
                            _Anchor.From = new ExcelCellAnchorAddress(node);
                            break;
                        }
                    case "xdr:to":
                        {
                            _Anchor.To = new ExcelCellAnchorAddress(node);
                            break;
                        }
                    case "xdr:pic":
                        {
                            _imgType = 0;
                            this.ReadPictureProperties(node, DrawingPart);
                            break;
                        }
                    case "xdr:graphicFrame":
                        {
                            _imgType = 1;
                            this.ReadGraphicProperties(node, DrawingPart);
                            break;
                        }
                }
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Reads the BLIP fill information.
        /// </summary>
        /// <param name="BlipFillTag">The BLIP fill tag.</param>
        /// <param name="DrawingPart">The drawing part.</param>
        private void ReadBlipFillInformation(XmlNode BlipFillTag, BELLAVAN.Packaging.PackagePart DrawingPart)
        {
            foreach (XmlNode node in BlipFillTag.ChildNodes)
            {
                switch (node.Name)
                {
                    case "a:blip":
                        {
                            XmlAttribute attr = node.Attributes["r:embed"];
                            // A relationship target such as "../media/image1.png" becomes the
                            // package path "/xl/media/image1.png".
                            Uri blipUri = new Uri(DrawingPart.GetRelationship(attr.Value
                                ).TargetUri.OriginalString.Replace("..", "/xl"), UriKind.Relative);
                            System.Drawing.Image img = System.Drawing.Image.FromStream(
                                new MemoryStream(DrawingPart.Package.GetPart(blipUri).PartData));
                            // Goes through the Image setter, so the picture is added to the parent
                            // collection and any unset Id, Name and Descriptor are filled.
                            this.Image = img;
                            break;
                        }
                    case "a:srcRect":
                        {
                            break;
                        }
                    case "a:stretch":
                        {
                            break;
                        }
                    case "a:tile":
                        {
                            break;
                        }
                    // Any child not listed above stops loading with a format error.
                    default:
                        {
                            throw new ExcelDataFormatException("Unknown name of child node of xdr:blipFill tag. Name of child node - "
                                        + node.Name + ".");
                        }
                }
            }
        }

        /// <summary>
        /// Reads the non visual drawing properties.
        /// </summary>
        /// <param name="XdrcNvPr">The XDR c nv pr.</param>
        private void ReadNonVisualDrawingProperties(XmlNode XdrcNvPr)
        {
            foreach (XmlNode node in XdrcNvPr.ChildNodes)
            {
                // Only the first xdr:cNvPr child is read; the break below skips the rest.
                if (node.Name == "xdr:cNvPr")
                {
                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        switch (attr.Name)
                        {
                            case "id":
                                {
                                    // The id must parse as an integer, or loading stops with a
                                    // format error.
                                    if (int.TryParse(attr.Value, out _Id) == false)
                                    {
                                        throw new ExcelDataFormatException("Incorrect value of \"id\" attribute of xdr:cNvPr tag. Value of \"id\" attribute = "
                                            + attr.Value + ".");
                                    }
                                    break;
                                }
                            case "name":
                                {
                                    _Name = attr.Value;
                                    break;
                                }
                            case "descr":
                                {
                                    _Descriptor = attr.Value;
                                    break;
                                }
                            // The hidden flag is accepted but not kept.
                            case "hidden":
                                {
                                    break;
                                }
                            // An unknown attribute stops loading, unlike unknown children of
                            // xdr:pic, which are ignored.
                            default:
                                {
                                    throw new ExcelDataFormatException("Unknown name of attribute of xdr:cNvPr tag. Name of attribute - "
                                        + attr.Name + ".");
                                }
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the picture properties.
        /// </summary>
        /// <param name="XdrPicTag">The XDR pic tag.</param>
        /// <param name="DrawingPart">The drawing part.</param>
        private void ReadPictureProperties(XmlNode XdrPicTag, BELLAVAN.Packaging.PackagePart DrawingPart)
        {
            foreach (XmlNode node in XdrPicTag.ChildNodes)
            {
                switch (node.Name)
                {
                    case "xdr:nvPicPr":
                        {
                            this.ReadNonVisualDrawingProperties(node);
                            break;
                        }
                    case "xdr:blipFill":
                        {
                            this.ReadBlipFillInformation(node, DrawingPart);
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Reads the graphic properties.
        /// </summary>
        /// <param name="XdrgraphicFrameTag">The XDR graphic frame tag.</param>
        /// <param name="DrawingPart">The drawing part.</param>
        private void ReadGraphicProperties(XmlNode XdrgraphicFrameTag, BELLAVAN.Packaging.PackagePart DrawingPart)
        {
            foreach (XmlNode node in XdrgraphicFrameTag.ChildNodes)
            {
                switch (node.Name)
                {
                    case "xdr:xfrm":
                        {
                            break;
                        }
                    case "xdr:nvGraphicFramePr":
                        {
                            this.ReadNonVisualDrawingProperties(node);
                            break;
                        }
                    case "a:graphic":
                        {
                            this.ReadGraphicInformation(node, DrawingPart);
                            break;
                        }
                    // Unlike ReadPictureProperties, an unexpected child of a graphic frame is a
                    // format error.
                    default:
                        {
                            throw new ExcelDataFormatException("Unknown name of child element of xdr:graphicFrame. Name of child element - "
                                + node.Name + ".");
                        }
                }
            }
        }

        /// <summary>
        /// Reads the graphic information.
        /// </summary>
        /// <param name="agraphic">The agraphic.</param>
        /// <param name="DrawingPart">The drawing part.</param>
        private void ReadGraphicInformation(XmlNode agraphic, BELLAVAN.Packaging.PackagePart DrawingPart)
        {
            // Only the first child of a:graphic (the graphic data element) is searched, and only
            // its first c:chart is loaded.
            foreach (XmlNode node in agraphic.ChildNodes[0].ChildNodes)
            {
                if (node.Name == "c:chart")
                {
                    XmlAttribute attr = node.Attributes["r:id"];
                    Uri chartUri = new Uri(DrawingPart.GetRelationship(attr.Value
                                ).TargetUri.OriginalString.Replace("..", "/xl"), UriKind.Relative);
                    BELLAVAN.Packaging.PackagePart ChPart = DrawingPart.Package.GetPart(chartUri);
                    this._Chart = new ExcelChart(this, ChPart);
                    break;
                }
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Sets the picture position.
        /// </summary>
        /// <param name="FromRow">From row.</param>
        /// <param name="FromColumn">From column.</param>
        public void SetPosition(int FromRow, int FromColumn)
        {
            Anchor.From.Row = FromRow;
            Anchor.From.RowOffset = 0;
            Anchor.From.Column = FromColumn;
            Anchor.From.ColumnOffset = 0;
            // Needs Image to be set; the anchor is extended row by row and column by column until
            // it covers the image size.
            int Height = this.Image.Size.Height;
            int Width = this.Image.Size.Width;
            int controlHeight = 0;
            int controllWidth = 0;
            int iterator = FromRow;
            while (true)
            {
                // Example: an image 50 high starting on row 3 with rows 20 high covers rows 3, 4
                // and 5 (60 in total), so To.Row is 5 and To.RowOffset is 20 - (60 - 50) = 10.
                controlHeight += _ParentCollection.ParentWorksheet._Rows[iterator].Height;
                if (controlHeight >= Height)
                {
                    Anchor.To.Row = iterator;
                    // The offset is how far into the last row the image reaches.
                    Anchor.To.RowOffset = _ParentCollection.ParentWorksheet._Rows[iterator].Height - (controlHeight - Height);
                    break;
                }
                iterator++;
            }
            iterator = FromColumn;
            while (true)
            {
                controllWidth += _ParentCollection.ParentWorksheet.ColumnWidths.GetColumnWidth(iterator);
                if (controllWidth >= Width)
                {
                    Anchor.To.Column = iterator;
                    // The offset is how far into the last column the image reaches.
                    Anchor.To.ColumnOffset = _ParentCollection.ParentWorksheet.ColumnWidths.GetColumnWidth(iterator) - (controllWidth - Width);
                    break;
                }
                iterator++;
            }
        }

        /// <summary>
        /// Sets the position.
        /// </summary>
        /// <param name="FromRow">The from row.</param>
        /// <param name="FromColumn">The from column.</param>
        /// <param name="ToRow">To row.</param>
        /// <param name="ToColumn">To column.</param>
        public void SetPosition(int FromRow, int FromColumn, int ToRow, int ToColumn)
        {
            // Offsets are left as they were; use the eight-argument overload to set them.
            Anchor.From.Row = FromRow;
            Anchor.From.Column = FromColumn;
            Anchor.To.Row = ToRow;
            Anchor.To.Column = ToColumn;
        }

        /// <summary>
        /// Sets the position.
        /// </summary>
        /// <param name="FromRow">The from row.</param>
        /// <param name="FromRowOff">The from row off.</param>
        /// <param name="FromColumn">The from column.</param>
        /// <param name="FromColumnOff">The from column off.</param>
        /// <param name="ToRow">To row.</param>
        /// <param name="ToRowOff">To row off.</param>
        /// <param name="ToColumn">To column.</param>
        /// <param name="ToColumnOff">To column off.</param>
        public void SetPosition(int FromRow, int FromRowOff, int FromColumn, int FromColumnOff, int ToRow, int ToRowOff, int ToColumn, int ToColumnOff)
        {
            Anchor.From.Row = FromRow;
            Anchor.From.RowOffset = FromRowOff;
            Anchor.From.Column = FromColumn;
            Anchor.From.ColumnOffset = FromColumnOff;
            Anchor.To.Row = ToRow;
            Anchor.To.RowOffset = ToRowOff;
            Anchor.To.Column = ToColumn;
            Anchor.To.ColumnOffset = ToColumnOff;
        }

        #endregion

        #region Public properties
        /// <summary>
        /// Gets or sets the anchor.
        /// </summary>
        /// <value>The anchor.</value>
        public ExcelCellAnchor Anchor
        {
            get { return _Anchor; }
            set { _Anchor = value; }
        }

        /// <summary>
        /// Gets or sets the descriptor.
        /// </summary>
        /// <value>The descriptor.</value>
        public string Descriptor
        {
            get { return _Descriptor; }
            set { _Descriptor = value; }
        }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        /// <summary>
        /// Gets or sets the image.
        /// </summary>
        /// <value>The image.</value>
        public System.Drawing.Image Image
        {
            get { return this._ParentCollection.GetImage(this._ImageIndex); }
            set 
            { 
                // Every assignment adds the image to the collection again and points this picture
                // at the new index.
                this._ImageIndex = this._ParentCollection.AddImage(value);
                if (this._Id == 0)
                {
                    // Ids are assigned only once; with Count 3 this picture gets Id 5 and Name
                    // "Picture 4".
                    this._Id = this._ParentCollection.Count + 2;
                }

                if (this._Name == null)
                {
                    this._Name = "Picture " + (this._Id - 1).ToString();
                }

                if (this._Descriptor == null)
                {
                    // Filled only when unset, so later image assignments keep the first
                    // descriptor.
                    this._Descriptor = "image" + this._ParentCollection.CountOriginalImage.ToString();
                }
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// Gets or sets the type of the image.
        /// </summary>
        /// <value>The type of the image.</value>
        public int ImageType
        {
            get { return _imgType; }
            set { _imgType = value; }
        }

        /// <summary>
        /// Gets or sets the chart.
        /// </summary>
        /// <value>The chart.</value>
        internal ExcelChart Chart
        {
            get { return _Chart; }
            set { _Chart = value; }
        }
        #endregion
    }

    /// <summary>
    /// This class incapsulate a simple structure that contains the rich text.
    /// </summary>
    /// <remarks>Structure contain some string and the font structure of this string.</remarks>
    public class RichTextStruct
    {
        /// <summary>
        /// Some string to place in cell.
        /// </summary>
        internal string _RichString;
        /// <summary>
        /// Font of the RichTextStruct.
        /// </summary>
        internal ExcelCellFont _UsingFont;
        /// <summary>
        /// Index of used font.
        /// </summary>
        internal int IndFont;

        /// <summary>
        /// Initializes a new instance of the <see cref="RichTextStruct"/> class.
        /// </summary>
        /// <param name="userString">Rich string.</param>
        /// <param name="font">Font of the string.</param>
        public RichTextStruct(string userString, ExcelCellFont font)
        {
            this._RichString = userString;
            this._UsingFont = font;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RichTextStruct"/> class.
        /// </summary>
        /// <param name="RTag">XML node that contains information about rich text.</param>
        internal RichTextStruct(XmlNode RTag)
        {
            // Missing t or rPr children leave an empty string and a default font; if either
            // repeats, the last one wins.
            this._RichString = "";
            this._UsingFont = new ExcelCellFont();
            XmlNodeList xmlTags = RTag.ChildNodes;
            //Iterates all nodes.
            foreach (XmlNode node in xmlTags)
            {
                if (node.Name == "rPr")
                {
                    this._UsingFont = new ExcelCellFont(node);
                }
                else if (node.Name == "t")
                {
                    this._RichString = node.InnerText;
                }
            }
        }

        /// <summary>
        /// Gets or sets string that contains in the cell.
        /// </summary>
        /// <value>Rich string.</value>
        public string RichString
        {
            get { return this._RichString; }
            set { this._RichString = value; }
        }

        /// <summary>
        /// Gets or sets font of the rich text string.
        /// </summary>
        /// <value>Font of the rich text string.</value>
        public ExcelCellFont UsingFont
        {
            get { return this._UsingFont; }
            set { this._UsingFont = value; }
        }

        /// <summary>
        /// Checks the two structures of rich string for equality.
        /// </summary>
        public static bool operator ==(RichTextStruct lhs, RichTextStruct rhs)
        {
            if (ReferenceEquals(lhs, rhs))
                return true;
            if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null))
                return false;
            // Fonts are compared with ExcelCellFont's own == operator.
            if (lhs._RichString == rhs._RichString && lhs._UsingFont == rhs._UsingFont)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Checks the two structures of rich string for inequality.
        /// </summary>
        public static bool operator !=(RichTextStruct lhs, RichTextStruct rhs)
        {
            if (lhs == rhs)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Checks the current structures of rich string and an another structures of rich string for inequality.
        /// </summary>
        /// <param name="obj">An object to compare with the current structures.</param>
        /// <returns><b>True</b> if the specified object is equal to the current structures; 
        /// otherwise, <b>false</b>.</returns>
        public override bool Equals(object obj)
        {
            RichTextStruct another;
            try
            {
                // A cast failure for a non-RichTextStruct object is caught and reported as not
                // equal; a null obj casts to null and compares unequal to this.
                another = (RichTextStruct)obj;
            }
            catch (Exception)
            {
                return false;
            }

            return this == another;
        }

        /// <summary>
        /// Hash function.
        /// </summary>
        /// <returns>Hash value.</returns>
        public override int GetHashCode()
        {
            return this._RichString == null ? 0 : this._RichString.GetHashCode();
        }
    }
}
