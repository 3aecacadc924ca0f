/*
 * Builds an in-memory workbook from XLS, XLSX or CSV input, given as a path, a URL or a stream,
 * and writes it back out as XLS or CSV. Every reader starts from a fresh workbook whose
 * constructor loads built-in fonts, cell formats and named styles. The shared tables (Fonts,
 * Formats, XfTable, Styles, Sst) are filled before the worksheets, because cells are built against
 * them. The binary and XML readers then run a second pass that expands shared formulas and calls
 * RecountFormulas, which drops any formula it cannot rebuild and keeps the cell's stored value.
 * Progress is reported as increments through OnProgress, and the XLS and XLSX readers finish by
 * reporting whatever is left up to 100.
 */
using System;
using System.IO;
using System.Net;
using System.Globalization;
using System.Data;
using System.Xml;
using System.Security.Cryptography;
using System.Text;

using BELLAVAN.Packaging;
using System.Collections.Generic;
using System.Drawing;

namespace BELLAVAN.Spreadsheet
{
	public partial class ExcelWorkbook
	{
		/// <summary>
		/// Options shared with the writers. The constructor creates it with a reference to this
		/// workbook, and the Options property can replace it.
		/// </summary>
		internal WorkbookOptions _Options;

		/// <summary>
		/// Workbook-wide tables that cells index into: each XF entry is built against Fonts and
		/// Formats, and cell records choose their XF by its index in XfTable.
		/// </summary>
		internal ExcelCellFontCollection Fonts;
		internal FormatCollection Formats;
		internal XFCollection XfTable;
		internal Window1 Win1;
		internal DateMode DMode;
		internal DefinedStyleCollection Styles;
		internal BoundSheetCollection BoundSheets;
		/// <summary>
		/// Shared string table. LABELSST cells look their text up in it by index, so it has to be
		/// filled before any worksheet is read; the XLS reader sets it to null once reading is
		/// done.
		/// </summary>
		internal SST Sst;
		internal ExcelWorksheetCollection _Worksheets;
		internal _3DRefCollection _3DRefs;
		internal DefineCellNameCollection defineCellNameList;

		/// <summary>
		/// Password handed to the decrypter when a FILEPASS record is met during an XLS read; empty
		/// unless a reader sets it.
		/// </summary>
		internal string password;

		/// <summary>
		/// Running sum of every increment passed to OnProgress; readers use it to work out the last
		/// step up to 100.
		/// </summary>
		internal float progressing;
		public event ProgressEventHandler Progress;

		/// <summary>
		/// Stores the code in the static Serial.SerialKey, so it applies to every workbook created
		/// afterwards; each constructor calls Serial.Check before building anything.
		/// </summary>
		public static void SetLicenseCode(string LicenseCode)
		{
			Serial.SerialKey = LicenseCode;
		}

		/// <summary>
		/// The tables must exist before CreateBasicRecords adds the default fonts, XFs and styles
		/// to them, so the order of these calls matters.
		/// </summary>
		public ExcelWorkbook()
		{
			Serial.Check();
			_Options = new WorkbookOptions(this);
			InitTables();
			CreateBasicRecords();
			progressing = 0f;
			password = string.Empty;
		}

		/// <summary>
		/// Replaces every per-workbook table with a new one. ReadWorkbookStream calls it again, so
		/// the defaults loaded by the constructor are discarded and only the file's own records
		/// remain. Functions and ColorPalette are static and are set up only when they are not yet
		/// initialized.
		/// </summary>
		private void InitTables()
		{
			Fonts = new ExcelCellFontCollection();
			XfTable = new XFCollection();
			Formats = new FormatCollection();
			// Unlike the other collections, Formats starts out holding the standard format table
			// rather than empty.
			Formats.InitStandartFormatTable();
			Styles = new DefinedStyleCollection();
			BoundSheets = new BoundSheetCollection();
			_Worksheets = new ExcelWorksheetCollection(this);
			_3DRefs = new _3DRefCollection();
			defineCellNameList = new DefineCellNameCollection(this);

			if (!Functions.IsInitialized)
				Functions.InitFunctions();
			if (!ColorPalette.IsInitialized)
				ColorPalette.InitPalette();
		}

		/// <summary>
		/// Fills the fresh tables from built-in record streams. Each GenericBiff reads one record
		/// from the current stream position, so every loop count has to match the number of records
		/// in its stream. Fonts are read first because each XF constructor receives Fonts and
		/// Formats.
		/// </summary>
		private void CreateBasicRecords()
		{
			Win1 = new Window1();
			DMode = new DateMode();

			StandartFonts standartFonts =
				new StandartFonts();
			Stream standartFontsStream =
				standartFonts.GetData();

			// Five default font records, added in stream order.
			for (int i = 0; i < 5; i++)
			{
				GenericBiff genericBiff =
					new GenericBiff(standartFontsStream);
				Fonts.AddFont(
					new ExcelCellFont(genericBiff),
					false);
			}

			standartFontsStream.Close();

			//標準のセルフォーマットを読み込む
			StandartXFCollection standartXfTable =
				new StandartXFCollection();
			Stream standartXfd =
				standartXfTable.GetData();

			// Sixteen default XF records, built against the fonts and formats loaded just above.
			for (int i = 0; i < 16; i++)
			{
				GenericBiff genericBiff =
					new GenericBiff(standartXfd);
				XfTable.AddXF(new XF(genericBiff, Fonts, Formats));
			}

			standartXfd.Close();

			// Adds entries 0 to 4 a second time, so the table ends with 21 entries: the 16 that
			// were read, followed by the first five again.
			for (int i = 0; i < 5; i++)
				XfTable.AddXF(XfTable[i]);

			//標準の名前付きセルスタイルを作成
			StandartDefinedStyle standartDefinedStyle =
				new StandartDefinedStyle();
			Stream standartDefinedStyleStream =
				standartDefinedStyle.GetData();

			// Six default named styles.
			for (int i = 0; i < 6; i++)
			{
				GenericBiff genericBiff =
					new GenericBiff(standartDefinedStyleStream);
				Styles.AddStyle(
					new DefinedStyle(genericBiff));
			}

			standartDefinedStyleStream.Close();
		}

		#region Methods : Static

		static bool CheckFileNameIsURL(string fileName)
		{
			string[] words = fileName.Split('/');

			if (words.Length > 1)
			{
				string protocol = words[0].ToLower();
				if (protocol == "ftp:" || protocol == "http:" || protocol == "https:")
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Never returns false: a null, blank or nonexistent path throws ArgumentException instead.
		/// </summary>
		static bool CheckPathOfFileName(string fileName)
		{
			if (fileName == null)
				throw new ArgumentException("This path incorrect!");

			if (fileName.Trim() == String.Empty)
				throw new ArgumentException("This path incorrect!");

			// check the path
			if (!File.Exists(fileName))
				throw new ArgumentException("Can't open the file. File \"" + fileName +
					"\" doesn't exist. Please check the path again.");

			return true;
		}

		/// <summary>
		/// Opens the file read-only while other processes may keep it open for writing. A
		/// zero-length file is closed and rejected before any parser sees it.
		/// </summary>
		static Stream CreateFileStream(string fileName)
		{
			FileStream stream =
				new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

			if (stream.Length <= 0)
			{
				stream.Close();
				throw new ArgumentException("The file is empty.");
			}

			return stream;
		}

		/// <summary>
		/// Downloads the whole resource into a MemoryStream, so parsers get a seekable stream; an
		/// empty response throws ArgumentException.
		/// </summary>
		static Stream CreateURLStream(Uri xlsUrlAddress)
		{
			WebClient webClient = new WebClient();
			MemoryStream stream = new MemoryStream(webClient.DownloadData(xlsUrlAddress));
			if (stream.Length == 0)
			{
				throw new ArgumentException("Incorrect URL or remote address!");
			}

			return stream;
		}

		#endregion

		/******************************[ ReadXLS ]*********************************/

		#region Methods : Static : ReadXLS

		public static ExcelWorkbook ReadXLS(string fileName)
		{
			// Every overload without a password reads with an empty password, which is what a
			// FILEPASS record would be checked against.
			return ReadXLS(fileName, String.Empty);
		}

		public static ExcelWorkbook ReadXLS(string fileName, ProgressEventHandler readingProgressHandler)
		{
			return ReadXLS(fileName, String.Empty, readingProgressHandler);
		}

		/// <summary>
		/// A name recognized as a URL is downloaded; any other name must be an existing, non-empty
		/// file.
		/// </summary>
		public static ExcelWorkbook ReadXLS(string fileName, string password)
		{
			if (CheckFileNameIsURL(fileName))
			{
				return ExcelWorkbook.ReadXLS(new Uri(fileName), password);
			}
			else if (CheckPathOfFileName(fileName))
			{
				return ReadXLS(CreateFileStream(fileName), password);
			}

			return null;
		}

		public static ExcelWorkbook ReadXLS(string fileName, string password, ProgressEventHandler readingProgressHandler)
		{
			if (CheckFileNameIsURL(fileName))
			{
				return ExcelWorkbook.ReadXLS(new Uri(fileName), password, readingProgressHandler);
			}
			else if (CheckPathOfFileName(fileName))
			{
				return ReadXLS(CreateFileStream(fileName), password, readingProgressHandler);
			}

			return null;
		}

		public static ExcelWorkbook ReadXLS(Uri XlsUrlAddress)
		{
			return ReadXLS(XlsUrlAddress, String.Empty);
		}

		public static ExcelWorkbook ReadXLS(Uri XlsUrlAddress, ProgressEventHandler readingProgressHandler)
		{
			return ReadXLS(XlsUrlAddress, String.Empty, readingProgressHandler);
		}

		public static ExcelWorkbook ReadXLS(Uri xlsUrlAddress, string password)
		{
			return ReadXLS(CreateURLStream(xlsUrlAddress), password);
		}

		public static ExcelWorkbook ReadXLS(Uri xlsUrlAddress, string password, ProgressEventHandler readingProgressHandler)
		{
			return ReadXLS(CreateURLStream(xlsUrlAddress), password, readingProgressHandler);
		}

		public static ExcelWorkbook ReadXLS(Stream excelStream)
		{
			return ReadXLS(excelStream, String.Empty);
		}

		public static ExcelWorkbook ReadXLS(Stream excelStream, ProgressEventHandler readingProgressHandler)
		{
			return ReadXLS(excelStream, String.Empty, readingProgressHandler);
		}

		/// <summary>
		/// The caller's stream is closed in the finally block, so it is closed even when parsing
		/// throws. Only the compound file's "Workbook" stream is parsed.
		/// </summary>
		public static ExcelWorkbook ReadXLS(Stream excelStream, string password)
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			workbook.password = password;
			try
			{
				CompoundFile compoundFile = new CompoundFile(excelStream);

				workbook.ReadWorkbookStream(compoundFile.FindStream("Workbook"));
			}
			finally
			{
				excelStream.Close();
			}
			return workbook;
		}

		/// <summary>
		/// The handler is attached only for this read and removed afterwards, so later OnProgress
		/// calls on the returned workbook do not reach it.
		/// </summary>
		public static ExcelWorkbook ReadXLS(Stream excelStream, string password, ProgressEventHandler readingProgressHandler)
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			workbook.password = password;
			workbook.Progress += readingProgressHandler;
			try
			{
				CompoundFile compoundFile = new CompoundFile(excelStream);

				workbook.ReadWorkbookStream(compoundFile.FindStream("Workbook"));
			}
			finally
			{
				excelStream.Close();
			}

			workbook.Progress -= readingProgressHandler;
			return workbook;
		}

