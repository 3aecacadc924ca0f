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
	/// ExcelWorksheet
	/// </summary>
	public partial class ExcelWorksheet
	{
		internal ExcelWorkbook parentWbook;

		internal ExcelWorkbook ParentWbook;

		internal ExcelCellStyle defaultStyle;

		internal ExcelRowCollection Rows;

		internal ExcelRowCollection _Rows;

		public ExcelCellCollection Cells { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

		internal ColumnDescriptorCollection ColumnWidths;

		internal short DefaultColumnWidth;

		internal Index Index;

		internal List<SHRFMLA> ShrFmlaList;

		internal int WorksheetNumber;

		public string Name { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

		public DataTable WriteToDataTable()
		{
			throw new NotImplementedException();
		}

		public void ReadFromDataTable(DataTable p0)
		{
			throw new NotImplementedException();
		}

		internal ExcelPictureCollection _ExcelPictureList;

		internal ExcelHeaderFooter _Header;

		internal ExcelHeaderFooter _Footer;

		internal HorizontalPageBreakCollection _HorizontalPageBreaks;

		internal VerticalPageBreakCollection _VerticalPageBreaks;

		internal ProtectSheet _ProtectedSheet;

		internal ExcelViewOptions _ViewOptions;

		internal ExcelViewOptions ViewOptions;

		internal byte[] commentsBuffer;

		internal byte[] vmlBuffer;

		internal List<HyperlinkRecord> HyperlinkList;

	}

	/// <summary>
	/// ExcelWorksheetCollection
	/// </summary>
	public partial class ExcelWorksheetCollection
	{
		internal ExcelWorksheetCollection(ExcelWorkbook p0)
		{
			throw new NotImplementedException();
		}

		public ExcelWorksheet Add(string p0)
		{
			throw new NotImplementedException();
		}

		public int Count { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

		public ExcelWorksheet this[int p0]
		{
			get { throw new NotImplementedException(); }
		}

		public ExcelWorksheet this[string p0]
		{
			get { throw new NotImplementedException(); }
		}

		public int GetIndex(string p0)
		{
			throw new NotImplementedException();
		}

		public string[] Names { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

	}

	/// <summary>
	/// ExcelRowCollection
	/// </summary>
	internal partial class ExcelRowCollection
	{
		internal void Add(ExcelRow p0)
		{
			throw new NotImplementedException();
		}

		internal ExcelRow this[int p0]
		{
			get { throw new NotImplementedException(); }
		}

		internal ExcelRow[] GetRows()
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// ExcelRow
	/// </summary>
	internal partial class ExcelRow
	{
		internal ExcelRow(GenericBiff p0, ExcelWorksheet p1, XFCollection p2)
		{
			throw new NotImplementedException();
		}

		internal ExcelRow(XmlNode p0, ExcelWorksheet p1)
		{
			throw new NotImplementedException();
		}

		internal ExcelRow(int p0, ExcelWorksheet p1)
		{
			throw new NotImplementedException();
		}

		internal BasicExcelCell this[int p0]
		{
			get { throw new NotImplementedException(); } set { throw new NotImplementedException(); }
		}

		internal ExcelRowCells Cells;

		internal BasicExcelCell[] GetCells()
		{
			throw new NotImplementedException();
		}

		internal int Height;

	}

	/// <summary>
	/// ExcelRowCells
	/// </summary>
	internal partial class ExcelRowCells
	{
		internal BasicExcelCell this[int p0]
		{
			get { throw new NotImplementedException(); }
		}

	}

	/// <summary>
	/// BasicExcelCell
	/// </summary>
	public partial class BasicExcelCell
	{
		internal BasicExcelCell(ExcelWorksheet p0)
		{
			throw new NotImplementedException();
		}

		internal BasicExcelCell(XF p0, object p1, ExcelWorksheet p2, int p3, int p4)
		{
			throw new NotImplementedException();
		}

		internal TypeOfCells CellType;

		internal byte[] RPN;

		internal object _Value;

		public object Value { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

		internal string _FormulaString;

		internal bool IsFormula;

		internal void FindConnection()
		{
			throw new NotImplementedException();
		}

		internal void ReCountFormula()
		{
			throw new NotImplementedException();
		}

		internal RichTextString RichString;

		internal ExcelCellStyle Style;

		public ExcelCellHyperlink Hyperlink { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

		internal bool IsMerged;

		internal MergedCellRange MergedCells;

		internal ExcelWorksheet ParentWsheet;

		internal ExcelCellAddress CellIndex;

		internal byte[] _RPN;

	}

	/// <summary>
	/// ExcelCell
	/// </summary>
	public partial class ExcelCell
	{
	}

	/// <summary>
	/// ExcelCellCollection
	/// </summary>
	public partial class ExcelCellCollection
	{
		internal static ExcelCellAddress GetSimpleIndex(string p0, int p1)
		{
			throw new NotImplementedException();
		}

		public BasicExcelCell this[int p0, int p1]
		{
			get { throw new NotImplementedException(); }
		}

		public BasicExcelCell this[string p0]
		{
			get { throw new NotImplementedException(); }
		}

		public ExcelCell this[int p0, int p1, int p2, int p3]
		{
			get { throw new NotImplementedException(); }
		}

	}

	/// <summary>
	/// ExcelCellAddress
	/// </summary>
	internal partial class ExcelCellAddress
	{
		internal ExcelCellAddress(int p0, int p1, int p2)
		{
			throw new NotImplementedException();
		}

		internal int RowIndex;

		internal int ColumnIndex;

		internal int WsheetIndex;

	}

	/// <summary>
	/// ExcelColumn
	/// </summary>
	internal static partial class ExcelColumn
	{
		internal static string ColumnIndexToName(int p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// ColumnDescriptor
	/// </summary>
	internal partial class ColumnDescriptor
	{
		internal ColumnDescriptor(int p0, int p1, byte p2, BasicExcelCellStyle p3)
		{
			throw new NotImplementedException();
		}

		internal int ColumnIndex;

		internal int ColumnWidth;

		internal BasicExcelCellStyle ColumnStyle;

		internal byte Hidden;

		internal List<BasicExcelCell> UsedInCell;

	}

	/// <summary>
	/// MergedCellRange
	/// </summary>
	internal partial class MergedCellRange
	{
		internal int FirstRow;

		internal int FirstColumn;

		internal int LastRow;

		internal int LastColumn;

	}

	/// <summary>
	/// RichTextString
	/// </summary>
	internal partial class RichTextString
	{
		internal RichTextString(List<RichTextStruct> p0, BasicExcelCell p1)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// WorkbookOptions
	/// </summary>
	public partial class WorkbookOptions
	{
		internal WorkbookOptions(ExcelWorkbook p0)
		{
			throw new NotImplementedException();
		}

		internal int ActiveWorksheet;

		internal char CsvDelimiter;

		internal Encoding CsvCharacterEncoding;

	}

	/// <summary>
	/// ExcelViewOptions
	/// </summary>
	internal partial class ExcelViewOptions
	{
		internal bool isHidden;

		internal WorksheetOrientation orientation;

		internal ExcelPanes panes;

		internal ExcelPrintArea printArea;

		internal void SetViewOptions(Window2 p0)
		{
			throw new NotImplementedException();
		}

		internal void SetViewOptions(XmlNode p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// ExcelPanes
	/// </summary>
	internal partial class ExcelPanes
	{
		internal ExcelPanes(GenericBiff p0, ExcelWorksheet p1)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// ExcelPrintArea
	/// </summary>
	internal partial class ExcelPrintArea
	{
		internal void CreatePrintArea(ExcelCellAddress p0, ExcelCellAddress p1)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// The record a cell's value comes from.
	/// </summary>
	internal enum TypeOfCells
	{
		Blank,
		BoolErr,
		Formula,
		Hyperlink,
		LabelSST,
		Number,
		RK
	}
}
