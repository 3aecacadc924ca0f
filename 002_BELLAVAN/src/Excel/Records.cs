using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using BELLAVAN.Packaging;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// One BIFF record: its number, its length and its body.
	/// </summary>
	internal partial class GenericBiff
	{
		/// <summary>
		/// Reads one record (2-byte number, 2-byte length, body) from the stream.
		/// </summary>
		internal GenericBiff(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);
			Id = reader.ReadInt16();
			Length = reader.ReadUInt16();
			Data = reader.ReadBytes(Length);
			if (Data.Length != Length)
				throw new ExcelDataFormatException("The record 0x" + Id.ToString("X4") + " ends before its length.");
		}

		internal short Id;

		internal byte[] Data;

		internal int Length;
	}

	/// <summary>
	/// Reads and writes the strings of BIFF8 records.
	/// </summary>
	internal static partial class StringFactory
	{
		/// <summary>
		/// Reads an XLUnicodeString: a 2-byte character count, an option byte (bit 0: two bytes a
		/// character; bit 2: an extended string with a 4-byte size; bit 3: rich text with a 2-byte
		/// run count), then the characters; the runs and the extended data are skipped.
		/// </summary>
		internal static string ReadComplexString(BinaryReader reader)
		{
			int count = reader.ReadUInt16();
			byte options = reader.ReadByte();
			int runs = (options & 0x08) != 0 ? reader.ReadUInt16() : 0;
			int extSize = (options & 0x04) != 0 ? reader.ReadInt32() : 0;
			string result = (options & 0x01) != 0
				? Encoding.Unicode.GetString(reader.ReadBytes(count * 2))
				: Encoding.GetEncoding(1252).GetString(reader.ReadBytes(count));
			if (runs > 0)
				reader.ReadBytes(runs * 4);
			if (extSize > 0)
				reader.ReadBytes(extSize);
			return result;
		}

		/// <summary>
		/// Gives a string's bytes as a record holds them: for a link, a description and a
		/// null-terminated string its 4-byte character count (the terminator included) and the
		/// UTF-16 characters with a 2-byte terminator; for a formula or SST string its 2-byte
		/// character count, the option byte 1 and the UTF-16 characters.
		/// </summary>
		internal static byte[] GetUnicodeBytes(string text, TypeOfInputString type)
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			if (type == TypeOfInputString.FormulaOrSST)
			{
				writer.Write((ushort)text.Length);
				writer.Write((byte)1);
				writer.Write(Encoding.Unicode.GetBytes(text));
			}
			else
			{
				writer.Write(text.Length + 1);
				writer.Write(Encoding.Unicode.GetBytes(text));
				writer.Write((short)0);
			}
			return stream.ToArray();
		}
	}

	/// <summary>
	/// SST
	/// </summary>
	internal partial class SST
	{
		internal SST(GenericBiff p0, MemoryStream p1, ExcelCellFontCollection p2, ExcelWorkbook p3)
		{
			throw new NotImplementedException();
		}

		internal List<SstEntry> RichStringList;

	}

	/// <summary>
	/// One string of the shared string table: plain text, or rich text as runs of text each with its font.
	/// </summary>
	internal partial class SstEntry
	{
		internal string Text;

		/// <summary>
		/// The runs of a rich string; null for a plain one.
		/// </summary>
		internal List<RichTextStruct> RichString;

		internal SstEntry(string text)
		{
			Text = text;
		}

		internal SstEntry(List<RichTextStruct> richString)
		{
			RichString = richString;
		}

		internal bool IsRichString
		{
			get { return RichString != null; }
		}

		/// <summary>
		/// The whole text (of a rich string, its runs joined).
		/// </summary>
		public override string ToString()
		{
			if (RichString == null)
				return Text;
			StringBuilder builder = new StringBuilder();
			foreach (RichTextStruct run in RichString)
				builder.Append(run._RichString);
			return builder.ToString();
		}
	}

	/// <summary>
	/// BeginOfFile
	/// </summary>
	internal partial class BeginOfFile
	{
		internal BeginOfFile(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal int Version;

		internal TypeBOF Type;

	}

	/// <summary>
	/// BoundSheet
	/// </summary>
	internal partial class BoundSheet
	{
		internal BoundSheet(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal string Name;

		internal int Type;

	}

	/// <summary>
	/// BoundSheetCollection
	/// </summary>
	internal partial class BoundSheetCollection
	{
		internal BoundSheetCollection()
		{
			throw new NotImplementedException();
		}

		internal void AddBoundSheet(BoundSheet p0)
		{
			throw new NotImplementedException();
		}

		internal BoundSheet this[int p0]
		{
			get { throw new NotImplementedException(); }
		}

	}

	/// <summary>
	/// Window1
	/// </summary>
	internal partial class Window1
	{
		internal Window1()
		{
			throw new NotImplementedException();
		}

		internal Window1(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// Window2
	/// </summary>
	internal partial class Window2
	{
		internal Window2(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal int option;

	}

	/// <summary>
	/// DateMode
	/// </summary>
	internal partial class DateMode
	{
		internal DateMode()
		{
			throw new NotImplementedException();
		}

		internal DateMode(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// Supbook
	/// </summary>
	internal partial class Supbook
	{
		internal Supbook(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal Supbook(int p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// ExternSheet
	/// </summary>
	internal partial class ExternSheet
	{
		internal ExternSheet(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// RefStructures
	/// </summary>
	internal partial class RefStructures
	{
		internal RefStructures(short p0, byte p1, byte p2)
		{
			throw new NotImplementedException();
		}

		internal short IndFirstSheet;

		internal short IndLastSheet;

	}

	/// <summary>
	/// _3DRefCollection
	/// </summary>
	internal partial class _3DRefCollection
	{
		internal _3DRefCollection()
		{
			throw new NotImplementedException();
		}

		internal int Add(Supbook p0)
		{
			throw new NotImplementedException();
		}

		internal int Add(ExternSheet p0)
		{
			throw new NotImplementedException();
		}

		internal int Add(RefStructures p0)
		{
			throw new NotImplementedException();
		}

		internal RefStructures GetExternSheet(int p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// CellName
	/// </summary>
	internal partial class CellName
	{
		internal CellName(GenericBiff p0, _3DRefCollection p1)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The worksheet the name's range lies on; -1 when the name is no cell range.
		/// </summary>
		internal int worksheetInd = -1;

		/// <summary>
		/// The name; a built-in name such as Print_Area by its name without prefix.
		/// </summary>
		internal string name;

		internal ExcelCellAddress topLeft;

		internal ExcelCellAddress bottomRight;

		internal bool IsRange()
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// DefineCellNameCollection
	/// </summary>
	internal partial class DefineCellNameCollection
	{
		internal DefineCellNameCollection(ExcelWorkbook p0)
		{
			throw new NotImplementedException();
		}

		internal void Add(CellName p0)
		{
			throw new NotImplementedException();
		}

		internal int Count;

		internal CellName GetCellName(int p0)
		{
			throw new NotImplementedException();
		}

		internal CellName GetCellName(string p0)
		{
			throw new NotImplementedException();
		}

		internal void RemovePrintArea()
		{
			throw new NotImplementedException();
		}

		internal bool HasCellName(string p0)
		{
			throw new NotImplementedException();
		}

		internal int GetIndex(string p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// DefColWidth
	/// </summary>
	internal partial class DefColWidth
	{
		internal DefColWidth(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal short Width;

	}

	/// <summary>
	/// ColInfo
	/// </summary>
	internal partial class ColInfo
	{
		internal ColInfo(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal int FirstColumn;

		internal int LastColumn;

		internal int Width;

		internal byte Hidden;

		internal int XFIndex;

	}

	/// <summary>
	/// Index
	/// </summary>
	internal partial class Index
	{
		internal Index(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// CellRecordProperties
	/// </summary>
	internal partial class CellRecordProperties
	{
		internal int XfIndex;

		internal int RowIndex;

		internal int ColumnIndex;

	}

	/// <summary>
	/// RkValue
	/// </summary>
	internal partial class RkValue
	{
		internal object value;

	}

	/// <summary>
	/// RkRecord
	/// </summary>
	internal partial class RkRecord
	{
		internal short xfIndex;

		internal RkValue rk;

	}

	/// <summary>
	/// RK
	/// </summary>
	internal partial class RK
	{
		internal RK(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal CellRecordProperties BasicProperts;

		internal RkValue Rk;

	}

	/// <summary>
	/// BLANK
	/// </summary>
	internal partial class BLANK
	{
		internal BLANK(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal CellRecordProperties BasicProperts;

	}

	/// <summary>
	/// MULBLANK
	/// </summary>
	internal partial class MULBLANK
	{
		internal MULBLANK(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal short[] XfIndex;

		internal int FirstCol;

		internal int LastCol;

		internal int RowIndex;

	}

	/// <summary>
	/// MULRK
	/// </summary>
	internal partial class MULRK
	{
		internal MULRK(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal int RowIndex;

		internal int FirstCol;

		internal int LastCol;

		internal RkRecord[] RkRec;

	}

	/// <summary>
	/// NUMBER
	/// </summary>
	internal partial class NUMBER
	{
		internal NUMBER(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal CellRecordProperties BasicProperts;

		internal double Num;

	}

	/// <summary>
	/// FORMULA
	/// </summary>
	internal partial class FORMULA
	{
		internal FORMULA(GenericBiff p0, MemoryStream p1)
		{
			throw new NotImplementedException();
		}

		internal CellRecordProperties BasicProperts;

		internal object Num;

		internal byte[] FormulaData;

	}

	/// <summary>
	/// LABELSST
	/// </summary>
	internal partial class LABELSST
	{
		internal LABELSST(GenericBiff p0, SST p1)
		{
			throw new NotImplementedException();
		}

		internal CellRecordProperties BasicProperts;

		internal int IndSST;

	}

	/// <summary>
	/// BOOLERR
	/// </summary>
	internal partial class BOOLERR
	{
		internal BOOLERR(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal CellRecordProperties BasicPropers;

		internal object BoolError;

	}

	/// <summary>
	/// MergeredExcelCellsCollection
	/// </summary>
	internal partial class MergeredExcelCellsCollection
	{
		internal MergeredExcelCellsCollection(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal int Count;

		internal MergedCellRange this[int p0]
		{
			get { throw new NotImplementedException(); }
		}

	}

	/// <summary>
	/// HyperlinkRecord
	/// </summary>
	internal partial class HyperlinkRecord
	{
		internal HyperlinkRecord(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal HyperlinkOptions Options;

		internal int FirstRow;

		internal int FirstCol;

		internal string TextMark;

		internal string Link;

		internal string Description;

	}

	/// <summary>
	/// HyperlinkOptions
	/// </summary>
	internal partial class HyperlinkOptions
	{
		internal bool HasNoLink;

		internal bool HasTextMark;

	}

	/// <summary>
	/// HyperlinkToolTip
	/// </summary>
	internal partial class HyperlinkToolTip
	{
		internal HyperlinkToolTip(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal int FirstRow;

		internal int FirstCol;

		internal string ToolTip;

	}

	/// <summary>
	/// Protect
	/// </summary>
	internal partial class Protect
	{
		internal Protect(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal bool protect;

	}

	/// <summary>
	/// Password
	/// </summary>
	internal partial class Password
	{
		internal Password(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal string hash;

	}

	/// <summary>
	/// Setup
	/// </summary>
	internal partial class Setup
	{
		internal Setup(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal WorksheetOrientation Orientation;

	}

	/// <summary>
	/// HorizontalPageBreakCollection
	/// </summary>
	internal partial class HorizontalPageBreakCollection
	{
		/// <summary>
		/// The page breaks' rows: each the index of the first row below a break.
		/// </summary>
		internal List<int> Breaks = new List<int>();

		internal HorizontalPageBreakCollection(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// VerticalPageBreakCollection
	/// </summary>
	internal partial class VerticalPageBreakCollection
	{
		/// <summary>
		/// The page breaks' columns: each the index of the first column right of a break.
		/// </summary>
		internal List<int> Breaks = new List<int>();

		internal VerticalPageBreakCollection(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

	}


	/// <summary>
	/// BIFF8 record numbers.
	/// </summary>
	internal enum RecordID : short
	{
		FORMULA = 0x0006,
		EOF = 0x000A,
		PROTECT = 0x0012,
		PASSWORD = 0x0013,
		HEADER = 0x0014,
		FOOTER = 0x0015,
		EXTERNSHEET = 0x0017,
		NAME = 0x0018,
		VERTICALBREAK = 0x001A,
		HORIZONTALBREAK = 0x001B,
		DATEMODE = 0x0022,
		FILEPASS = 0x002F,
		FONT = 0x0031,
		WINDOW1 = 0x003D,
		PANE = 0x0041,
		DEFCOLWIDT = 0x0055,
		OBJPROTECT = 0x0063,
		COLINFO = 0x007D,
		BOUNDSHEET = 0x0085,
		SETUP = 0x00A1,
		MULRK = 0x00BD,
		MULBLANK = 0x00BE,
		SCENPROTECT = 0x00DD,
		XF = 0x00E0,
		MERGEDCELLS = 0x00E5,
		SST = 0x00FC,
		LABELSST = 0x00FD,
		HLINK = 0x01B8,
		SUPBOOK = 0x01AE,
		BLANK = 0x0201,
		NUMBER = 0x0203,
		BOOLERR = 0x0205,
		ROW = 0x0208,
		INDEX = 0x020B,
		WINDOW_2 = 0x023E,
		RK = 0x027E,
		STYLE = 0x0293,
		FORMAT = 0x041E,
		SHRFMLA = 0x04BC,
		HLINKTOOLTIP = 0x0800,
		BOF = 0x0809,
		FEATHEADR = 0x0867
	}

	/// <summary>
	/// The kind of substream a BOF record opens.
	/// </summary>
	internal enum TypeBOF
	{
		WorkbookGlobals = 0x0005,
		Worksheet = 0x0010
	}

	/// <summary>
	/// A worksheet's header or footer: the text of every page, or of the first and the even pages
	/// where they differ.
	/// </summary>
	internal partial class ExcelHeaderFooter
	{
		internal ExcelWorksheet ParentWorksheet;
		internal bool IsFooter;
		internal string DefaultString;
		internal string FirstPageString;
		internal string EvenPageString;
		internal bool IsDifferentFirst;
		internal bool IsDifferentOddEven;

		/// <summary>
		/// An empty header or footer of the worksheet.
		/// </summary>
		internal ExcelHeaderFooter(ExcelWorksheet worksheet, bool isFooter)
		{
			ParentWorksheet = worksheet;
			IsFooter = isFooter;
		}

		/// <summary>
		/// Reads a HEADER or FOOTER record through ExcelHeader or ExcelFooter.
		/// </summary>
		internal ExcelHeaderFooter(ExcelWorksheet worksheet, GenericBiff biff)
		{
			ParentWorksheet = worksheet;
			IsFooter = biff.Id == (short)RecordID.FOOTER;
			DefaultString = IsFooter ? new ExcelFooter(biff).FooterString : new ExcelHeader(biff).HeaderString;
		}

		/// <summary>
		/// True when there is text to write.
		/// </summary>
		internal bool HasText
		{
			get { return !string.IsNullOrEmpty(DefaultString); }
		}

		/// <summary>
		/// The HEADER or FOOTER record of the default text.
		/// </summary>
		internal MemoryStream GetStream()
		{
			return IsFooter ? new ExcelFooter(DefaultString).GetStream() : new ExcelHeader(DefaultString).GetStream();
		}
	}
}