		#endregion

		/// <summary>
		/// Reads the Workbook stream's BIFF records in one pass. The globals substream fills the
		/// shared tables, and each later worksheet substream becomes a worksheet named after the
		/// BOUNDSHEET record at the same position. A second pass then expands shared formulas,
		/// recounts formulas, applies print areas and sets hyperlinks.
		/// </summary>
		internal void ReadWorkbookStream(MemoryStream workbookStream)
		{
			InitTables();

			CellName cellName;

			BiffDecrypter bd = new BiffDecrypter();
			bool isEncrypt = false;

			// One progress notification of 1 per 1/95 of the stream. For a 95,000-byte stream,
			// notifications fire as the position passes 1,000, 2,000 and so on, about 95 in all,
			// which leaves 5 for the second pass.
			float progressingValue = workbookStream.Length / 95f;

			// A BIFF record header takes four bytes, so fewer remaining bytes end the loop.
			while ((workbookStream.Length - workbookStream.Position) >= 4)
			{
				GenericBiff genericBiff = new GenericBiff(workbookStream);

				if (genericBiff.Id == (short)RecordID.BOF)
				{
					BeginOfFile bof = new BeginOfFile(genericBiff);
					// Any BOF version other than 0x600 stops the read with an exception.
					if (bof.Version != 0x600)
						throw new Exception("Versions below Excel 97/2000 are currently not supported.");

					if (bof.Type == TypeBOF.WorkbookGlobals)
					{
						// Reads the globals substream up to its EOF. The BOF record itself is read
						// before any decryption, and only records after a FILEPASS go through the
						// decrypter.
						while (genericBiff.Id != (short)RecordID.EOF)
						{
							genericBiff = new GenericBiff(workbookStream);

							if (isEncrypt) genericBiff = bd.Decrypt(genericBiff);

							switch (genericBiff.Id)
							{
								// XF records that come later are built against the fonts and
								// formats collected up to that point.
								case (short)RecordID.FONT:
									ExcelCellFont font =
										new ExcelCellFont(genericBiff);
									Fonts.AddFont(font, false);
									break;

								case (short)RecordID.FORMAT:
									Format format =
										new Format(genericBiff);
									Formats.AddFormat(format);
									break;

								case (short)RecordID.XF:
									XF xf = new XF(genericBiff, Fonts, Formats);
									XfTable.AddXF(xf);
									break;

								case (short)RecordID.BOUNDSHEET:
									BoundSheet boundSheet =
										new BoundSheet(genericBiff);
									BoundSheets.AddBoundSheet(boundSheet);
									break;

								case (short)RecordID.WINDOW1:
									Win1 = new Window1(genericBiff);
									break;

								case (short)RecordID.DATEMODE:
									DMode = new DateMode(genericBiff);
									break;

								// SST is given the workbook stream as well as the record; LABELSST
								// cells in the worksheet substreams resolve their text through it.
								case (short)RecordID.SST:
									Sst = new SST(genericBiff,
										workbookStream, Fonts, this);
									break;

								case (short)RecordID.STYLE:
									DefinedStyle definedStyle =
										new DefinedStyle(genericBiff);
									Styles.AddStyle(definedStyle);
									break;

								case (short)RecordID.SUPBOOK:
									Supbook supbook =
										new Supbook(genericBiff);
									_3DRefs.Add(supbook);
									break;

								case (short)RecordID.EXTERNSHEET:
									ExternSheet externSheet =
										new ExternSheet(genericBiff);
									_3DRefs.Add(externSheet);
									break;

								// Names tied to a sheet are kept unless they are
								// "_xlnm.Print_Titles", and global names are all kept. Print_Area
								// names are turned into print areas after the read.
								case (short)RecordID.NAME:
									cellName = new CellName(genericBiff, _3DRefs);
									if (cellName.worksheetInd >= 0)
									{
										if (cellName.name != "_xlnm.Print_Titles")
											defineCellNameList.Add(cellName);
									}
									else
										defineCellNameList.Add(cellName);									
									break;

								// Checks the supplied password against the FILEPASS data and
								// throws ExcelException when it does not match. On success
								// isEncrypt is set, and each later record is decrypted before its
								// id is switched on.
								case (short)RecordID.FILEPASS:
									FilePassRecord fpRecord = new FilePassRecord(genericBiff);
									bd = new BiffDecrypter(fpRecord, password);
									if (bd.EncryptionKeyVerification())
									{
										bd.InitRC4(0);
										bd.Skip(78);
										isEncrypt = true;
									}
									else
									{
										throw new ExcelException(
											"The password you supplied is not correct.");
									}
									break;

								default:
									// Other records are not read
									break;
							}
							// Whenever the position passes the next 1/95 mark, 1 is reported and
							// the mark moves forward one step.
							if (workbookStream.Position >= progressingValue)
							{
								progressingValue += workbookStream.Length / 95f;
								OnProgress(1f);
							}
						}
					}

					// Worksheet substreams are matched to BOUNDSHEET records by order: the Nth
					// worksheet BOF takes the name of BoundSheets[N], and a non-zero State there
					// marks the sheet hidden.
					if (bof.Type == TypeBOF.Worksheet)
					{
						ExcelWorksheet worksheet =
							Worksheets.Add(BoundSheets[Worksheets.Count].Name);
						if(BoundSheets[Worksheets.Count - 1].State != 0)
							worksheet._ViewOptions.isHidden = true;

						if (isEncrypt)
							bd.Skip(20);

						do
						{
							genericBiff = new GenericBiff(workbookStream);
							if (isEncrypt) genericBiff = bd.Decrypt(genericBiff);

							switch (genericBiff.Id)
							{
								case (short)(RecordID.ROW):
									ExcelRow row = new ExcelRow(genericBiff, worksheet, XfTable);
									worksheet.Rows.Add(row);
									break;

								case (short)RecordID.PROTECT:
									Protect protect = new Protect(genericBiff);
									worksheet._ProtectedSheet.IsProtected = protect.protect;
									break;

								case (short)RecordID.PASSWORD:
									Password password = new Password(genericBiff);
									worksheet._ProtectedSheet.SetHashPassword(password.hash);
									break;

								// OBJPROTECT and SCENPROTECT records whose first data byte is 1
								// switch the matching protection flag off.
								case (short)RecordID.OBJPROTECT:
									if (genericBiff.Data[0] == 1)
										worksheet._ProtectedSheet.Objects = false;
									break;

								case (short)RecordID.SCENPROTECT:
									if (genericBiff.Data[0] == 1)
										worksheet._ProtectedSheet.Scenarios = false;
									break;

								case (short)RecordID.FEATHEADR:
									worksheet._ProtectedSheet.SetProtection(genericBiff);
									break;

								case (short)RecordID.DEFCOLWIDT:
									DefColWidth defColW = new DefColWidth(genericBiff);
									// The stored width is multiplied by 8; a DEFCOLWIDTH of 8
									// becomes 64.
									worksheet.DefaultColumnWidth = (short)(defColW.Width * 8);
									break;

								case (short)RecordID.COLINFO:
									ColInfo colInfo = new ColInfo(genericBiff);
									worksheet.ColumnWidths.AddColumnInfo(colInfo);
									break;

								case (short)RecordID.SETUP:
									Setup setup = new Setup(genericBiff);
									worksheet._ViewOptions.orientation = setup.Orientation;
									break;

								case (short)RecordID.INDEX:
									Index index = new Index(genericBiff);
									worksheet.Index = index;
									break;

								case (short)RecordID.WINDOW_2:
									Window2 window = new Window2(genericBiff);
									worksheet._ViewOptions.SetViewOptions(window);
									// Bit 9 of the option word marks the selected sheet. With
									// option 0x06B6, 0x06B6 & 0x200 is 0x200, shifting right by 9
									// gives 1, and the active worksheet becomes the sheet just
									// added.
									if(((window.option & 0x200) >> 9) == 1)
										_Options.ActiveWorksheet = _Worksheets.Count - 1;
									break;

								case (short)RecordID.PANE:
									worksheet._ViewOptions.panes = new ExcelPanes(genericBiff, worksheet);
									break;

								case (short)RecordID.HORIZONTALBREAK:
									worksheet._HorizontalPageBreaks = 
										new HorizontalPageBreakCollection(genericBiff);
									break;


								case (short)RecordID.VERTICALBREAK:
									worksheet._VerticalPageBreaks = 
										new VerticalPageBreakCollection(genericBiff);
									break;

								case (short)RecordID.HEADER:
									// An empty HEADER or FOOTER record is skipped, so the
									// worksheet keeps whatever header or footer it already had.
									if (genericBiff.Length > 0)
										worksheet._Header = new ExcelHeaderFooter(worksheet, genericBiff);
									break;

								case (short)RecordID.FOOTER:
									if (genericBiff.Length > 0)
										worksheet._Footer = new ExcelHeaderFooter(worksheet, genericBiff);
									break;

								// The single-cell records follow one pattern: the record supplies
								// the XF index, row and column, the XF is looked up in XfTable,
								// and the new cell replaces whatever was at that position.
								case (short)RecordID.RK:
									RK rk = new RK(genericBiff);
									int indexXfRK = rk.BasicProperts.XfIndex;
									int rowIndexRK = rk.BasicProperts.RowIndex;
									int columnIndexRK = rk.BasicProperts.ColumnIndex;
									object objectValueRK = rk.Rk.value;
									BasicExcelCell cellRK = new 
										BasicExcelCell(XfTable[indexXfRK], objectValueRK, worksheet, rowIndexRK, columnIndexRK);
									cellRK.CellType = TypeOfCells.RK;
									worksheet.Rows[rowIndexRK][columnIndexRK] = cellRK;
									break;

								case (short)RecordID.HLINK:
									HyperlinkRecord hyperlinkRecord = new HyperlinkRecord(genericBiff);
									worksheet.HyperlinkList.Add(hyperlinkRecord);
									break;

								// The tooltip is set on the cell as soon as its record is read,
								// while the link and the description from HLINK records are
								// applied in the second pass.
								case (short)RecordID.HLINKTOOLTIP:
									HyperlinkToolTip hyperlinkToolTip = new HyperlinkToolTip(genericBiff);
									worksheet.Rows[hyperlinkToolTip.FirstRow].Cells[hyperlinkToolTip.FirstCol].
										Hyperlink.Tooltip = hyperlinkToolTip.ToolTip;
									break;

								case (short)RecordID.BLANK:
									BLANK blank = new BLANK(genericBiff);
									int indexXfBlank = blank.BasicProperts.XfIndex;
									int rowIndexBlank = blank.BasicProperts.RowIndex;
									int columnIndexBlank = blank.BasicProperts.ColumnIndex;
									BasicExcelCell cellBlank = new 
										BasicExcelCell(XfTable[indexXfBlank], "", worksheet, rowIndexBlank, columnIndexBlank);
									cellBlank.CellType = TypeOfCells.Blank;
									worksheet.Rows[rowIndexBlank][columnIndexBlank] = cellBlank;
									break;

								// One XF index per column, taken in order. With FirstCol 2 and
								// LastCol 4, XfIndex[0], [1] and [2] go to columns 2, 3 and 4.
								case (short)RecordID.MULBLANK:
									MULBLANK mulBlank = new MULBLANK(genericBiff);
									short[] indexXfMulBlank = mulBlank.XfIndex;
									int firstColMulBlank = mulBlank.FirstCol;
									int lastColMulBlank = mulBlank.LastCol;
									int rowIndexMulBlank = mulBlank.RowIndex;

									int k = 0;
									for (int i = firstColMulBlank; i <= lastColMulBlank; i++)
									{
										BasicExcelCell cellMulBlank =
											new BasicExcelCell(
											XfTable[indexXfMulBlank[k]], "", worksheet, rowIndexMulBlank, i);
										cellMulBlank.CellType = TypeOfCells.Blank;
										worksheet.Rows[rowIndexMulBlank][i] = cellMulBlank;
										k++;
									}
									break;

								// Same walk as MULBLANK, except that each column takes both its XF
								// index and its value from RkRec[j].
								case (short)RecordID.MULRK:
									MULRK mulRK = new MULRK(genericBiff);
									int rowIndexMulRK = mulRK.RowIndex;

									int j = 0;
									for (int i = mulRK.FirstCol; i <= mulRK.LastCol; i++)
									{
										short indexXfMulRK = mulRK.RkRec[j].xfIndex;
										object objectValueMulRK = mulRK.RkRec[j].rk.value;
										BasicExcelCell cellMulRK =
											new BasicExcelCell(
											XfTable[indexXfMulRK], objectValueMulRK, worksheet, rowIndexMulRK, i);
										cellMulRK.CellType = TypeOfCells.RK;
										worksheet.Rows[rowIndexMulRK][i] = cellMulRK;
										j++;
									}
									break;

								case (short)RecordID.NUMBER:
									NUMBER number = new NUMBER(genericBiff);
									int indexXfNumber = number.BasicProperts.XfIndex;
									int rowIndexNumber = number.BasicProperts.RowIndex;
									int columnIndexNumber = number.BasicProperts.ColumnIndex;
									object objectValueNumber = number.Num;
									BasicExcelCell cellNumber = new 
										BasicExcelCell(XfTable[indexXfNumber], objectValueNumber, worksheet, rowIndexNumber, columnIndexNumber);
									cellNumber.CellType = TypeOfCells.Number;
									worksheet.Rows[rowIndexNumber][columnIndexNumber] = cellNumber;
									break;

								// FORMULA also receives the stream. The cell keeps the cached
								// result as its value and the parsed tokens in RPN, which
								// RecountFormulas later turns into formula text.
								case (short)(RecordID.FORMULA):
									FORMULA formula = new FORMULA(genericBiff, workbookStream);
									int indexXfF = formula.BasicProperts.XfIndex;
									int rowIndexF = formula.BasicProperts.RowIndex;
									int columnIndexF = formula.BasicProperts.ColumnIndex;
									object objectValueF = formula.Num;
									BasicExcelCell cellF = new 
										BasicExcelCell(XfTable[indexXfF], objectValueF, worksheet, rowIndexF, columnIndexF);
									cellF.RPN = formula.FormulaData;
									cellF.CellType = TypeOfCells.Formula;
									worksheet.Rows[rowIndexF][columnIndexF] = cellF;
									break;

								// The cell is created with an empty value; plain SST entries then
								// set _Value to their text, and rich entries set RichString on the
								// cell instead.
								case (short)RecordID.LABELSST:
									LABELSST labelSst = new LABELSST(genericBiff, Sst);
									int indexXfLabelSst = labelSst.BasicProperts.XfIndex;
									int rowIndexLabelSst = labelSst.BasicProperts.RowIndex;
									int columnIndexLabelSst = labelSst.BasicProperts.ColumnIndex;
									object objectValueLabelSst = "";
									BasicExcelCell cellLabelSst = new 
										BasicExcelCell(XfTable[indexXfLabelSst], objectValueLabelSst, worksheet, rowIndexLabelSst, columnIndexLabelSst);
									if (!Sst.RichStringList[labelSst.IndSST].IsRichString)
										cellLabelSst._Value = Sst.RichStringList[labelSst.IndSST].ToString();
									else
										cellLabelSst.RichString =
											new RichTextString(
											Sst.RichStringList[labelSst.IndSST].RichString, cellLabelSst);
									cellLabelSst.CellType = TypeOfCells.LabelSST;
									worksheet.Rows[rowIndexLabelSst][columnIndexLabelSst] = cellLabelSst;
									break;

								case (short)RecordID.BOOLERR:
									BOOLERR booleanOrErrorValue = new BOOLERR(genericBiff);
									int indexXfBoolErr = booleanOrErrorValue.BasicPropers.XfIndex;
									int rowIndexBoolErr = booleanOrErrorValue.BasicPropers.RowIndex;
									int columnIndexBoolErr = booleanOrErrorValue.BasicPropers.ColumnIndex;
									object objectValueBoolErr = booleanOrErrorValue.BoolError;
									BasicExcelCell cellBoolErr = new
										BasicExcelCell(XfTable[indexXfBoolErr], objectValueBoolErr, worksheet,
										rowIndexBoolErr, columnIndexBoolErr);
									cellBoolErr.CellType = TypeOfCells.BoolErr;
									worksheet.Rows[rowIndexBoolErr][columnIndexBoolErr] = cellBoolErr;
									break;

								// Shared formulas are only collected here; each covered cell gets
								// its own RPN in the second pass, once all cells exist.
								case (short)RecordID.SHRFMLA:
									SHRFMLA shrFmla = new SHRFMLA(genericBiff);
									worksheet.ShrFmlaList.Add(shrFmla);
									break;

								// Each merged range is stored only on its top-left cell.
								case (short)RecordID.MERGEDCELLS:
									MergeredExcelCellsCollection mergedCells = new MergeredExcelCellsCollection(genericBiff);
									for (int i = 0; i < mergedCells.Count; i++)
									{
										worksheet.Rows[mergedCells[i].FirstRow][mergedCells[i].FirstColumn].MergedCells = mergedCells[i];
									}
									break;

								case (short)RecordID.BOF:
									// An embedded chart's substream: its records are skipped up to its own EOF.
									GenericBiff chartBiff;
									do
									{
										chartBiff = new GenericBiff(workbookStream);
										if (isEncrypt) bd.Decrypt(chartBiff);
									} while (chartBiff.Id != (short)RecordID.EOF);
									break;

								default:
									// Other records are not read
									break;
							}
							// update progress status
							if (workbookStream.Position >= progressingValue)
							{
								progressingValue += workbookStream.Length / 95f;
								OnProgress(1f);
							}
						} while (genericBiff.Id != (short)RecordID.EOF);
					}
				}
			}

			/* Second stage of read records - process records *************************************/
			// *******************************************
			// Shared Formulas
			for (int i = 0; i < _Worksheets.Count; i++)
			{
				// Every cell in a shared range receives the shared tokens rebased to its own row
				// and column by ReplaceRefNToRef; a range over rows 3 to 4 and columns 1 to 2
				// rewrites four cells.
				for (short j = 0; j < Worksheets[i].ShrFmlaList.Count; j++)
				{
					SHRFMLA shrFmla = Worksheets[i].ShrFmlaList[j];
					for (int n = shrFmla.FirstRow; n <= shrFmla.LastRow; n++)
						for (short m = shrFmla.FirstCol; m <= shrFmla.LastCol; m++)
							Worksheets[i].Rows[n].Cells[m].RPN =
								FormulaParser.ReplaceRefNToRef(n, m, shrFmla);
				}
			}

			//全部を再計算
			RecountFormulas();

			// update progress status
			OnProgress(3f);

			/* Converts defined cell names to intelligible form */
			for (int i = 0; i < defineCellNameList.Count; i++)
			{
				// GetCellName counts from 1, hence i + 1. A Print_Area name becomes the print area
				// of the sheet its top-left address points to, and all such names are then removed
				// from the list.
				cellName = defineCellNameList.GetCellName(i + 1);
				if (cellName.name == "Print_Area")
				{
					_Worksheets[cellName.topLeft.WsheetIndex]._ViewOptions.
						printArea.CreatePrintArea(cellName.topLeft, cellName.bottomRight);
				}
			}
			defineCellNameList.RemovePrintArea();

			/* Read all hyperlinks for each excel worksheet. */
			for (int ind = 0; ind < _Worksheets.Count; ind++)
				foreach (HyperlinkRecord hlink in _Worksheets[ind].HyperlinkList)
				{
					// A record with no link but with a text mark points inside the workbook, so
					// the text mark becomes the link. The description is set through the
					// Description property when the cell has no value and straight to the
					// _Description field otherwise.
					if (hlink.Options.HasNoLink && hlink.Options.HasTextMark)
						_Worksheets[ind].Rows[hlink.FirstRow].Cells[hlink.FirstCol].
							Hyperlink.Link = hlink.TextMark;
					else
						_Worksheets[ind].Rows[hlink.FirstRow].Cells[hlink.FirstCol].
							Hyperlink.Link = hlink.Link;

					if (_Worksheets[ind].Rows[hlink.FirstRow].Cells[hlink.FirstCol].Value == null)
						_Worksheets[ind].Rows[hlink.FirstRow].Cells[hlink.FirstCol].
							Hyperlink.Description = hlink.Description;
					else
						_Worksheets[ind].Rows[hlink.FirstRow].Cells[hlink.FirstCol].
							Hyperlink._Description = hlink.Description;
				}

			// update progress status
			OnProgress(2f);

			// Update progress status to 100%
			OnProgress(100f - progressing);

			// The shared string table is needed only while reading. The workbook stream is closed
			// here, and ReadXLS closes the caller's stream.
			Sst = null;
			workbookStream.Close();
		}

