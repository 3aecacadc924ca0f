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
	/// GenericBiff
	/// </summary>
	internal class GenericBiff
	{
		internal GenericBiff(Stream p0)
		{
			throw new NotImplementedException();
		}

		internal short Id;

		internal byte[] Data;

		internal int Length;

	}

	/// <summary>
	/// StringFactory
	/// </summary>
	internal static class StringFactory
	{
		internal static string ReadComplexString(BinaryReader p0)
		{
			throw new NotImplementedException();
		}

		internal static byte[] GetUnicodeBytes(string p0, TypeOfInputString p1)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// SST
	/// </summary>
	internal class SST
	{
		internal SST(GenericBiff p0, MemoryStream p1, ExcelCellFontCollection p2, ExcelWorkbook p3)
		{
			throw new NotImplementedException();
		}

		internal SST(PackagePart p0, ExcelWorkbook p1)
		{
			throw new NotImplementedException();
		}

		internal SST(ExcelWorkbook p0)
		{
			throw new NotImplementedException();
		}

		internal List<SstEntry> RichStringList;

	}

	/// <summary>
	/// SstEntry
	/// </summary>
	internal class SstEntry
	{
		internal bool IsRichString;

		internal List<RichTextStruct> RichString;

	}

	/// <summary>
	/// BeginOfFile
	/// </summary>
	internal class BeginOfFile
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
	internal class BoundSheet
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
	internal class BoundSheetCollection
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
	internal class Window1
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
	internal class Window2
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
	internal class DateMode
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
	internal class Supbook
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
	internal class ExternSheet
	{
		internal ExternSheet(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// RefStructures
	/// </summary>
	internal class RefStructures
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
	internal class _3DRefCollection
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
	internal class CellName
	{
		internal CellName(GenericBiff p0, _3DRefCollection p1)
		{
			throw new NotImplementedException();
		}

		internal CellName(string p0, ExcelCellAddress p1, ExcelCellAddress p2)
		{
			throw new NotImplementedException();
		}

		internal int worksheetInd;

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
	internal class DefineCellNameCollection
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
	internal class DefColWidth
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
	internal class ColInfo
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
	internal class Index
	{
		internal Index(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// CellRecordProperties
	/// </summary>
	internal class CellRecordProperties
	{
		internal int XfIndex;

		internal int RowIndex;

		internal int ColumnIndex;

	}

	/// <summary>
	/// RkValue
	/// </summary>
	internal class RkValue
	{
		internal object value;

	}

	/// <summary>
	/// RkRecord
	/// </summary>
	internal class RkRecord
	{
		internal short xfIndex;

		internal RkValue rk;

	}

	/// <summary>
	/// RK
	/// </summary>
	internal class RK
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
	internal class BLANK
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
	internal class MULBLANK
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
	internal class MULRK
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
	internal class NUMBER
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
	internal class FORMULA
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
	internal class LABELSST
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
	internal class BOOLERR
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
	internal class MergeredExcelCellsCollection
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
	internal class HyperlinkRecord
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
	internal class HyperlinkOptions
	{
		internal bool HasNoLink;

		internal bool HasTextMark;

	}

	/// <summary>
	/// HyperlinkToolTip
	/// </summary>
	internal class HyperlinkToolTip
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
	internal class Protect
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
	internal class Password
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
	internal class Setup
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
	internal class HorizontalPageBreakCollection
	{
		internal HorizontalPageBreakCollection(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal HorizontalPageBreakCollection(XmlNode p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// VerticalPageBreakCollection
	/// </summary>
	internal class VerticalPageBreakCollection
	{
		internal VerticalPageBreakCollection(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal VerticalPageBreakCollection(XmlNode p0)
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
}
