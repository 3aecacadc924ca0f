using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using BELLAVAN.Packaging;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// A worksheet of the workbook: its rows and cells, column widths, view and print options,
	/// protection, header and footer, pictures and merged ranges.
	/// </summary>
	public class ExcelWorksheet
	{
		#region Fields

		internal ExcelWorkbook parentWbook;

		internal ExcelCellStyle defaultStyle;

		internal ExcelRowCollection _Rows;

		internal ExcelCellCollection _Cells;

		internal ColumnDescriptorCollection ColumnWidths;

		internal short DefaultColumnWidth = 64;

		internal Index Index;

		internal List<SHRFMLA> ShrFmlaList = new List<SHRFMLA>();

		/// <summary>
		/// The sheet's position in the workbook.
		/// </summary>
		internal int WorksheetNumber;

		internal string _Name;

		internal ExcelPictureCollection _ExcelPictureList;

		internal ExcelHeaderFooter _Header;

		internal ExcelHeaderFooter _Footer;

		internal HorizontalPageBreakCollection _HorizontalPageBreaks;

		internal VerticalPageBreakCollection _VerticalPageBreaks;

		internal ProtectSheet _ProtectedSheet = new ProtectSheet();

		internal ExcelViewOptions _ViewOptions = new ExcelViewOptions();

		internal byte[] commentsBuffer;

		internal byte[] vmlBuffer;

		internal List<HyperlinkRecord> HyperlinkList = new List<HyperlinkRecord>();

		/// <summary>
		/// The merged ranges of the sheet, each once.
		/// </summary>
		internal List<MergedCellRange> MergedRanges = new List<MergedCellRange>();

		#endregion

		internal ExcelWorksheet(ExcelWorkbook workbook, string name, int number)
		{
			parentWbook = workbook;
			_Name = name;
			WorksheetNumber = number;
			_Rows = new ExcelRowCollection(this);
			_Cells = new ExcelCellCollection(this);
			ColumnWidths = new ColumnDescriptorCollection(this);
			_Header = new ExcelHeaderFooter(this, false);
			_Footer = new ExcelHeaderFooter(this, true);
			_ExcelPictureList = new ExcelPictureCollection(this);
			defaultStyle = new ExcelCellStyle(DefaultXF, new BasicExcelCell(this), false);
		}

		#region Properties

		internal ExcelWorkbook ParentWbook
		{
			get { return parentWbook; }
		}

		internal ExcelRowCollection Rows
		{
			get { return _Rows; }
		}

		public ExcelCellCollection Cells
		{
			get { return _Cells; }
		}

		public string Name
		{
			get { return _Name; }
		}

		internal ExcelViewOptions ViewOptions
		{
			get { return _ViewOptions; }
		}

		public ProtectSheet ProtectedSheet
		{
			get { return _ProtectedSheet; }
		}

		public ExcelPictureCollection ExcelPictureList
		{
			get { return _ExcelPictureList; }
		}

		/// <summary>
		/// The XF of a new cell: the workbook's default cell XF 15.
		/// </summary>
		internal XF DefaultXF
		{
			get { return parentWbook.XfTable.Count > WorkbookWriter.DefaultCellXF ? parentWbook.XfTable[WorkbookWriter.DefaultCellXF] : new XF(); }
		}

		#endregion

		#region DataTable

		/// <summary>
		/// The sheet as a table named after it: the first row gives the column names, the rows
		/// below it the rows; a missing or empty cell is DBNull.
		/// </summary>
		public DataTable WriteToDataTable()
		{
			DataTable table = new DataTable(Name);
			ExcelRow[] rows = _Rows.GetRows();
			int columns = 0;
			foreach (ExcelRow row in rows)
				columns = Math.Max(columns, row.ColumnCount);
			for (int c = 0; c < columns; c++)
			{
				object name = _Rows.Contains(0) ? _Rows[0].GetValue(c) : null;
				string text = name == null ? "" : Convert.ToString(name, CultureInfo.CurrentCulture);
				if (text.Length == 0 || table.Columns.Contains(text))
					table.Columns.Add(null, typeof(object));
				else
					table.Columns.Add(text, typeof(object));
			}
			int lastRow = rows.Length > 0 ? rows[rows.Length - 1].RowIndex : 0;
			for (int r = 1; r <= lastRow; r++)
			{
				DataRow dataRow = table.NewRow();
				for (int c = 0; c < columns; c++)
				{
					object value = _Rows.Contains(r) ? _Rows[r].GetValue(c) : null;
					dataRow[c] = value == null || (value is string && ((string)value).Length == 0) ? DBNull.Value : value;
				}
				table.Rows.Add(dataRow);
			}
			return table;
		}

		/// <summary>
		/// Writes the column names in the first row and the table's rows below it: DBNull stays
		/// blank, numbers become numbers, booleans booleans, anything else its text.
		/// </summary>
		public void ReadFromDataTable(DataTable table)
		{
			for (int c = 0; c < table.Columns.Count; c++)
				Cells[0, c].Value = table.Columns[c].ColumnName;
			for (int r = 0; r < table.Rows.Count; r++)
				for (int c = 0; c < table.Columns.Count; c++)
				{
					object value = table.Rows[r][c];
					if (value == DBNull.Value || value == null)
						continue;
					Cells[r + 1, c].Value = BasicExcelCell.IsNumber(value) || value is bool
						? value : Convert.ToString(value, CultureInfo.CurrentCulture);
				}
		}

		#endregion
	}

	/// <summary>
	/// The worksheets of a workbook in their order.
	/// </summary>
	public class ExcelWorksheetCollection
	{
		internal ExcelWorkbook ParentWbook;

		internal List<ExcelWorksheet> Items = new List<ExcelWorksheet>();

		internal ExcelWorksheetCollection(ExcelWorkbook workbook)
		{
			ParentWbook = workbook;
		}

		/// <summary>
		/// Adds a worksheet with the name at the end.
		/// </summary>
		public ExcelWorksheet Add(string name)
		{
			ExcelWorksheet worksheet = new ExcelWorksheet(ParentWbook, name, Items.Count);
			Items.Add(worksheet);
			return worksheet;
		}

		public int Count
		{
			get { return Items.Count; }
		}

		public ExcelWorksheet this[int index]
		{
			get { return Items[index]; }
		}

		/// <summary>
		/// The worksheet with the name (letter case ignored).
		/// </summary>
		public ExcelWorksheet this[string name]
		{
			get
			{
				int index = GetIndex(name);
				if (index < 0)
					throw new ExcelIndexException("There is no worksheet named \"" + name + "\".");
				return Items[index];
			}
		}

		/// <summary>
		/// The index of the worksheet with the name, or -1.
		/// </summary>
		public int GetIndex(string name)
		{
			for (int i = 0; i < Items.Count; i++)
				if (string.Equals(Items[i].Name, name, StringComparison.OrdinalIgnoreCase))
					return i;
			return -1;
		}

		public string[] Names
		{
			get
			{
				string[] names = new string[Items.Count];
				for (int i = 0; i < names.Length; i++)
					names[i] = Items[i].Name;
				return names;
			}
		}
	}

	/// <summary>
	/// The rows of a worksheet by index; a row is made on first use.
	/// </summary>
	internal class ExcelRowCollection
	{
		ExcelWorksheet parentSheet;

		SortedList<int, ExcelRow> rows = new SortedList<int, ExcelRow>();

		internal ExcelRowCollection(ExcelWorksheet worksheet)
		{
			parentSheet = worksheet;
		}

		/// <summary>
		/// Adds the row, taking over the cells of a row already held at its index.
		/// </summary>
		internal void Add(ExcelRow row)
		{
			ExcelRow old;
			if (rows.TryGetValue(row.RowIndex, out old) && old != row)
				foreach (BasicExcelCell cell in old.GetCells())
					if (!row.Contains(cell.CellIndex.ColumnIndex))
						row[cell.CellIndex.ColumnIndex] = cell;
			rows[row.RowIndex] = row;
		}

		internal ExcelRow this[int index]
		{
			get
			{
				ExcelRow row;
				if (!rows.TryGetValue(index, out row))
				{
					row = new ExcelRow(index, parentSheet);
					rows[index] = row;
				}
				return row;
			}
		}

		internal bool Contains(int index)
		{
			return rows.ContainsKey(index);
		}

		/// <summary>
		/// The rows there are, in order.
		/// </summary>
		internal ExcelRow[] GetRows()
		{
			ExcelRow[] result = new ExcelRow[rows.Count];
			rows.Values.CopyTo(result, 0);
			return result;
		}
	}

	/// <summary>
	/// A row of a worksheet: its index, height and cells; a cell is made on first use.
	/// </summary>
	internal partial class ExcelRow
	{
		internal int RowIndex;

		internal ExcelWorksheet ParentSheet;

		/// <summary>
		/// Height in pixels.
		/// </summary>
		internal int Height = 20;

		internal ExcelRowCells Cells;

		SortedList<int, BasicExcelCell> cells = new SortedList<int, BasicExcelCell>();

		/// <summary>
		/// Reads a ROW record: the row index and the height (twips, 15 to a pixel).
		/// </summary>
		internal ExcelRow(GenericBiff biff, ExcelWorksheet worksheet, XFCollection xfTable)
			: this(BitConverter.ToUInt16(biff.Data, 0), worksheet)
		{
			Height = (int)Math.Round((BitConverter.ToUInt16(biff.Data, 6) & 0x7FFF) / 15.0);
		}

		internal ExcelRow(int index, ExcelWorksheet worksheet)
		{
			RowIndex = index;
			ParentSheet = worksheet;
			Cells = new ExcelRowCells(this);
		}

		internal BasicExcelCell this[int column]
		{
			get
			{
				BasicExcelCell cell;
				if (!cells.TryGetValue(column, out cell))
				{
					cell = new BasicExcelCell(ParentSheet.DefaultXF, null, ParentSheet, RowIndex, column);
					cells[column] = cell;
				}
				return cell;
			}
			set
			{
				if (value.CellIndex == null)
					value.CellIndex = new ExcelCellAddress(RowIndex, column, ParentSheet.WorksheetNumber);
				cells[column] = value;
			}
		}

		internal bool Contains(int column)
		{
			return cells.ContainsKey(column);
		}

		/// <summary>
		/// One more than the index of the last cell there is.
		/// </summary>
		internal int ColumnCount
		{
			get { return cells.Count == 0 ? 0 : cells.Keys[cells.Count - 1] + 1; }
		}

		/// <summary>
		/// The value of the cell if there is one, without making it.
		/// </summary>
		internal object GetValue(int column)
		{
			BasicExcelCell cell;
			return cells.TryGetValue(column, out cell) ? cell.Value : null;
		}

		/// <summary>
		/// The cells there are, in order.
		/// </summary>
		internal BasicExcelCell[] GetCells()
		{
			BasicExcelCell[] result = new BasicExcelCell[cells.Count];
			cells.Values.CopyTo(result, 0);
			return result;
		}
	}

	/// <summary>
	/// The cells of a row by column index.
	/// </summary>
	internal class ExcelRowCells
	{
		ExcelRow parentRow;

		internal ExcelRowCells(ExcelRow row)
		{
			parentRow = row;
		}

		internal BasicExcelCell this[int column]
		{
			get { return parentRow[column]; }
		}
	}

	/// <summary>
	/// A cell of a worksheet: its value and type, XF entry and style, formula, rich text,
	/// hyperlink and merged range.
	/// </summary>
	public partial class BasicExcelCell
	{
		#region Fields

		internal ExcelWorksheet ParentWsheet;

		internal ExcelCellAddress CellIndex;

		internal TypeOfCells CellType = TypeOfCells.Blank;

		internal object _Value;

		internal string _FormulaString;

		internal byte[] _RPN;

		internal RichTextString RichString;

		/// <summary>
		/// The cell's XF entry in the workbook's XF table (shared with other cells until the cell's
		/// Style is used).
		/// </summary>
		internal XF CellXF;

		internal ExcelCellStyle _Style;

		internal ExcelCellHyperlink _Hyperlink;

		internal MergedCellRange _MergedCells;

		#endregion

		/// <summary>
		/// A blank cell with the sheet's default XF, at no address yet.
		/// </summary>
		internal BasicExcelCell(ExcelWorksheet worksheet)
		{
			ParentWsheet = worksheet;
			CellXF = worksheet.DefaultXF;
		}

		internal BasicExcelCell(XF xf, object value, ExcelWorksheet worksheet, int row, int column)
		{
			ParentWsheet = worksheet;
			CellXF = xf;
			_Value = value;
			CellIndex = new ExcelCellAddress(row, column, worksheet.WorksheetNumber);
		}

		/// <summary>
		/// The parsed formula (the RPN token bytes) of a formula cell.
		/// </summary>
		internal byte[] RPN
		{
			get { return _RPN; }
			set { _RPN = value; }
		}

		/// <summary>
		/// The cell's value: a number is stored as a double; writing it sets the cell type from
		/// the value, except for a hyperlink cell.
		/// </summary>
		public virtual object Value
		{
			get { return _Value; }
			set
			{
				RichString = null;
				_Value = IsNumber(value) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : value;
				if (CellType != TypeOfCells.Hyperlink)
					CellType = value == null ? TypeOfCells.Blank : IsNumber(value) ? TypeOfCells.Number
						: value is bool ? TypeOfCells.BoolErr : TypeOfCells.LabelSST;
			}
		}

		/// <summary>
		/// The cell's style; its first use gives the cell its own XF entry (and font), so changing
		/// it changes no other cell.
		/// </summary>
		public ExcelCellStyle Style
		{
			get
			{
				if (_Style == null)
				{
					ExcelWorkbook workbook = ParentWsheet.ParentWbook;
					XF xf = CellXF.Clone();
					if (xf.Font != null)
					{
						xf.Font = xf.Font.Clone();
						workbook.Fonts.AddFont(xf.Font, false);
						xf.FontIndex = workbook.Fonts.Count - 1;
					}
					workbook.XfTable.AddXF(xf);
					CellXF = xf;
					_Style = new ExcelCellStyle(xf, this, true);
				}
				return _Style;
			}
		}

		public ExcelCellHyperlink Hyperlink
		{
			get
			{
				if (_Hyperlink == null)
					_Hyperlink = new ExcelCellHyperlink(this);
				return _Hyperlink;
			}
		}

		/// <summary>
		/// True when the cell is in a merged range. Setting it merges (or unmerges) the range the
		/// cell object stands for: one cell, or an ExcelCell's range.
		/// </summary>
		internal bool IsMerged
		{
			get { return _MergedCells != null; }
			set { SetMerged(value); }
		}

		internal virtual void SetMerged(bool merged)
		{
			MergedCells = merged ? new MergedCellRange(CellIndex.RowIndex, CellIndex.ColumnIndex,
				CellIndex.RowIndex, CellIndex.ColumnIndex) : null;
		}

		/// <summary>
		/// The merged range the cell is in. Setting it on any cell of a range sets it on every cell
		/// of the range (null unmerges the cell's range).
		/// </summary>
		internal MergedCellRange MergedCells
		{
			get { return _MergedCells; }
			set
			{
				MergedCellRange old = _MergedCells;
				if (old != null)
				{
					ParentWsheet.MergedRanges.Remove(old);
					foreach (BasicExcelCell cell in old.GetCells(ParentWsheet))
						cell._MergedCells = null;
				}
				if (value != null)
				{
					foreach (BasicExcelCell cell in value.GetCells(ParentWsheet))
						cell._MergedCells = value;
					ParentWsheet.MergedRanges.Add(value);
				}
			}
		}

		internal static bool IsNumber(object value)
		{
			return value is double || value is int || value is float || value is decimal || value is long ||
				value is short || value is byte || value is uint || value is ulong || value is ushort || value is sbyte;
		}
	}

	/// <summary>
	/// A range of cells addressed as one (an "A1:B2" address or the range of a defined name).
	/// Its Value is the sheet's top-left cell of the range; setting IsMerged merges the range.
	/// </summary>
	public class ExcelCell : BasicExcelCell
	{
		internal MergedCellRange Range;

		internal ExcelCell(ExcelWorksheet worksheet, MergedCellRange range)
			: base(worksheet.DefaultXF, null, worksheet, range.FirstRow, range.FirstColumn)
		{
			Range = range;
		}

		/// <summary>
		/// The value of the range's top-left cell in the sheet.
		/// </summary>
		public override object Value
		{
			get { return ParentWsheet.Rows[Range.FirstRow][Range.FirstColumn].Value; }
			set { ParentWsheet.Rows[Range.FirstRow][Range.FirstColumn].Value = value; }
		}

		internal override void SetMerged(bool merged)
		{
			ParentWsheet.Rows[Range.FirstRow][Range.FirstColumn].MergedCells = merged ? Range : null;
		}
	}

	/// <summary>
	/// The cells of a worksheet by row and column, by A1 address or by range.
	/// </summary>
	public class ExcelCellCollection
	{
		ExcelWorksheet parentSheet;

		internal ExcelCellCollection(ExcelWorksheet worksheet)
		{
			parentSheet = worksheet;
		}

		/// <summary>
		/// Parses an A1 address ("B3", "$B$3") into zero-based row and column.
		/// </summary>
		internal static ExcelCellAddress GetSimpleIndex(string address, int worksheetIndex)
		{
			string text = address.Replace("$", "").Trim().ToUpperInvariant();
			int i = 0, column = 0, row = 0;
			while (i < text.Length && text[i] >= 'A' && text[i] <= 'Z')
				column = column * 26 + (text[i++] - 'A' + 1);
			if (i == 0 || i == text.Length || !int.TryParse(text.Substring(i), NumberStyles.None, CultureInfo.InvariantCulture, out row) || row < 1)
				throw new ExcelException("\"" + address + "\" is not a cell address.");
			return new ExcelCellAddress(row - 1, column - 1, worksheetIndex);
		}

		public BasicExcelCell this[int row, int column]
		{
			get { return parentSheet.Rows[row][column]; }
		}

		/// <summary>
		/// The cell at an A1 address, or the range of an "A1:B2" address.
		/// </summary>
		public BasicExcelCell this[string address]
		{
			get
			{
				string[] parts = address.Split(':');
				ExcelCellAddress first = GetSimpleIndex(parts[0], parentSheet.WorksheetNumber);
				if (parts.Length == 1)
					return this[first.RowIndex, first.ColumnIndex];
				ExcelCellAddress last = GetSimpleIndex(parts[1], parentSheet.WorksheetNumber);
				return this[first.RowIndex, first.ColumnIndex, last.RowIndex, last.ColumnIndex];
			}
		}

		public ExcelCell this[int firstRow, int firstColumn, int lastRow, int lastColumn]
		{
			get { return new ExcelCell(parentSheet, new MergedCellRange(firstRow, firstColumn, lastRow, lastColumn)); }
		}
	}

	/// <summary>
	/// A cell's zero-based row and column and its worksheet's index.
	/// </summary>
	internal class ExcelCellAddress
	{
		internal ExcelCellAddress(int row, int column, int worksheetIndex)
		{
			RowIndex = row;
			ColumnIndex = column;
			WsheetIndex = worksheetIndex;
		}

		internal int RowIndex;

		internal int ColumnIndex;

		internal int WsheetIndex;
	}

	/// <summary>
	/// Column letters.
	/// </summary>
	internal static class ExcelColumn
	{
		/// <summary>
		/// The letters of a one-based column number (FormulaParser passes index + 1): 1 "A", 26 "Z", 27 "AA".
		/// </summary>
		internal static string ColumnIndexToName(int number)
		{
			string name = "";
			for (; number > 0; number = (number - 1) / 26)
				name = (char)('A' + (number - 1) % 26) + name;
			return name;
		}
	}

	/// <summary>
	/// A column's width (1/256 of a character), hidden flag and style.
	/// </summary>
	internal class ColumnDescriptor
	{
		internal ColumnDescriptor(int columnIndex, int columnWidth, byte hidden, BasicExcelCellStyle columnStyle)
		{
			ColumnIndex = columnIndex;
			ColumnWidth = columnWidth;
			Hidden = hidden;
			ColumnStyle = columnStyle;
		}

		internal int ColumnIndex;

		internal int ColumnWidth;

		internal BasicExcelCellStyle ColumnStyle;

		internal byte Hidden;

		/// <summary>
		/// The formula cells that refer to the column.
		/// </summary>
		internal List<BasicExcelCell> UsedInCell = new List<BasicExcelCell>();
	}

	/// <summary>
	/// A rectangular range of cells (zero-based, inclusive).
	/// </summary>
	internal class MergedCellRange
	{
		internal int FirstRow;

		internal int FirstColumn;

		internal int LastRow;

		internal int LastColumn;

		internal MergedCellRange()
		{
		}

		internal MergedCellRange(int firstRow, int firstColumn, int lastRow, int lastColumn)
		{
			FirstRow = Math.Min(firstRow, lastRow);
			FirstColumn = Math.Min(firstColumn, lastColumn);
			LastRow = Math.Max(firstRow, lastRow);
			LastColumn = Math.Max(firstColumn, lastColumn);
		}

		/// <summary>
		/// The cells of the range in the worksheet, row by row (made where missing).
		/// </summary>
		internal List<BasicExcelCell> GetCells(ExcelWorksheet worksheet)
		{
			List<BasicExcelCell> cells = new List<BasicExcelCell>();
			for (int r = FirstRow; r <= LastRow; r++)
				for (int c = FirstColumn; c <= LastColumn; c++)
					cells.Add(worksheet.Rows[r][c]);
			return cells;
		}
	}

	/// <summary>
	/// The runs of a rich text cell; the cell's value is their text.
	/// </summary>
	internal class RichTextString
	{
		internal List<RichTextStruct> Runs;

		internal RichTextString(List<RichTextStruct> runs, BasicExcelCell cell)
		{
			Runs = runs;
			StringBuilder text = new StringBuilder();
			foreach (RichTextStruct run in runs)
				text.Append(run.RichString);
			cell._Value = text.ToString();
		}
	}

	/// <summary>
	/// Workbook settings: the active worksheet and the CSV delimiter and encoding.
	/// </summary>
	public class WorkbookOptions
	{
		internal ExcelWorkbook ParentWbook;

		internal WorkbookOptions(ExcelWorkbook workbook)
		{
			ParentWbook = workbook;
		}

		internal int ActiveWorksheet;

		internal char CsvDelimiter = ';';

		internal Encoding CsvCharacterEncoding = Encoding.Default;
	}

	/// <summary>
	/// A worksheet's view options (the WINDOW2 option bits), orientation, panes and print area.
	/// </summary>
	internal partial class ExcelViewOptions
	{
		internal bool isHidden;

		internal WorksheetOrientation orientation = WorksheetOrientation.Portrait;

		internal ExcelPanes panes;

		internal ExcelPrintArea printArea = new ExcelPrintArea();

		internal bool ShowFormulas;
		internal bool ShowGridLines = true;
		internal bool ShowHeaders = true;
		internal bool ShowZeros = true;
		internal bool DefaultGridColor = true;
		internal bool RightToLeft;
		internal bool ShowOutline = true;
		internal bool PageBreakPreview;

		/// <summary>
		/// Reads the option bits of a WINDOW2 record.
		/// </summary>
		internal void SetViewOptions(Window2 window)
		{
			int option = window.option;
			ShowFormulas = (option & 0x0001) != 0;
			ShowGridLines = (option & 0x0002) != 0;
			ShowHeaders = (option & 0x0004) != 0;
			ShowZeros = (option & 0x0010) != 0;
			DefaultGridColor = (option & 0x0020) != 0;
			RightToLeft = (option & 0x0040) != 0;
			ShowOutline = (option & 0x0080) != 0;
			PageBreakPreview = (option & 0x0800) != 0;
		}
	}

	/// <summary>
	/// A worksheet's split or frozen panes (a PANE record).
	/// </summary>
	internal class ExcelPanes
	{
		internal ExcelPanes(GenericBiff biff, ExcelWorksheet worksheet)
		{
		}
	}

	/// <summary>
	/// A worksheet's print area, if it has one.
	/// </summary>
	internal class ExcelPrintArea
	{
		internal bool IsSet;

		internal MergedCellRange Range;

		internal void CreatePrintArea(ExcelCellAddress topLeft, ExcelCellAddress bottomRight)
		{
			Range = new MergedCellRange(topLeft.RowIndex, topLeft.ColumnIndex, bottomRight.RowIndex, bottomRight.ColumnIndex);
			IsSet = true;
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