		#region Methods : Static : ReadXLSX

		public static ExcelWorkbook ReadXLSX(string fileName)
		{
			// As with ReadXLS, an empty password means the input is read as an unencrypted
			// package.
			return ReadXLSX(fileName, String.Empty);
		}

		public static ExcelWorkbook ReadXLSX(string fileName, ProgressEventHandler readingProgressHandler)
		{
			return ReadXLSX(fileName, String.Empty, readingProgressHandler);
		}

		/// <summary>
		/// A name recognized as a URL is downloaded; any other name must be an existing, non-empty
		/// file.
		/// </summary>
		public static ExcelWorkbook ReadXLSX(string fileName, string password)
		{
			if (CheckFileNameIsURL(fileName))
			{
				return ExcelWorkbook.ReadXLSX(new Uri(fileName), password);
			}
			else if (CheckPathOfFileName(fileName))
			{
				return ReadXLSX(CreateFileStream(fileName), password);
			}

			return null;
		}

		public static ExcelWorkbook ReadXLSX(string fileName, string password, ProgressEventHandler readingProgressHandler)
		{
			if (CheckFileNameIsURL(fileName))
			{
				return ExcelWorkbook.ReadXLSX(new Uri(fileName), password, readingProgressHandler);
			}
			else if (CheckPathOfFileName(fileName))
			{
				return ReadXLSX(CreateFileStream(fileName), password, readingProgressHandler);
			}

			return null;
		}

