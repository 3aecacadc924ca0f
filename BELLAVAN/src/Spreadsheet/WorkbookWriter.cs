using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// Writes a workbook as a BIFF8 workbook stream (the globals, then each sheet) and saves it in
	/// a compound file.
	/// </summary>
	internal class WorkbookWriter
	{
		/// <summary>The most data one record holds; the rest goes into CONTINUE records.</summary>
		const int MaxRecordData = 8224;

		/// <summary>The cell XF of a cell without a style of its own.</summary>
		internal const int DefaultCellXF = 15;

		readonly ExcelWorkbook workbook;
		readonly MemoryStream stream = new MemoryStream();
		readonly BinaryWriter writer;

		#region Tables built before writing

		/// <summary>The shared strings in the order of their first use, and their positions.</summary>
		readonly List<string> sharedStrings = new List<string>();
		readonly Dictionary<string, int> sharedIndex = new Dictionary<string, int>();
		int sharedTotal;

		/// <summary>The fonts written, the first four as the model holds them, then the distinct others.</summary>
		readonly List<ExcelCellFont> fonts = new List<ExcelCellFont>();

		/// <summary>The XF records written, and for each XF of the model the index it is written as.</summary>
		readonly List<byte[]> xfRecords = new List<byte[]>();
		int[] xfMap;

		#endregion

		internal WorkbookWriter(ExcelWorkbook workbook)
		{
			this.workbook = workbook;
			writer = new BinaryWriter(stream);
		}

		/// <summary>
		/// Writes the workbook stream and saves it in a compound file.
		/// </summary>
		internal MemoryStream Save()
		{
			int sheetCount = workbook.Worksheets.Count;
			List<BasicExcelCell>[] cells = new List<BasicExcelCell>[sheetCount];
			for (int i = 0; i < sheetCount; i++)
				cells[i] = CollectCells(workbook.Worksheets[i]);
			BuildStyles();

			long[] boundSheetPositions = WriteGlobals();
			for (int i = 0; i < sheetCount; i++)
			{
				long position = stream.Position;
				stream.Position = boundSheetPositions[i];
				writer.Write((int)position);
				stream.Position = position;
				WriteSheet(workbook.Worksheets[i], i, cells[i]);
			}
			writer.Flush();
			return new CompoundFile().Save(new[] { stream }, new[] { "Workbook" });
		}

		#region Records

		/// <summary>
		/// Writes a record, its data past 8224 bytes in CONTINUE records.
		/// </summary>
		internal void WriteRecord(RecordID id, byte[] data)
		{
			int offset = 0;
			do
			{
				int length = Math.Min(MaxRecordData, data.Length - offset);
				writer.Write((short)id);
				writer.Write((ushort)length);
				writer.Write(data, offset, length);
				offset += length;
				id = RecordID.CONTINUE;
			}
			while (offset < data.Length);
		}

		void WriteBOF(TypeBOF type)
		{
			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			w.Write((short)0x0600);
			w.Write((short)type);
			w.Write((short)0x0DBB);		// build
			w.Write((short)0x07CC);		// year
			w.Write(0x000100C1);		// file history flags
			w.Write(0x00000006);		// lowest BIFF version
			WriteRecord(RecordID.BOF, data.ToArray());
		}

		/// <summary>
		/// An XLUnicodeString (2-byte count, option byte, UTF-16 characters) or, short, a
		/// ShortXLUnicodeString (1-byte count).
		/// </summary>
		static void WriteString(BinaryWriter w, string text, bool isShort)
		{
			if (isShort)
				w.Write((byte)text.Length);
			else
				w.Write((ushort)text.Length);
			w.Write((byte)1);
			w.Write(Encoding.Unicode.GetBytes(text));
		}

		#endregion

		#region Globals

		/// <summary>
		/// Writes the globals substream and gives the stream position of each BOUNDSHEET's offset
		/// field, to be filled in when the sheet is written.
		/// </summary>
		long[] WriteGlobals()
		{
			WriteBOF(TypeBOF.WorkbookGlobals);
			WriteRecord(RecordID.CODEPAGE, BitConverter.GetBytes((short)1200));

			Window1 window = workbook.Win1;
			int sheetCount = workbook.Worksheets.Count;
			int active = Math.Max(0, Math.Min(workbook._Options.ActiveWorksheet, sheetCount - 1));
			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			w.Write(window.Left);
			w.Write(window.Top);
			w.Write(window.Width);
			w.Write(window.Height);
			w.Write(window.Options);
			w.Write((short)active);
			w.Write((short)Math.Min(window.FirstVisibleSheet, active));
			w.Write((short)1);
			w.Write(window.TabRatio);
			WriteRecord(RecordID.WINDOW1, data.ToArray());
			WriteRecord(RecordID.DATEMODE, BitConverter.GetBytes((short)(workbook.DMode.Is1904 ? 1 : 0)));

			for (int i = 0; i < fonts.Count; i++)
				WriteRecord(RecordID.FONT, FontData(fonts[i]));
			foreach (Format format in workbook.Formats.Items.Values)
			{
				if (format.Index >= FormatCollection.FirstCustomIndex)
				{
					data.SetLength(0);
					w.Write((ushort)format.Index);
					WriteString(w, format.FormatString, false);
					WriteRecord(RecordID.FORMAT, data.ToArray());
				}
			}
			foreach (byte[] xf in xfRecords)
				WriteRecord(RecordID.XF, xf);
			workbook.Styles.WriteTo(this);

			long[] positions = new long[sheetCount];
			for (int i = 0; i < sheetCount; i++)
			{
				ExcelWorksheet sheet = workbook.Worksheets[i];
				positions[i] = stream.Position + 4;
				data.SetLength(0);
				w.Write(0);
				w.Write((byte)(sheet._ViewOptions.isHidden ? 1 : 0));
				w.Write((byte)0);
				WriteString(w, sheet.Name, true);
				WriteRecord(RecordID.BOUNDSHEET, data.ToArray());
			}
			WriteReferences();
			WriteSST();
			WriteRecord(RecordID.EOF, new byte[0]);
			return positions;
		}

		/// <summary>
		/// Writes the SUPBOOK of this workbook, the EXTERNSHEET and a NAME record for each defined
		/// name, when formulas or names refer to sheets. The EXTERNSHEET holds the model's entries
		/// in their order, so that the 3-D references of the formulas keep their index, each on
		/// that SUPBOOK; then an entry for each name's sheet that none of them spans alone.
		/// </summary>
		void WriteReferences()
		{
			DefineCellNameCollection names = workbook.defineCellNameList;
			List<RefStructures> entries = new List<RefStructures>();
			foreach (RefStructures reference in workbook._3DRefs.Refs)
				entries.Add(new RefStructures(0, reference.IndFirstSheet, reference.IndLastSheet));
			int[] nameEntries = new int[names.Count];
			for (int i = 0; i < names.Count; i++)
			{
				int sheet = names.GetCellName(i + 1).worksheetInd;
				nameEntries[i] = -1;
				for (int j = 0; j < entries.Count && sheet >= 0 && nameEntries[i] < 0; j++)
				{
					if (entries[j].IndFirstSheet == sheet && entries[j].IndLastSheet == sheet)
						nameEntries[i] = j;
				}
				if (sheet >= 0 && nameEntries[i] < 0)
				{
					nameEntries[i] = entries.Count;
					entries.Add(new RefStructures(0, (short)sheet, (short)sheet));
				}
			}
			if (entries.Count == 0 && names.Count == 0)
				return;

			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			w.Write((short)workbook.Worksheets.Count);
			w.Write((short)0x0401);
			WriteRecord(RecordID.SUPBOOK, data.ToArray());
			data.SetLength(0);
			w.Write((short)entries.Count);
			foreach (RefStructures entry in entries)
			{
				w.Write(entry.IndSupbook);
				w.Write(entry.IndFirstSheet);
				w.Write(entry.IndLastSheet);
			}
			WriteRecord(RecordID.EXTERNSHEET, data.ToArray());
			for (int i = 0; i < names.Count; i++)
				WriteRecord(RecordID.NAME, NameData(names.GetCellName(i + 1), nameEntries[i]));
		}

		/// <summary>
		/// A NAME record's data, as CellName reads it: the options (0x20 for a built-in name, then
		/// named by its code and local to its sheet), the lengths of the name and the formula, the
		/// name in UTF-16 and the formula, a 3-D reference or area over the given EXTERNSHEET
		/// entry; no formula for a name without a range.
		/// </summary>
		static byte[] NameData(CellName name, int entry)
		{
			int builtIn = Array.IndexOf(CellName.BuiltInNames, name.name);
			string text = builtIn >= 0 ? ((char)builtIn).ToString() : name.name;
			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			w.Write((short)(builtIn >= 0 ? 0x20 : 0));
			w.Write((byte)0);
			w.Write((byte)text.Length);
			w.Write((short)(entry < 0 ? 0 : name.IsRange() ? 11 : 7));
			w.Write((short)0);
			// A built-in name belongs to its sheet.
			w.Write((short)(builtIn >= 0 ? name.worksheetInd + 1 : 0));
			w.Write(0);
			w.Write((byte)1);
			w.Write(Encoding.Unicode.GetBytes(text));
			if (entry >= 0 && name.IsRange())
			{
				w.Write((byte)0x3B);
				w.Write((short)entry);
				w.Write((short)name.topLeft.RowIndex);
				w.Write((short)name.bottomRight.RowIndex);
				w.Write((short)name.topLeft.ColumnIndex);
				w.Write((short)name.bottomRight.ColumnIndex);
			}
			else if (entry >= 0)
			{
				w.Write((byte)0x3A);
				w.Write((short)entry);
				w.Write((short)name.topLeft.RowIndex);
				w.Write((short)name.topLeft.ColumnIndex);
			}
			w.Flush();
			return data.ToArray();
		}

		/// <summary>
		/// A FONT record's data: height, options (italic, strikeout), colour, weight, script,
		/// underline, family, character set and name.
		/// </summary>
		static byte[] FontData(ExcelCellFont font)
		{
			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			w.Write(font.Height);
			w.Write((short)((font.Italic ? 0x02 : 0) | (font.Strikeout ? 0x08 : 0)));
			w.Write(font.ColorIndex);
			w.Write(font.Weight);
			w.Write((short)font.Script);
			w.Write((byte)font._Underline);
			w.Write(font.Family);
			w.Write(font.CharSet);
			w.Write((byte)0);
			WriteString(w, font.Name, true);
			return data.ToArray();
		}

		/// <summary>
		/// Writes the SST: its strings after the two counts, each string's header in one record and
		/// its characters split over CONTINUE records (each part after the first starts with the
		/// option byte again); then the EXTSST with the stream position of every dsst-th string.
		/// </summary>
		void WriteSST()
		{
			int bucketSize = Math.Max(8, sharedStrings.Count / 128 + 1);
			List<long> bucketPositions = new List<long>();
			List<int> bucketOffsets = new List<int>();

			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			RecordID id = RecordID.SST;

			w.Write(sharedTotal);
			w.Write(sharedStrings.Count);
			for (int i = 0; i < sharedStrings.Count; i++)
			{
				string text = sharedStrings[i];
				// The 3-byte header and the first character stay together.
				if (data.Length + 3 + (text.Length > 0 ? 2 : 0) > MaxRecordData)
					WriteContinued(data, ref id);
				if (i % bucketSize == 0)
				{
					bucketPositions.Add(stream.Position + 4 + data.Length);
					bucketOffsets.Add(4 + (int)data.Length);
				}
				w.Write((ushort)text.Length);
				w.Write((byte)1);
				int written = 0;
				while (true)
				{
					int count = Math.Min((MaxRecordData - (int)data.Length) / 2, text.Length - written);
					w.Write(Encoding.Unicode.GetBytes(text.Substring(written, count)));
					written += count;
					if (written == text.Length)
						break;
					WriteContinued(data, ref id);
					w.Write((byte)1);
				}
			}
			WriteContinued(data, ref id);

			w.Write((short)bucketSize);
			for (int i = 0; i < bucketPositions.Count; i++)
			{
				w.Write((int)bucketPositions[i]);
				w.Write((short)bucketOffsets[i]);
				w.Write((short)0);
			}
			WriteRecord(RecordID.EXTSST, data.ToArray());
		}

		/// <summary>
		/// Writes the SST or CONTINUE record with the data so far, and starts a CONTINUE record.
		/// </summary>
		void WriteContinued(MemoryStream data, ref RecordID id)
		{
			WriteRecord(id, data.ToArray());
			data.SetLength(0);
			id = RecordID.CONTINUE;
		}

		#endregion

		#region Styles

		/// <summary>
		/// Builds the FONT and XF records to write. Equal fonts are written once; a cell XF equal to
		/// one before it is written as that one, so that xfMap gives each model XF its written index.
		/// </summary>
		void BuildStyles()
		{
			ExcelCellFontCollection modelFonts = workbook.Fonts;
			for (int i = 0; i < modelFonts.Count && i < 4; i++)
				fonts.Add(modelFonts[i]);

			XFCollection table = workbook.XfTable;
			xfMap = new int[table.Count];
			Dictionary<string, int> written = new Dictionary<string, int>();
			for (int i = 0; i < table.Count; i++)
			{
				byte[] record = XFData(table[i]);
				string key = Convert.ToBase64String(record);
				int index;
				if (i > DefaultCellXF && !table[i].IsStyle && written.TryGetValue(key, out index))
				{
					xfMap[i] = index;
					continue;
				}
				xfMap[i] = xfRecords.Count;
				written[key] = xfRecords.Count;
				xfRecords.Add(record);
			}
			// A cell XF names its parent style XF by the index it is written as.
			for (int i = 0; i < table.Count; i++)
			{
				if (!table[i].IsStyle && table[i].ParentIndex < table.Count)
				{
					byte[] record = xfRecords[xfMap[i]];
					int flags = BitConverter.ToUInt16(record, 4) & 0x000F | xfMap[table[i].ParentIndex] << 4;
					record[4] = (byte)flags;
					record[5] = (byte)(flags >> 8);
				}
			}
		}

		/// <summary>
		/// The BIFF font index of a font: its place among the written fonts (adding it when no equal
		/// one is there), one more from the fifth on, as BIFF has no font 4.
		/// </summary>
		int FontIndex(ExcelCellFont font)
		{
			int index = fonts.IndexOf(font);
			if (index < 0)
				index = ExcelCellFontCollection.IndexOf(fonts, font);
			if (index < 0)
			{
				index = fonts.Count;
				fonts.Add(font);
			}
			return index < 4 ? index : index + 1;
		}

		/// <summary>
		/// An XF record's data (MS-XLS 2.4.353), as the XF reader reads it.
		/// </summary>
		byte[] XFData(XF xf)
		{
			ExcelCellFont font = xf.Font;
			if (font == null)
				font = workbook.Fonts[Math.Min(xf.FontIndex, workbook.Fonts.Count - 1)];
			int fontIndex = FontIndex(font);
			byte fill = (byte)xf.FillPattern > 18 ? (byte)TypeOfFillPattern.Solid : (byte)xf.FillPattern;
			uint border1 = (uint)(xf.LeftLineStyle & 0x0F) | (uint)(xf.RightLineStyle & 0x0F) << 4 |
				(uint)(xf.TopLineStyle & 0x0F) << 8 | (uint)(xf.BottomLineStyle & 0x0F) << 12 |
				(uint)ColorIndex(xf.LeftLineColor, 64) << 16 | (uint)ColorIndex(xf.RightLineColor, 64) << 23 |
				(uint)(xf.Diagonal & 0x03) << 30;
			uint border2 = (uint)ColorIndex(xf.TopLineColor, 64) | (uint)ColorIndex(xf.BottomLineColor, 64) << 7 |
				(uint)ColorIndex(xf.DiagonalLineColor, 64) << 14 | (uint)(xf.DiagonalLineStyle & 0x0F) << 21 |
				(uint)fill << 26;
			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			w.Write((ushort)fontIndex);
			w.Write((ushort)xf.FormatIndex);
			w.Write((ushort)((xf.Locked ? 0x01 : 0) | (xf.Hidden ? 0x02 : 0) | (xf.IsStyle ? 0x04 : 0) |
				(xf.IsStyle ? 0xFFF : xf.ParentIndex & 0xFFF) << 4));
			w.Write((byte)(xf.HorizontalAlignment & 0x07 | (xf.WrapText ? 0x08 : 0) | ((int)xf.VerticalAlignment & 0x07) << 4));
			w.Write(xf.Rotation);
			w.Write((byte)(xf.Indent & 0x0F | (xf.ShrinkToFit ? 0x10 : 0)));
			w.Write((byte)(xf.UsedAttributes & 0xFC));
			w.Write(border1);
			w.Write(border2);
			w.Write((ushort)(ColorIndex(xf.FillForegroundColor, 64) | ColorIndex(xf.FillBackgroundColor, 65) << 7));
			return data.ToArray();
		}

		/// <summary>
		/// Writes a STYLE record as read, naming its style XF by the index it is written as.
		/// </summary>
		internal void WriteStyle(DefinedStyle style)
		{
			byte[] data = (byte[])style.Data.Clone();
			int ixfe = BitConverter.ToUInt16(data, 0) & 0xF000 |
				(style.XFIndex < xfMap.Length ? xfMap[style.XFIndex] : 0);
			data[0] = (byte)ixfe;
			data[1] = (byte)(ixfe >> 8);
			WriteRecord(RecordID.STYLE, data);
		}

		/// <summary>
		/// The palette index of a colour; the given system colour for the automatic one.
		/// </summary>
		static int ColorIndex(System.Drawing.Color color, int automatic)
		{
			return color.IsEmpty ? automatic : ColorPalette.GetIndex(color);
		}

		/// <summary>
		/// The XF index a cell record names for the model's XF.
		/// </summary>
		int CellXF(BasicExcelCell cell)
		{
			int index = cell.CellXF == null ? DefaultCellXF : cell.CellXF.Index;
			return index >= 0 && index < xfMap.Length ? xfMap[index] : xfMap[DefaultCellXF];
		}

		#endregion

		#region Sheets

		/// <summary>
		/// The cells of a sheet that hold a value, a formula or a style of their own, in row and
		/// column order, with their strings added to the shared strings.
		/// </summary>
		List<BasicExcelCell> CollectCells(ExcelWorksheet sheet)
		{
			List<BasicExcelCell> cells = new List<BasicExcelCell>();
			foreach (ExcelRow row in sheet.Rows.GetRows())
			{
				foreach (BasicExcelCell cell in row.GetCells())
				{
					if (IsEmpty(cell.Value) && !cell.IsFormula && (cell.CellXF == null || cell.CellXF.Index == DefaultCellXF))
						continue;
					cells.Add(cell);
					string text = cell.IsFormula ? null : Label(cell.Value);
					if (text != null && text.Length > 0 && !IsError(cell))
					{
						sharedTotal++;
						if (!sharedIndex.ContainsKey(text))
						{
							sharedIndex[text] = sharedStrings.Count;
							sharedStrings.Add(text);
						}
					}
				}
			}
			return cells;
		}

		/// <summary>
		/// Writes a worksheet substream in the order of BIFF8: the calculation and print settings,
		/// header and footer, the protection block, the columns, DIMENSIONS, the cells, WINDOW2,
		/// MERGEDCELLS, the hyperlinks and the allowed actions of protection (FEATHEADR).
		/// </summary>
		void WriteSheet(ExcelWorksheet sheet, int sheetIndex, List<BasicExcelCell> cells)
		{
			WriteBOF(TypeBOF.Worksheet);
			WriteSheetSettings();
			if (sheet._Header != null && sheet._Header.HasText)
				sheet._Header.GetStream().WriteTo(stream);
			if (sheet._Footer != null && sheet._Footer.HasText)
				sheet._Footer.GetStream().WriteTo(stream);
			sheet._ProtectedSheet.GetStream().WriteTo(stream);
			WriteColumns(sheet);

			int firstRow = int.MaxValue, lastRow = -1, firstColumn = int.MaxValue, lastColumn = -1;
			foreach (BasicExcelCell cell in cells)
			{
				firstRow = Math.Min(firstRow, cell.CellIndex.RowIndex);
				lastRow = Math.Max(lastRow, cell.CellIndex.RowIndex);
				firstColumn = Math.Min(firstColumn, cell.CellIndex.ColumnIndex);
				lastColumn = Math.Max(lastColumn, cell.CellIndex.ColumnIndex);
			}
			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			w.Write(lastRow < 0 ? 0 : firstRow);
			w.Write(lastRow + 1);
			w.Write((short)(lastRow < 0 ? 0 : firstColumn));
			w.Write((short)(lastColumn + 1));
			w.Write((short)0);
			WriteRecord(RecordID.DIMENSIONS, data.ToArray());

			foreach (BasicExcelCell cell in cells)
				WriteCell(cell);

			ExcelViewOptions view = sheet._ViewOptions;
			bool active = sheetIndex == Math.Max(0, Math.Min(workbook._Options.ActiveWorksheet, workbook.Worksheets.Count - 1));
			// The view's option bits (no frozen panes: no PANE record is written); selected and
			// shown in the window when active.
			data.SetLength(0);
			w.Write((short)((view.ShowFormulas ? 0x0001 : 0) | (view.ShowGridLines ? 0x0002 : 0) |
				(view.ShowHeaders ? 0x0004 : 0) | (view.ShowZeros ? 0x0010 : 0) |
				(view.DefaultGridColor ? 0x0020 : 0) | (view.RightToLeft ? 0x0040 : 0) |
				(view.ShowOutline ? 0x0080 : 0) | (active ? 0x0600 : 0) | (view.PageBreakPreview ? 0x0800 : 0)));
			w.Write((short)0);
			w.Write((short)0);
			w.Write(0x00000040);
			w.Write((short)0);
			w.Write((short)0);
			w.Write(0);
			WriteRecord(RecordID.WINDOW_2, data.ToArray());

			List<MergedCellRange> merged = sheet.MergedRanges;
			// At most 1026 ranges a record.
			for (int start = 0; start < merged.Count; start += 1026)
			{
				int count = Math.Min(1026, merged.Count - start);
				data.SetLength(0);
				w.Write((short)count);
				for (int i = start; i < start + count; i++)
				{
					w.Write((short)merged[i].FirstRow);
					w.Write((short)merged[i].LastRow);
					w.Write((short)merged[i].FirstColumn);
					w.Write((short)merged[i].LastColumn);
				}
				WriteRecord(RecordID.MERGEDCELLS, data.ToArray());
			}
			foreach (BasicExcelCell cell in cells)
			{
				if (cell._Hyperlink != null && cell._Hyperlink.TypeOfLink != TypeOfHyperlink.NONE)
					WriteHyperlink(cell);
			}
			sheet._ProtectedSheet.GetFeatureStream().WriteTo(stream);
			WriteRecord(RecordID.EOF, new byte[0]);
		}

		/// <summary>
		/// Writes a cell's HLINK record, as HyperlinkRecord reads it: the cell as its range, the
		/// hyperlink class id (StreamVersion), the stream version 2 and the option flags, then the
		/// description, and the moniker of a URL or the text mark of a bookmark; then an
		/// HLINKTOOLTIP record where a tooltip is set.
		/// </summary>
		void WriteHyperlink(BasicExcelCell cell)
		{
			ExcelCellHyperlink link = cell._Hyperlink;
			bool isBookmark = link.TypeOfLink == TypeOfHyperlink.BOOKMARK;
			bool hasDescription = !string.IsNullOrEmpty(link._Description);
			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			WriteCellRange(w, cell);
			w.Write(link.StreamVersion);
			w.Write(2);
			// Bit 0: a moniker; 1: an absolute link; 3: a text mark; 4: a description.
			w.Write((isBookmark ? 0x08 : 0x03) | (hasDescription ? 0x10 : 0));
			if (hasDescription)
				WriteHyperlinkString(w, link._Description);
			if (isBookmark)
				WriteHyperlinkString(w, link._Link);
			else
			{
				// A URL moniker: its byte count and the URL, each with a terminating zero.
				w.Write(link.MonikerGuid);
				w.Write((link._Link.Length + 1) * 2);
				w.Write(Encoding.Unicode.GetBytes(link._Link + "\0"));
			}
			WriteRecord(RecordID.HLINK, data.ToArray());

			if (link._Tooltip == null)
				return;
			data.SetLength(0);
			w.Write((short)RecordID.HLINKTOOLTIP);
			WriteCellRange(w, cell);
			w.Write(Encoding.Unicode.GetBytes(link._Tooltip + "\0"));
			WriteRecord(RecordID.HLINKTOOLTIP, data.ToArray());
		}

		/// <summary>
		/// A cell as a range: first and last row, first and last column.
		/// </summary>
		static void WriteCellRange(BinaryWriter w, BasicExcelCell cell)
		{
			w.Write((ushort)cell.CellIndex.RowIndex);
			w.Write((ushort)cell.CellIndex.RowIndex);
			w.Write((ushort)cell.CellIndex.ColumnIndex);
			w.Write((ushort)cell.CellIndex.ColumnIndex);
		}

		/// <summary>
		/// A hyperlink string: its character count with the terminating zero, and the UTF-16
		/// characters with the zero.
		/// </summary>
		static void WriteHyperlinkString(BinaryWriter w, string text)
		{
			w.Write(text.Length + 1);
			w.Write(Encoding.Unicode.GetBytes(text + "\0"));
		}

		/// <summary>
		/// Writes the calculation and print settings that open a worksheet substream: automatic
		/// calculation, 100 iterations at most with iteration off, delta 0.001, A1 references,
		/// recalculation before saving, no row and column headings or grid lines printed, no
		/// outline gutters, rows 12.75 points high and the sheet options (WSBOOL) of a new sheet.
		/// </summary>
		void WriteSheetSettings()
		{
			WriteRecord(RecordID.CALCMODE, BitConverter.GetBytes((short)1));
			WriteRecord(RecordID.CALCCOUNT, BitConverter.GetBytes((short)100));
			WriteRecord(RecordID.REFMODE, BitConverter.GetBytes((short)1));
			WriteRecord(RecordID.ITERATION, BitConverter.GetBytes((short)0));
			WriteRecord(RecordID.DELTA, BitConverter.GetBytes(0.001));
			WriteRecord(RecordID.SAVERECALC, BitConverter.GetBytes((short)1));
			WriteRecord(RecordID.PRINTHEADERS, BitConverter.GetBytes((short)0));
			WriteRecord(RecordID.PRINTGRIDLINES, BitConverter.GetBytes((short)0));
			WriteRecord(RecordID.GRIDSET, BitConverter.GetBytes((short)1));
			WriteRecord(RecordID.GUTS, new byte[8]);
			WriteRecord(RecordID.DEFAULTROWHEIGHT, BitConverter.GetBytes(0x00FF0000));
			WriteRecord(RecordID.WSBOOL, BitConverter.GetBytes((short)0x04C1));
		}

		/// <summary>
		/// Copies the DEFCOLWIDTH and COLINFO records: DEFCOLWIDTH with the sheet's default width
		/// (pixels, 8 to a character, as the reader sets it), each COLINFO's XF index as it is written.
		/// </summary>
		void WriteColumns(ExcelWorksheet sheet)
		{
			byte[] data = sheet.ColumnWidths.GetStream().ToArray();
			for (int offset = 0; offset + 4 <= data.Length; offset += 4 + BitConverter.ToUInt16(data, offset + 2))
			{
				if (BitConverter.ToInt16(data, offset) == (short)RecordID.DEFCOLWIDT)
				{
					data[offset + 4] = (byte)(sheet.DefaultColumnWidth / 8);
					data[offset + 5] = (byte)(sheet.DefaultColumnWidth / 8 >> 8);
				}
				else if (BitConverter.ToInt16(data, offset) == (short)RecordID.COLINFO)
				{
					int xf = BitConverter.ToUInt16(data, offset + 10);
					xf = xf < xfMap.Length ? xfMap[xf] : xfMap[DefaultCellXF];
					data[offset + 10] = (byte)xf;
					data[offset + 11] = (byte)(xf >> 8);
				}
			}
			writer.Write(data);
		}

		/// <summary>
		/// Writes a cell's record: FORMULA (with a STRING record after a string result), NUMBER,
		/// BOOLERR, LABELSST or BLANK.
		/// </summary>
		void WriteCell(BasicExcelCell cell)
		{
			int row = cell.CellIndex.RowIndex, column = cell.CellIndex.ColumnIndex, xf = CellXF(cell);
			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			w.Write((ushort)row);
			w.Write((ushort)column);
			w.Write((ushort)xf);

			if (cell.IsFormula)
			{
				object result = cell._Value;
				string text = Label(result);
				bool isError = text != null && BOOLERR.ErrorCode(text) >= 0;
				byte[] rpn = FormulaParser.RemoveNegativeIndex(cell._RPN);
				if (result is bool || isError || text != null)
				{
					w.Write((byte)(result is bool ? 1 : isError ? 2 : text.Length == 0 ? 3 : 0));
					w.Write((byte)0);
					w.Write((byte)(result is bool ? ((bool)result ? 1 : 0) : isError ? BOOLERR.ErrorCode(text) : 0));
					w.Write((byte)0);
					w.Write((short)0);
					w.Write((ushort)0xFFFF);
				}
				else
					w.Write(ToNumber(result));
				w.Write((short)0);
				w.Write(0);
				w.Write((ushort)rpn.Length);
				w.Write(rpn);
				WriteRecord(RecordID.FORMULA, data.ToArray());
				if (text != null && text.Length > 0 && !isError)
				{
					data.SetLength(0);
					WriteString(w, text, false);
					WriteRecord(RecordID.STRING, data.ToArray());
				}
				return;
			}

			object value = cell.Value;
			string label = Label(value);
			if (value is bool || IsError(cell))
			{
				w.Write((byte)(value is bool ? ((bool)value ? 1 : 0) : BOOLERR.ErrorCode(label)));
				w.Write((byte)(value is bool ? 0 : 1));
				WriteRecord(RecordID.BOOLERR, data.ToArray());
			}
			else if (IsEmpty(value) || label != null && label.Length == 0)
				WriteRecord(RecordID.BLANK, data.ToArray());
			else if (label != null)
			{
				w.Write(sharedIndex[label]);
				WriteRecord(RecordID.LABELSST, data.ToArray());
			}
			else
			{
				w.Write(ToNumber(value));
				WriteRecord(RecordID.NUMBER, data.ToArray());
			}
		}

		static bool IsEmpty(object value)
		{
			return value == null || value is DBNull;
		}

		/// <summary>
		/// The text a value is written as: a string, or the text of a value that is neither a
		/// number, a date nor a bool; null for those.
		/// </summary>
		static string Label(object value)
		{
			if (value is string)
				return (string)value;
			return value is char || !IsEmpty(value) && !(value is IConvertible) ? value.ToString() : null;
		}

		/// <summary>
		/// True for an error value: a BOOLERR cell holding an error's text.
		/// </summary>
		static bool IsError(BasicExcelCell cell)
		{
			string text = cell.Value as string;
			return cell.CellType == TypeOfCells.BoolErr && text != null && BOOLERR.ErrorCode(text) >= 0;
		}

		/// <summary>
		/// A number value as a double; a date as its serial number.
		/// </summary>
		double ToNumber(object value)
		{
			if (value is DateTime)
				return ((DateTime)value).ToOADate() - (workbook.DMode.Is1904 ? 1462 : 0);
			return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
		}

		#endregion
	}

	/// <summary>
	/// Writes a named cell style as its STYLE record.
	/// </summary>
	internal partial class DefinedStyle
	{
		/// <summary>
		/// Writes the STYLE record, its style XF as the writer writes it.
		/// </summary>
		internal void WriteTo(WorkbookWriter writer)
		{
			writer.WriteStyle(this);
		}
	}
}