		public static ExcelWorkbook ReadXLSX(Uri XlsxUrlAddress)
		{
			return ReadXLSX(XlsxUrlAddress, String.Empty);
		}

		public static ExcelWorkbook ReadXLSX(Uri XlsxUrlAddress, ProgressEventHandler readingProgressHandler)
		{
			return ReadXLSX(XlsxUrlAddress, String.Empty, readingProgressHandler);
		}

		public static ExcelWorkbook ReadXLSX(Uri xlsxUrlAddress, string password)
		{
			return ReadXLSX(CreateURLStream(xlsxUrlAddress), password);
		}

		public static ExcelWorkbook ReadXLSX(Uri xlsxUrlAddress, string password, ProgressEventHandler readingProgressHandler)
		{
			return ReadXLSX(CreateURLStream(xlsxUrlAddress), password, readingProgressHandler);
		}

		/// <summary>
		/// Unpacks the whole package before creating the workbook. The 2 reported here counts
		/// toward the running total that ReadWorkbookXLSX tops up to 100 at the end.
		/// </summary>
		public static ExcelWorkbook ReadXLSX(Stream ExcelStream)
		{
			Package XLSXDocument = new Package(ExcelStream);
			XLSXDocument.Extract();
			ExcelWorkbook workbook = new ExcelWorkbook();
			workbook.OnProgress(2);
			workbook.ReadXLSXDocument(XLSXDocument);
			return workbook;
		}

		/// <summary>
		/// The handler is attached only while the document is read and removed before the workbook
		/// is returned.
		/// </summary>
		public static ExcelWorkbook ReadXLSX(Stream ExcelStream, ProgressEventHandler readingProgressHandler)
		{
			Package XLSXDocument = new Package(ExcelStream);
			XLSXDocument.Extract();
			ExcelWorkbook workbook = new ExcelWorkbook();
			workbook.Progress += readingProgressHandler;
			workbook.OnProgress(2);
			workbook.ReadXLSXDocument(XLSXDocument);
			workbook.Progress -= readingProgressHandler;
			return workbook;
		}

		/// <summary>
		/// A non-empty password means the input is a compound file: its EncryptionInfo and
		/// EncryptedPackage streams are decrypted with the password into a plain package, which is
		/// then read as usual. The password is stored on the workbook after the read.
		/// </summary>
		public static ExcelWorkbook ReadXLSX(Stream ExcelStream, string password)
		{
			if (password != String.Empty)
			{
				CompoundFile compoundFile = new CompoundFile(ExcelStream);
				Stream encryptionInfoStream = compoundFile.FindStream("EncryptionInfo");
				Stream encryptedPackageStream = compoundFile.FindStream("EncryptedPackage");
				PackageDecrypter decrypter = new PackageDecrypter(encryptionInfoStream, encryptedPackageStream);
				ExcelWorkbook workbook = ReadXLSX(decrypter.Decrypt(password));
				workbook.password = password;
				return workbook;
			}
			else
			{
				return ReadXLSX(ExcelStream);
			}
		}

		public static ExcelWorkbook ReadXLSX(Stream ExcelStream, string password, ProgressEventHandler readingProgressHandler)
		{
			if (password != String.Empty)
			{
				CompoundFile compoundFile = new CompoundFile(ExcelStream);
				Stream encryptionInfoStream = compoundFile.FindStream("EncryptionInfo");
				Stream encryptedPackageStream = compoundFile.FindStream("EncryptedPackage");
				PackageDecrypter decrypter = new PackageDecrypter(encryptionInfoStream, encryptedPackageStream);
				ExcelWorkbook workbook = ReadXLSX(decrypter.Decrypt(password), readingProgressHandler);
				workbook.password = password;
				return workbook;
			}
			else
			{
				return ReadXLSX(ExcelStream, readingProgressHandler);
			}
		}

		/// <summary>
		/// Reads the package parts in a fixed order: shared strings (or an empty table when the
		/// part is missing), the optional theme, the required styles, and last the required
		/// workbook part, which in turn reads every worksheet. Cells are read last, after the
		/// string and style tables they refer to.
		/// </summary>
		void ReadXLSXDocument(Package XLSXDocument)
		{
			Uri workbookUri = new Uri("/xl/workbook.xml", UriKind.Relative);
			Uri partUri = new Uri("/xl/sharedStrings.xml", UriKind.Relative);
			if (XLSXDocument.HasPackagePart(partUri))
				Sst = new SST(XLSXDocument.GetPart(partUri), this);
			else
			{
				Sst = new SST(this);
				OnProgress(19);
			}
			partUri = new Uri("/xl/theme/theme1.xml", UriKind.Relative);
			if (XLSXDocument.HasPackagePart(partUri))
				ReadThemeXmlDocument(XLSXDocument.GetPart(partUri));
			partUri = new Uri("/xl/styles.xml", UriKind.Relative);
			if (!XLSXDocument.HasPackagePart(partUri))
				throw new ExcelException("Not found styles part.");
			ReadStyleXmlDocument(XLSXDocument.GetPart(partUri));
			if (!XLSXDocument.HasPackagePart(workbookUri))
				throw new ExcelException("Not found workbook part.");
			else
				ReadWorkbookXLSX(XLSXDocument.GetPart(workbookUri));
		}

		/// <summary>
		/// Reads sheet definitions and defined names from the workbook part, then each worksheet
		/// part, then expands shared formulas and recounts formulas.
		/// </summary>
		void ReadWorkbookXLSX(PackagePart WorkbookPart)
		{
			XmlDocument workbook = new XmlDocument();
			workbook.XmlResolver = null;
			workbook.Load(new MemoryStream(WorkbookPart.PartData));

			List<Relationship> sheetRelationsList = new List<Relationship>();
			
			XmlNode tag_workbook = workbook.GetElementsByTagName("workbook")[0];
			// The "sheets" element creates the worksheets and returns their relationships in the
			// same order, so relationship i belongs to _Worksheets[i].
			foreach (XmlNode node in tag_workbook.ChildNodes)
			{
				if (node.Name == "sheets")
					sheetRelationsList = ReadWorksheetDefinition(node, WorkbookPart);
				else if (node.Name == "definedNames")
					ReadDefinedCellNames(node);
			}

			// update progress status
			OnProgress(1f);

			Uri worksheetUri;

			// Amount of read data status for each worksheet.
			float wsheetPercent = 57f / sheetRelationsList.Count;

			for (int i = 0; i < sheetRelationsList.Count; i++)
			{
				// A relationship target of "worksheets/sheet1.xml" resolves to
				// "/xl/worksheets/sheet1.xml"; a target missing from the package throws
				// ExcelException.
				worksheetUri = new Uri("/xl/" + sheetRelationsList[i].TargetUri.OriginalString, UriKind.Relative);
				if (!WorkbookPart.Package.HasPackagePart(worksheetUri))
					throw new ExcelException("Not found" + worksheetUri + " part.");
				ReadWorksheetXmlDocument(_Worksheets[i], WorkbookPart.Package.GetPart(worksheetUri), wsheetPercent);
			}

			/* Second stage of read records - process records *************************************/
			// *******************************************
			// Shared Formulas
			for (int i = 0; i < _Worksheets.Count; i++)
			{
				// Offsets n and m count from the range's top-left cell. A cell whose tokens
				// GetValidRPN cannot build loses its formula and keeps its stored value.
				for (short j = 0; j < Worksheets[i].ShrFmlaList.Count; j++)
				{
					SHRFMLA shrFmla = Worksheets[i].ShrFmlaList[j];
					int lengthI = shrFmla.LastRow - shrFmla.FirstRow;
					int lengthJ = shrFmla.LastCol - shrFmla.FirstCol;

					for (int n = 0; n <= lengthI; n++)
						for (int m = 0; m <= lengthJ; m++)
						{
							try
							{
								Worksheets[i].Rows[shrFmla.FirstRow + n][shrFmla.FirstCol + m]._RPN =
									FormulaParser.GetValidRPN(n, m, Worksheets[i], shrFmla);
							}
							catch
							{
								Worksheets[i].Rows[shrFmla.FirstRow + n][shrFmla.FirstCol + m]._RPN = null;
								Worksheets[i].Rows[shrFmla.FirstRow + n][shrFmla.FirstCol + m].Value =
									Worksheets[i].Rows[shrFmla.FirstRow + n][shrFmla.FirstCol + m]._Value;
							}
						}
				}
			}

			//再計算: 全部を再計算
			RecountFormulas();

			// update progressing status to 100%
			OnProgress(100f - progressing);
		}

		/// <summary>
		/// Handles each sheet's attributes in document order. A "state" of hidden or veryHidden
		/// marks the most recently added worksheet, so it relies on that sheet's "name" attribute
		/// coming first.
		/// </summary>
		private List<Relationship> ReadWorksheetDefinition(XmlNode tag_sheets, PackagePart WorkbookPart)
		{
			List<Relationship> relationships = new List<Relationship>(); 
			foreach (XmlNode node in tag_sheets.ChildNodes)
				if (node.Name == "sheet")
					foreach (XmlAttribute attribute in node.Attributes)
						if (attribute.Name == "name")
							_Worksheets.Add(attribute.Value);
						else if (attribute.Name == "state" && (attribute.Value == "hidden" || attribute.Value == "veryHidden"))
							_Worksheets[_Worksheets.Count - 1].ViewOptions.isHidden = true;
						else if (attribute.Name == "r:id")
							relationships.Add(WorkbookPart.GetRelationship(attribute.Value));
			return relationships;
		}

		/// <summary>
		/// Skips names whose text is "#REF!" or "#N/A" and entries without a name.
		/// "_xlnm.Print_Area" becomes the print area of the sheet it points to, and any other name
		/// is added to the name list. A name whose address fails to parse is dropped. definedName
		/// is cleared after each entry, so the next one does not inherit it.
		/// </summary>
		private void ReadDefinedCellNames(XmlNode tag_definedNames)
		{
			string definedName = string.Empty;
			foreach (XmlNode node in tag_definedNames.ChildNodes)
			{
				if (node.Name == "definedName")
				{
					foreach (XmlAttribute attribute in node.Attributes)
						if (attribute.Name == "name")
							definedName = attribute.Value;

					if (node.InnerText == "#REF!" || node.InnerText == "#N/A" || definedName == string.Empty)
						definedName = string.Empty;
					else
					{
						ExcelCellAddress[] indexesOfCells;

						try
						{
							indexesOfCells = ParseExcelCellAddress(node);
							if (definedName == "_xlnm.Print_Area")
								_Worksheets[indexesOfCells[0].WsheetIndex]._ViewOptions.
									printArea.CreatePrintArea(indexesOfCells[0], indexesOfCells[1]);
							else
								defineCellNameList.Add(new CellName(definedName,
									indexesOfCells[0], indexesOfCells[1]));
						}
						catch (Exception)
						{
							definedName = string.Empty;
							continue;
						}

						definedName = string.Empty;
					}
				}
			}
		}

		/// <summary>
		/// Splits "sheet!range" text. "'My Sheet'!$A$1:$C$5" gives sheet "My Sheet" and range
		/// "A1:C5", so the corners are A1 and C5. For a single cell such as "Sheet1!$B$2" both
		/// corners are B2. The sheet is looked up by name to get its worksheet number.
		/// </summary>
		private ExcelCellAddress[] ParseExcelCellAddress(XmlNode tag_definedName)
		{
			string rangeName = tag_definedName.InnerText;
			string rangeAddress;
			ExcelCellAddress topLeft, bottomRight;

			string[] words = rangeName.Split('!');
			words[0] = words[0].Replace("'", "");
			rangeAddress = words[1].Replace("$", "");
			string[] cellAddresses = rangeAddress.Split(':');
			topLeft = ExcelCellCollection.GetSimpleIndex(cellAddresses[0],
				_Worksheets[words[0]].WorksheetNumber);
			if (cellAddresses.Length == 2)
				bottomRight = ExcelCellCollection.GetSimpleIndex(cellAddresses[1],
					_Worksheets[words[0]].WorksheetNumber);
			else
				bottomRight = topLeft;

			return new ExcelCellAddress[] { topLeft, bottomRight };
		}

		/// <summary>
		/// Only the first a:clrScheme child of the first a:themeElements element is read.
		/// </summary>
		private void ReadThemeXmlDocument(PackagePart themePart)
		{
			XmlDocument theme = new XmlDocument();
			theme.XmlResolver = null;
			theme.Load(new MemoryStream(themePart.PartData));
			XmlNode tag_themeElements = theme.GetElementsByTagName("a:themeElements")[0];

			foreach (XmlNode node in tag_themeElements.ChildNodes)
			{
				if (node.Name == "a:clrScheme")
				{
					ReadTagClrScheme(node);
					break;
				}
			}
		}

		/// <summary>
		/// Only entries whose first child is a:srgbClr are used. dk2, lt2 and accent1 to accent6
		/// overwrite palette slots 3, 2 and 4 to 9; other entries leave the palette unchanged.
		/// </summary>
		private void ReadTagClrScheme(XmlNode tag_clrScheme)
		{
			foreach (XmlNode node in tag_clrScheme.ChildNodes)
			{
				if (node.FirstChild.Name == "a:srgbClr")
				{
					Color themeColor =
						Color.FromArgb(Convert.ToInt32(node.FirstChild.Attributes[0].Value, 16));
					switch (node.Name)
					{
						case "a:dk2": ColorPalette.ReplaceThemeColor(3, themeColor); continue;
						case "a:lt2": ColorPalette.ReplaceThemeColor(2, themeColor); continue;
						case "a:accent1": ColorPalette.ReplaceThemeColor(4, themeColor); continue;
						case "a:accent2": ColorPalette.ReplaceThemeColor(5, themeColor); continue;
						case "a:accent3": ColorPalette.ReplaceThemeColor(6, themeColor); continue;
						case "a:accent4": ColorPalette.ReplaceThemeColor(7, themeColor); continue;
						case "a:accent5": ColorPalette.ReplaceThemeColor(8, themeColor); continue;
						case "a:accent6": ColorPalette.ReplaceThemeColor(9, themeColor); continue;
						default: continue;
					}
				}
			}
		}

		/// <summary>
		/// Number formats and fonts are loaded before the XF lists, because both cellStyleXfs and
		/// cellXfs are built against Fonts and Formats together with the border and fill
		/// collections. A missing section leaves the matching table as it was, or the collection
		/// empty.
		/// </summary>
		private void ReadStyleXmlDocument(PackagePart StylePart)
		{
			XmlDocument stylesheet = new XmlDocument();
			stylesheet.XmlResolver = null;
			stylesheet.Load(new MemoryStream(StylePart.PartData));

			XmlBorderCollection xmlBorderCollection = new XmlBorderCollection();
			XmlFillCollection xmlFillCollection = new XmlFillCollection();
			XmlCellStyleXFCollection xmlCellStyleXFCollection = new XmlCellStyleXFCollection();

			if (stylesheet.GetElementsByTagName("numFmts").Count > 0)
				Formats.AddXmlFormats(stylesheet.GetElementsByTagName("numFmts")[0]);

			// Amount of read data status.
			OnProgress(1f);

			if (stylesheet.GetElementsByTagName("fonts").Count > 0)
				Fonts.AddXmlFonts(stylesheet.GetElementsByTagName("fonts")[0]);

			// Amount of read data status.
			OnProgress(2f);

			if (stylesheet.GetElementsByTagName("borders").Count > 0)
				xmlBorderCollection = new XmlBorderCollection(stylesheet.GetElementsByTagName("borders")[0]);

			// Amount of read data status.
			OnProgress(2f);

			if (stylesheet.GetElementsByTagName("fills").Count > 0)
				xmlFillCollection = new XmlFillCollection(stylesheet.GetElementsByTagName("fills")[0]);

			// Amount of read data status.
			OnProgress(2f);

			if (stylesheet.GetElementsByTagName("cellStyleXfs").Count > 0)
			{
				xmlCellStyleXFCollection =
					new XmlCellStyleXFCollection(stylesheet.GetElementsByTagName("cellStyleXfs")[0],
						Fonts, Formats, xmlBorderCollection, xmlFillCollection);
			}

			if (stylesheet.GetElementsByTagName("cellXfs").Count > 0)
				XfTable.AddXmlCellXfs(stylesheet.GetElementsByTagName("cellXfs")[0], Fonts, Formats, xmlBorderCollection, xmlFillCollection, this);

			// The slot at WorkbookWriter.DefaultCellXF is overwritten with the first cell style
			// XF.
			XfTable[WorkbookWriter.DefaultCellXF] = xmlCellStyleXFCollection[0];
		}

		/// <summary>
		/// Reads one worksheet part. Progress is split as 5% of sheetPercent after the view and
		/// column settings, 80% across the rows and 15% at the end.
		/// </summary>
		private void ReadWorksheetXmlDocument(ExcelWorksheet Worksheet, PackagePart WorksheetPart, float sheetPercent)
		{
			XmlDocument sheetDocument = new XmlDocument();
			sheetDocument.XmlResolver = null;
			sheetDocument.Load(new MemoryStream(WorksheetPart.PartData));

			var nodes = sheetDocument.GetElementsByTagName("sheetView");
			if (nodes.Count > 0)
			{
				Worksheet._ViewOptions.SetViewOptions(nodes[0]);
			}

			nodes = sheetDocument.GetElementsByTagName("cols");
			if (nodes.Count > 0)
			{
				foreach (XmlNode node in nodes)
				{
					Worksheet.ColumnWidths.AddColumnInfo(node);
				}
			}

			// Amount of read data status.
			OnProgress(sheetPercent * 0.05f);

			nodes = sheetDocument.GetElementsByTagName("row");

			if (nodes.Count > 0)
			{
				int iCounter = 0;
				if (nodes.Count < 10)
					OnProgress(sheetPercent * 0.8f);
				// With at least 10 rows, 80% of the share is reported every 10 rows. With
				// sheetPercent 19 and 250 rows, each step is 15.2 / 25 = 0.608, and it fires at
				// iCounter 9, 19 up to 249, which is 25 times, or 15.2 in total.
				float progressValue = sheetPercent * 0.8f / (nodes.Count / 10);
				foreach (XmlNode node in nodes)
				{
					Worksheet._Rows.Add(new ExcelRow(node, Worksheet));
					iCounter++;
					if((iCounter + 1) % 10 == 0 && nodes.Count >= 10)
						OnProgress(progressValue);
				}
			}
			else
			{
				// Amount of read data status.
				OnProgress(sheetPercent * 0.8f);
			}

			// Read fusioned cells
			nodes = sheetDocument.GetElementsByTagName("mergeCell");
			if (nodes.Count > 0)
			{
				foreach (XmlNode node in nodes)
				{
					// Only a mergeCell's first attribute is read; any name other than "ref" throws
					// ExcelDataFormatException.
					XmlAttribute attribute = node.Attributes[0];
					if (attribute.Name != "ref")
					{
						throw new ExcelDataFormatException("Unknown name of attribute of \"mergeCell\" - tag. Name of attribute - " + attribute.Name + ".");
					}

					Worksheet.Cells[attribute.Value].IsMerged = true;
				}
			}

			// Read hyperlinks.
			nodes = sheetDocument.GetElementsByTagName("hyperlink");
			if (nodes.Count > 0)
			{
				foreach (XmlNode node in nodes)
				{
					// External links store their target. Internal ones store the location as the
					// link and the display text as the description. A tooltip is added whenever
					// one is present.
					XmlHyperlink hyperlink = new XmlHyperlink(node, WorksheetPart);
					if (hyperlink.IsExternal)
					{
						Worksheet._Rows[hyperlink.CellAddress.RowIndex][hyperlink.CellAddress.ColumnIndex].
							Hyperlink.Link = hyperlink.Link;
					}
					else
					{
						Worksheet._Rows[hyperlink.CellAddress.RowIndex][hyperlink.CellAddress.ColumnIndex].
							Hyperlink.Link = hyperlink.Location;
						Worksheet._Rows[hyperlink.CellAddress.RowIndex][hyperlink.CellAddress.ColumnIndex].
							Hyperlink.Description = hyperlink.Display;
					}

					if (hyperlink.HasTooltip)
					{
						Worksheet._Rows[hyperlink.CellAddress.RowIndex][hyperlink.CellAddress.ColumnIndex].
							Hyperlink.Tooltip = hyperlink.Tooltip;
					}
				}
			}

			// Read images
			nodes = sheetDocument.GetElementsByTagName("drawing");
			if (nodes.Count > 0)
			{
				foreach (XmlNode node in nodes)
				{
					XmlAttribute rId = node.Attributes["r:id"];
					Relationship relationship = WorksheetPart.GetRelationship(rId.Value);
					string uri = relationship.TargetUri.OriginalString;
					// A relative target such as "../drawings/drawing1.xml" becomes
					// "/xl/drawings/drawing1.xml". Each drawing element replaces the picture list,
					// so with several of them the last one wins.
					uri = uri.Replace("..", "/xl");
					Uri DrawingUri = new Uri(uri, UriKind.Relative);
					PackagePart DrawingPart =
								WorksheetPart.Package.GetPart(DrawingUri);
					Worksheet._ExcelPictureList = new ExcelPictureCollection(Worksheet, DrawingPart);
				}
			}

			// Read header and footer.
			nodes = sheetDocument.GetElementsByTagName("headerFooter");
			if (nodes.Count > 0)
			{
				XmlAttributeCollection attributes = nodes[0].Attributes;
				foreach (XmlAttribute attribute in attributes)
				{
					// "true" and "false" are rewritten to "1" and "0" in the attribute itself, so
					// the later checks only compare with "1".
					attribute.Value = attribute.Value == "true" ? "1" : attribute.Value == "false" ? "0" : attribute.Value;
					switch (attribute.Name)
					{
						case "differentFirst":
							if (attribute.Value == "1")
							{
								Worksheet._Header.IsDifferentFirst = true;
								Worksheet._Footer.IsDifferentFirst = true;
							}
							else
							{
								Worksheet._Header.IsDifferentFirst = false;
								Worksheet._Footer.IsDifferentFirst = false;
							}
							break;

						case "differentOddEven":
							if (attribute.Value == "1")
							{
								Worksheet._Header.IsDifferentOddEven = true;
								Worksheet._Footer.IsDifferentOddEven = true;
							}
							else
							{
								Worksheet._Header.IsDifferentOddEven = false;
								Worksheet._Footer.IsDifferentOddEven = false;
							}
							break;
					}
				}

				XmlNodeList childNodes = nodes[0].ChildNodes;
				foreach (XmlNode node in childNodes)
				{
					switch (node.Name)
					{
						case "evenHeader":
							Worksheet._Header.EvenPageString = node.InnerText;
							break;

						case "firstHeader":
							Worksheet._Header.FirstPageString = node.InnerText;
							break;

						case "oddHeader":
							Worksheet._Header.DefaultString = node.InnerText;
							break;

						case "evenFooter":
							Worksheet._Footer.EvenPageString = node.InnerText;
							break;

						case "firstFooter":
							Worksheet._Footer.FirstPageString = node.InnerText;
							break;

						case "oddFooter":
							Worksheet._Footer.DefaultString = node.InnerText;
							break;

						// Any child element other than the six header and footer kinds throws
						// ExcelDataFormatException.
						default:
							throw new ExcelDataFormatException(
								"Unknown child node name of headerFooter tag. " +
								"Unknown child node name - " + node.Name + ".");
					}
				}
			}

			nodes = sheetDocument.GetElementsByTagName("sheetProtection");
			if (nodes.Count > 0)
			{
				// The element's presence alone marks the sheet protected. The select, objects and
				// scenarios flags start true; each attribute below can switch one off, and a "0"
				// on the other attributes switches that flag on.
				Worksheet._ProtectedSheet.IsProtected = true;
				Worksheet._ProtectedSheet.SelectLockedCells = true;
				Worksheet._ProtectedSheet.SelectUnlockedCells = true;
				Worksheet._ProtectedSheet.Objects = true;
				Worksheet._ProtectedSheet.Scenarios = true;

				XmlAttributeCollection attributes = nodes[0].Attributes;
				foreach (XmlAttribute attribute in attributes)
				{
					attribute.Value = attribute.Value == "true" ? "1" : attribute.Value == "false" ? "0" : attribute.Value;
					switch (attribute.Name)
					{
						case "password":
							Worksheet._ProtectedSheet.SetHashPassword(attribute.Value);
							break;
						case "autoFilter":
							if (attribute.Value == "0")
								Worksheet._ProtectedSheet.AutoFilter = true;
							break;
						case "deleteColumns":
							if (attribute.Value == "0")
								Worksheet._ProtectedSheet.DeleteColumns = true;
							break;
						case "deleteRows":
							if (attribute.Value == "0")
								Worksheet._ProtectedSheet.DeleteRows = true;
							break;
						case "formatCells":
							if (attribute.Value == "0")
								Worksheet._ProtectedSheet.FormatCells = true;
							break;
						case "formatColumns":
							if (attribute.Value == "0")
								Worksheet._ProtectedSheet.FormatColumns = true;
							break;
						case "formatRows":
							if (attribute.Value == "0")
								Worksheet._ProtectedSheet.FormatRows = true;
							break;
						case "insertColumns":
							if (attribute.Value == "0")
								Worksheet._ProtectedSheet.InsertColumns = true;
							break;
						case "insertHyperlinks":
							if (attribute.Value == "0")
								Worksheet._ProtectedSheet.InsertHyperlinks = true;
							break;
						case "insertRows":
							if (attribute.Value == "0")
								Worksheet._ProtectedSheet.InsertRows = true;
							break;
						case "objects":
							if (attribute.Value == "1")
								Worksheet._ProtectedSheet.Objects = false;
							break;
						case "pivotTables":
							if (attribute.Value == "0")
								Worksheet._ProtectedSheet.PivotTables = true;
							break;
						case "scenarios":
							if (attribute.Value == "1")
								Worksheet._ProtectedSheet.Scenarios = false;
							break;
						case "selectLockedCells":
							if (attribute.Value == "1")
								Worksheet._ProtectedSheet.SelectLockedCells = false;
							break;
						case "selectUnlockedCells":
							if (attribute.Value == "1")
								Worksheet._ProtectedSheet.SelectUnlockedCells = false;
							break;
						case "sort":
							if (attribute.Value == "0")
								Worksheet._ProtectedSheet.Sort = true;
							break;
					}
				}
			}

			nodes = sheetDocument.GetElementsByTagName("pageSetup");
			if (nodes.Count > 0)
				foreach (XmlAttribute attribute in nodes[0].Attributes)
				{
					// Only an orientation attribute changes the setting: "landscape" sets
					// Landscape, and any other value sets Portrait.
					if (attribute.Name == "orientation")
						if (attribute.Value == "landscape")
							Worksheet._ViewOptions.orientation = WorksheetOrientation.Landscape;
						else
							Worksheet._ViewOptions.orientation = WorksheetOrientation.Portrait;
				}

			nodes = sheetDocument.GetElementsByTagName("rowBreaks");
			if (nodes.Count > 0)
				Worksheet._HorizontalPageBreaks = new HorizontalPageBreakCollection(nodes[0]);

			nodes = sheetDocument.GetElementsByTagName("colBreaks");
			if (nodes.Count > 0)
				Worksheet._VerticalPageBreaks = new VerticalPageBreakCollection(nodes[0]);

			List<Relationship> relationshipList = WorksheetPart.GetRelationshipList();

			// Only the first relationship of the comments type is followed.
			for (int i = 0; i < relationshipList.Count; i++)
			{
				if (relationshipList[i].RelationshipType ==
					"http://schemas.openxmlformats.org/officeDocument/2006/relationships/comments")
				{
					ReadCommentsXmlDocument(Worksheet, relationshipList[i]);
					break;
				}
			}

			nodes = sheetDocument.GetElementsByTagName("legacyDrawing");
			if (nodes.Count > 0)
				ReadVmlDocument(Worksheet, nodes[0], WorksheetPart);
			// Amount of read data status.
			OnProgress(sheetPercent * 0.15f);
		}

		/// <summary>
		/// Builds the comments part path from the source folder and the target path. Source
		/// "/xl/worksheets/sheet1.xml" splits into "", "xl", "worksheets", "sheet1.xml", and
		/// keeping segments 1 up to Length - 2 gives "/xl". Target "../comments1.xml" drops its
		/// first segment and adds "/comments1.xml", giving "/xl/comments1.xml". Only the raw bytes
		/// are kept here.
		/// </summary>
		private void ReadCommentsXmlDocument(ExcelWorksheet worksheet, Relationship relationship)
		{
			string path = relationship.SourceUri.OriginalString;
			string[] pathSplit = path.Split(new char[] {'/', '\\'});
			string uri = string.Empty;
			for (int i = 1; i < pathSplit.Length - 2; i++)
			{
				uri = uri + "/" + pathSplit[i];
			}

			path = relationship.TargetUri.OriginalString;
			pathSplit = path.Split(new char[] { '/', '\\' });
			for (int i = 1; i < pathSplit.Length; i++)
			{
				uri = uri + "/" + pathSplit[i];
			}

			worksheet.commentsBuffer = 
				relationship.Package.GetPart(new Uri(uri, UriKind.Relative)).PartData;
		}

		/// <summary>
		/// Resolves the r:id relationship the same way as ReadCommentsXmlDocument:
		/// "../drawings/vmlDrawing1.vml" from "/xl/worksheets/sheet1.xml" gives
		/// "/xl/drawings/vmlDrawing1.vml". Only the first r:id attribute is used, and its raw bytes
		/// are stored.
		/// </summary>
		private void ReadVmlDocument(ExcelWorksheet worksheet, XmlNode legacyDrawing, PackagePart worksheetPart)
		{
			foreach (XmlAttribute attribute in legacyDrawing.Attributes)
			{
				if (attribute.Name == "r:id")
				{
					Relationship relationship = worksheetPart.GetRelationship(attribute.Value);
					string path = relationship.SourceUri.OriginalString;
					string[] pathSplit = path.Split(new char[] { '/', '\\' });
					string uri = string.Empty;
					for (int i = 1; i < pathSplit.Length - 2; i++)
					{
						uri = uri + "/" + pathSplit[i];
					}

					path = relationship.TargetUri.OriginalString;
					pathSplit = path.Split(new char[] { '/', '\\' });
					for (int i = 1; i < pathSplit.Length; i++)
					{
						uri = uri + "/" + pathSplit[i];
					}

					worksheet.vmlBuffer = relationship.Package.GetPart(new Uri(uri, UriKind.Relative)).PartData;
					break;
				}
			}
		}

		#endregion

		/******************************[ ReadCSV ]*********************************/

		#region Methods : Static : ReadCSV

		public static ExcelWorkbook ReadCSV(string fileName)
		{
			// The short overloads use ';' as the delimiter and Encoding.Default.
			return ReadCSV(fileName, ';', Encoding.Default);
		}

		public static ExcelWorkbook ReadCSV(string fileName, ProgressEventHandler readingProgressHandler)
		{
			return ReadCSV(fileName, ';', Encoding.Default, readingProgressHandler);
		}

		/// <summary>
		/// A name recognized as a URL is downloaded; any other name must be an existing, non-empty
		/// file.
		/// </summary>
		public static ExcelWorkbook ReadCSV(string fileName, char csvDelimeter, Encoding characterEncoding)
		{
			if (CheckFileNameIsURL(fileName))
			{
				return ExcelWorkbook.ReadCSV(new Uri(fileName), csvDelimeter, characterEncoding);
			}
			else if (CheckPathOfFileName(fileName))
			{
				return ReadCSV(CreateFileStream(fileName), csvDelimeter, characterEncoding);
			}

			return null;
		}

		public static ExcelWorkbook ReadCSV(string fileName, char csvDelimeter, Encoding characterEncoding, ProgressEventHandler readingProgressHandler)
		{
			if (CheckFileNameIsURL(fileName))
			{
				return ExcelWorkbook.ReadCSV(new Uri(fileName), csvDelimeter, characterEncoding, readingProgressHandler);
			}
			else if (CheckPathOfFileName(fileName))
			{
				return ReadCSV(CreateFileStream(fileName), csvDelimeter, characterEncoding, readingProgressHandler);
			}

			return null;
		}

		public static ExcelWorkbook ReadCSV(Uri csvUrlAddress)
		{
			return ReadCSV(csvUrlAddress, ';', Encoding.Default);
		}

		public static ExcelWorkbook ReadCSV(Uri csvUrlAddress, ProgressEventHandler readingProgressHandler)
		{
			return ReadCSV(csvUrlAddress, ';', Encoding.Default, readingProgressHandler);
		}

		public static ExcelWorkbook ReadCSV(Uri csvUrlAddress, char csvDelimeter, Encoding characterEncoding)
		{
			return ReadCSV(CreateURLStream(csvUrlAddress), csvDelimeter, characterEncoding);
		}

		public static ExcelWorkbook ReadCSV(Uri csvUrlAddress, char csvDelimeter, Encoding characterEncoding, ProgressEventHandler readingProgressHandler)
		{
			return ReadCSV(CreateURLStream(csvUrlAddress), csvDelimeter, characterEncoding, readingProgressHandler);
		}

		public static ExcelWorkbook ReadCSV(Stream csvStream)
		{
			return ReadCSV(csvStream, ';', Encoding.Default);
		}

		public static ExcelWorkbook ReadCSV(Stream csvStream, ProgressEventHandler readingProgressHandler)
		{
			return ReadCSV(csvStream, ';', Encoding.Default, readingProgressHandler);
		}

		/// <summary>
		/// The delimiter and encoding are stored in Options first, because ReadCSVStream reads them
		/// from Options rather than from its parameters.
		/// </summary>
		public static ExcelWorkbook ReadCSV(Stream CsvStream, char csvDelimeter,
			Encoding characterEncoding)
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			workbook.Options.CsvDelimiter = csvDelimeter;
			workbook.Options.CsvCharacterEncoding = characterEncoding;
			workbook.ReadCSVStream(CsvStream, csvDelimeter, characterEncoding);
			return workbook;
		}

		public static ExcelWorkbook ReadCSV(Stream CsvStream, char csvDelimeter,
			Encoding characterEncoding, ProgressEventHandler readingProgressHandler)
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			workbook.Options.CsvDelimiter = csvDelimeter;
			workbook.Options.CsvCharacterEncoding = characterEncoding;
			workbook.Progress += readingProgressHandler;
			workbook.ReadCSVStream(CsvStream, csvDelimeter, characterEncoding);
			workbook.Progress -= readingProgressHandler;
			return workbook;
		}

		/// <summary>
		/// Reads every logical line into one row of a new "Sheet1". Fields that parse as numbers
		/// become Number cells, other non-empty fields become LabelSST text, and empty fields
		/// become Blank cells.
		/// </summary>
		void ReadCSVStream(Stream CsvStream, char csvDelimeter,
			Encoding characterEncoding)
		{
			//Createing worksheet
			ExcelWorksheet worksheet = Worksheets.Add("Sheet1");

			//For processing format. Current culture and any number style are used
			NumberStyles NS = NumberStyles.Any;
			// Numbers follow the current culture with any number style; in a culture that uses a
			// comma as its decimal separator, "1,5" reads as 1.5.
			CultureInfo CI = CultureInfo.CurrentCulture;

			//buffers and counters
			string Line;
			List<string> words;
			int maxColumn = 0;
			int rowIndex = 0;
			StreamReader reader = new StreamReader(CsvStream, Options.CsvCharacterEncoding);

			while (!reader.EndOfStream)
			{
				//For each row we creating new ExcelRow
				worksheet.Rows.Add(new ExcelRow(rowIndex, worksheet));

				//Read line in buffer
				Line = ReadLine(reader, false);
				//Split buffer on cells
				words = SplitString(Line, Options.CsvDelimiter);
				
				// For autodetection index of maxColumn on this worksheet.
				if (maxColumn < words.Count)
					maxColumn = words.Count;

				// The widest row seen so far may hold at most 16383 cells; a wider row throws.
				if (maxColumn > 16383)
					throw new Exception("Error file structure. The count of row cells is over then 16383");

				//For each cell we creating ExcelCell
				for (int i = 0; i < words.Count; i++)
				{
					BasicExcelCell cell = new BasicExcelCell(worksheet);
					cell.CellIndex = new ExcelCellAddress(rowIndex, i, worksheet.WorksheetNumber);

					//Processing format for cell
					if (words[i].Length > 0)
					{
						double num;
						if (double.TryParse(words[i], NS, CI, out num))
						{
							cell.CellType = TypeOfCells.Number;
							cell._Value = num;
						}
						else
						{
							// A field that spans several physical lines keeps its line breaks and
							// has its style set to wrap text.
							if (words[i].Contains("\n") || words[i].Contains("\r"))
								cell.Style.WrapText = true;
							
							cell.CellType = TypeOfCells.LabelSST;
							cell._Value = words[i];
						}
					}
					else
						cell.CellType = TypeOfCells.Blank;

					//Adding to worksheet
					worksheet.Rows[rowIndex][i] = cell;
				}

				// Each row reports its line length as a percentage of the stream length: a
				// 50-character line in a 1,000-byte stream reports 5.
				rowIndex++;

				// update progressing status
				OnProgress(((float)Line.Length / (float)CsvStream.Length) * 100f);

				// More than 1048575 rows throw.
				if (rowIndex > 1048575)
					throw new Exception("Error file structure. The count of row is over then 1048575");
			}

			reader.Close();

			// The per-line reports do not add up to exactly 100, so the remainder is reported
			// here, but only while the total is below 100.
			if (progressing < 100)
				OnProgress(100f - progressing);
		}
		
		/// <summary>
		/// Splits on the delimiter only outside quotes, where every '"' toggles the quoted state,
		/// and then strips all quote characters from each field. With ';', the line a;"b;c";d gives
		/// "a", "b;c" and "d". A line without delimiters yields one field, and an empty line yields
		/// one empty field.
		/// </summary>
		List<string> SplitString(string InputString, char Delimeter)
		{
			List<string> words = new List<string>();
			string workBuffer;
			bool inQuotes = false;
			int first = 0;

			for (int i = 0; i < InputString.Length; i++)
			{
				if (InputString[i] == '"')
					inQuotes = !inQuotes;

				if (InputString[i] == Delimeter && !inQuotes)
				{
					workBuffer = InputString.Substring(first, i - first);
					workBuffer = workBuffer.Replace("\"", "");
					words.Add(workBuffer);
					first = i + 1;
				}
			}
			words.Add(InputString.Substring(first, InputString.Length - first).Replace("\"", ""));

			return words;
		}
		
		/// <summary>
		/// Joins physical lines while a quote is left open, carrying the open state into the
		/// recursive call. The lines a;"x and y";b become one line, a;"x, a newline, then y";b. The
		/// join stops at the end of the stream even when a quote is still open.
		/// </summary>
		string ReadLine(StreamReader reader, bool indissolubleFlag)
		{
			string str = reader.ReadLine();
			for (int i = 0; i < str.Length; i++)
				if (str[i] == '"')
					indissolubleFlag = !indissolubleFlag;

			if (indissolubleFlag && !reader.EndOfStream)
			{
				str += "\n";
				str += ReadLine(reader, indissolubleFlag);
			}

			return str;
		}

		#endregion

		/******************************[ Recounting of formulas ]*********************************/

		#region Methods : Recounting of formulas

		internal void RecountFormulas()
		{
			// For each formula cell: area references are rebased to the cell's position,
			// references to a missing worksheet drop the formula, and otherwise the tokens are
			// turned back into text and recalculated. A result that starts with '#', or any
			// exception, also drops the formula, and the cell keeps its stored value in every one
			// of these cases.
			for (int wsi = 0; wsi < _Worksheets.Count; wsi++)
			{
				ExcelRow[] rows = Worksheets[wsi].Rows.GetRows();
				for (int ri = 0; ri < rows.Length; ri++)
				{
					BasicExcelCell[] cells = rows[ri].GetCells();
					for (int ci = 0; ci < cells.Length; ci++)
					{
						if (cells[ci].IsFormula)
						{
							FormulaParser.ReplaceAreaNToArea(ref cells[ci]._RPN, cells[ci].CellIndex.RowIndex, cells[ci].CellIndex.ColumnIndex);

							if (FormulaParser.IsRefOnMissingSpreadsheet(cells[ci]._RPN, Worksheets[wsi]))
							{
								cells[ci]._RPN = null;
								cells[ci].Value = cells[ci]._Value;
								continue;
							}

							try
							{
								cells[ci].FindConnection();
								string newFormula =
									FormulaParser.RPNToString(cells[ci]._RPN, this);
								if (newFormula[0] == '#')
								{
										cells[ci]._RPN = null;
										cells[ci].Value = cells[ci]._Value;
								}
								else
								{
									cells[ci]._FormulaString = newFormula;
									cells[ci].ReCountFormula();
								}
							}
							catch
							{
								cells[ci]._RPN = null;
								cells[ci].Value = cells[ci]._Value;
							}
						}
					}
				}
			}
		}

		#endregion

		/******************************[ Methods for CLS-compliant ]*********************************/

		#region Methods : CLS-compliant

		/// <summary>
		/// For CLS-compliant
		/// </summary>
		public DataSet WriteToDataSet()
		{
			// One DataTable per worksheet, added in worksheet order between BeginInit and EndInit.
			DataSet workbook = new DataSet();
			workbook.BeginInit();

			for (int i = 0; i < Worksheets.Count; i++)
			{
				ExcelWorksheet worksheet = Worksheets[i];
				workbook.Tables.Add(worksheet.WriteToDataTable());
			}

			workbook.EndInit();

			return workbook;
		}

		/// <summary>
		/// For CLS-compliant
		/// </summary>
		public void ReadFromDataSet(DataSet Dataset)
		{
			// Each table becomes a new worksheet named after the table and is appended after any
			// worksheets already present.
			for (int i = 0; i < Dataset.Tables.Count; i++)
			{
				ExcelWorksheet worksheet = Worksheets.Add(Dataset.Tables[i].TableName);
				worksheet.ReadFromDataTable(Dataset.Tables[i]);
			}
		}

		#endregion

		public string[] GetListNamesOfCells()
		{
			// Names come back in list order; GetCellName counts from 1, hence i + 1.
			string[] names = new string[defineCellNameList.Count];
			for (int i = 0; i < defineCellNameList.Count; i++)
				names[i] = defineCellNameList.GetCellName(i + 1).name;
			return names;
		}

		public ExcelCell GetCellByName(string cellName)
		{
			CellName name = defineCellNameList.GetCellName(cellName);
			// Returns the range from the name's top-left to its bottom-right corner on the
			// worksheet the name points to.
			return _Worksheets[name.worksheetInd].Cells
				[name.topLeft.RowIndex, name.topLeft.ColumnIndex,
				name.bottomRight.RowIndex, name.bottomRight.ColumnIndex];
		}

		/// <summary>
		/// The argument is an increment, not a total: subscribers get each step, and progressing
		/// keeps the running sum.
		/// </summary>
		internal void OnProgress(float percent)
		{
			if (Progress != null)
				Progress(this, new ProgressEventArgs(percent));
			progressing += percent;
		}

		/******************************[ Writers ]*********************************/

		#region Methods : Writers

		/// <summary>
		/// Writes the workbook as a BIFF8 .xls file.
		/// </summary>
		public MemoryStream WriteXLS()
		{
			// WorkbookWriter does the encoding and returns the result as a new MemoryStream.
			return new WorkbookWriter(this).Save();
		}

		/// <summary>
		/// Writes the active worksheet as CSV with Options.CsvDelimiter and
		/// Options.CsvCharacterEncoding.
		/// </summary>
		public MemoryStream WriteCSV()
		{
			MemoryStream stream = new MemoryStream();
			StreamWriter writer = new StreamWriter(stream, Options.CsvCharacterEncoding);
			char delimiter = Options.CsvDelimiter;
			char[] special = { delimiter, '\n', '\r', '"' };
			ExcelWorksheet worksheet = Worksheets[Options.ActiveWorksheet];
			ExcelRow[] rows = worksheet.Rows.GetRows();
			// r walks every row index while ri walks only the rows that exist, so a missing row is
			// written as an empty line. Rows at indices 0 and 2 write "a", then an empty line,
			// then "c", and the loop stops once ri has passed the last row.
			for (int r = 0, ri = 0; ri < rows.Length; r++)
			{
				ExcelRow row = rows[ri].RowIndex == r ? rows[ri++] : null;
				for (int c = 0; row != null && c < row.ColumnCount; c++)
				{
					if (c > 0)
						writer.Write(delimiter);
					object value = row.GetValue(c);
					// Doubles use the round-trip "R" format in the current culture, which matches
					// the culture ReadCSV parses numbers with.
					string text = value is double ? ((double)value).ToString("R", CultureInfo.CurrentCulture)
						: Convert.ToString(value, CultureInfo.CurrentCulture);
					// A quote is doubled inside a quoted field, so that ReadCSV's quote pairs stay even.
					if (text.IndexOfAny(special) >= 0)
						text = "\"" + text.Replace("\"", "\"\"") + "\"";
					writer.Write(text);
				}
				writer.Write("\r\n");
			}
			writer.Flush();
			stream.Position = 0;
			return stream;
		}

		#endregion

		#region Properties : Public

		//シートコレクション
		public ExcelWorksheetCollection Worksheets
		{
			get { return _Worksheets; }
		}

		//書き出し設定
		public WorkbookOptions Options
		{
			// Replacing the options changes the delimiter, encoding and active worksheet that
			// WriteCSV and later reads use.
			set { _Options = value; }
			get { return _Options; }
		}

		#endregion
	}
}
