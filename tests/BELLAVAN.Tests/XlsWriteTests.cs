using System;
using System.Data;
using System.IO;
using System.Text;
using BELLAVAN.Spreadsheet;
using Xunit;
using Directory = BELLAVAN.Spreadsheet.Directory;

namespace BELLAVAN.Tests
{
	/// <summary>
	/// The compound file (read and written) and ExcelWorkbook.WriteXLS.
	/// </summary>
	public class XlsWriteTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so this runs before every test in the class.
		/// </summary>
		public XlsWriteTests()
		{
			Licence.Verified();
		}

		static string DataPath(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
		}

		/// <summary>
		/// A fixed seed gives the same bytes on every run, so a failing length or offset shows up
		/// the same way each time.
		/// </summary>
		static MemoryStream Bytes(int length, int seed)
		{
			byte[] data = new byte[length];
			new Random(seed).NextBytes(data);
			return new MemoryStream(data);
		}

		#region Compound file

		[Fact]
		public void CompoundFileFromLibreOfficeGivesItsStreamsFromTheMiniStream()
		{
			// The workbook stream is under 4096 bytes, the compound file mini stream cutoff, so it
			// has to come through the mini FAT and not the regular FAT.
			CompoundFile file = new CompoundFile(File.OpenRead(DataPath("CfbLibreOffice.xls")));
			Assert.NotNull(file.MiniFAT);
			MemoryStream workbook = file.FindStream("Workbook");
			Assert.True(workbook.Length < 4096);
			BinaryReader reader = new BinaryReader(workbook);
			Assert.Equal(0x0809, reader.ReadUInt16());      // BOF
			// A BIFF record is a type word then a length word: BOF carries 16 data bytes, and the
			// first of them is the BIFF version.
			Assert.Equal(16, reader.ReadUInt16());
			Assert.Equal(0x0600, reader.ReadUInt16());      // BIFF8
			Assert.NotNull(file.FindStream("\u0005SummaryInformation"));
			// An absent stream name throws IOException; it does not return null.
			Assert.Throws<IOException>(() => file.FindStream("Book"));
		}

		[Fact]
		public void StreamsAndDirectoryTreeRoundTripThroughCompoundFile()
		{
			// Names of mixed length and case exercise the directory's sort order.
			string[] names = { "Workbook", "B", "Ab", "aa", "Zeta", "Long stream name", "C" };
			MemoryStream[] streams = new MemoryStream[names.Length];
			for (int i = 0; i < names.Length; i++)
				streams[i] = Bytes(i == 0 ? 70000 : 100 * i, i);
			byte[][] expected = Array.ConvertAll(streams, s => s.ToArray());

			MemoryStream saved = new CompoundFile().Save(streams, names);
			// The header and every sector are 512 bytes, so the saved file is a whole number of
			// sectors.
			Assert.Equal(0, saved.Length % 512);
			// The reader gets a new stream built from the bytes, starting at position 0.
			CompoundFile file = new CompoundFile(new MemoryStream(saved.ToArray()));

			for (int i = 0; i < names.Length; i++)
			{
				byte[] data = file.FindStream(names[i]).ToArray();
				// Short streams are padded to 4096 bytes to keep them out of the mini stream.
				Assert.Equal(Math.Max(4096, expected[i].Length), data.Length);
				// Only the first expected.Length bytes are compared; the padding after them is not
				// checked.
				Assert.Equal(expected[i], new ArraySegment<byte>(data, 0, expected[i].Length));
			}
			// Every saved stream is a direct member of the root storage.
			Assert.Equal(names.Length, file.Directory.RootStorage.Members.Count);
		}

		[Fact]
		public void DirectoryTreeIsARedBlackTreeInNameOrder()
		{
			string[] names = { "Workbook", "B", "Ab", "aa", "Zeta", "Long stream name", "C", "d" };
			Directory directory = new Directory();
			foreach (string name in names)
				directory.AddDirectoryEntry(name);
			// The IDs, colours and child links are read only after this call.
			directory.SaveStreamData();

			// Member IDs stay within 1 to names.Length, because ID 0 is the root storage's.
			DirectoryEntry[] byId = new DirectoryEntry[names.Length + 1];
			foreach (DirectoryEntry entry in directory.RootStorage.Members.Values)
				byId[entry.ID] = entry;
			System.Collections.Generic.List<string> order = new System.Collections.Generic.List<string>();
			// -1 means no leaf has been reached yet. The first path to a leaf sets the black
			// height that every other path must match.
			int blackHeight = -1;
			Walk(byId, directory.RootStorage.MembersTreeNodeDID, 0, order, ref blackHeight);
			// Shorter names first, then by upper-case name; aa and Ab compare as AA < AB.
			Assert.Equal(new[] { "B", "C", "d", "aa", "Ab", "Zeta", "Workbook", "Long stream name" }, order);
			// NodeColor 1 is black and 0 is red, and a red-black tree's root is black.
			Assert.Equal(1, byId[directory.RootStorage.MembersTreeNodeDID].NodeColor);
		}

		/// <summary>
		/// In-order walk that checks no red node has a red child and every path has as many black nodes.
		/// </summary>
		static void Walk(DirectoryEntry[] byId, int id, int blacks, System.Collections.Generic.List<string> order, ref int blackHeight)
		{
			// A negative ID is an absent child and ends a path.
			if (id < 0)
			{
				if (blackHeight < 0)
					blackHeight = blacks;
				Assert.Equal(blackHeight, blacks);
				return;
			}
			DirectoryEntry node = byId[id];
			// A red node (0) may not have a red child.
			foreach (int child in new[] { node.LeftChildDID, node.RightChildDID })
				Assert.False(node.NodeColor == 0 && child >= 0 && byId[child].NodeColor == 0);
			// A black node adds 1 to the count and a red node adds 0.
			Walk(byId, node.LeftChildDID, blacks + node.NodeColor, order, ref blackHeight);
			order.Add(node.Name);
			Walk(byId, node.RightChildDID, blacks + node.NodeColor, order, ref blackHeight);
		}

		[Fact]
		public void FatBeyond109SectorsIsReadThroughTheDifTable()
		{
			// Sectors 0-108 and 110 hold the FAT, 109 the DIF, 111 the directory, 112-119 a stream.
			int[] fat = new int[110 * 128];
			for (int i = 0; i < fat.Length; i++)
				fat[i] = i < 109 || i == 110 ? Sector.FATSECT : i == 109 ? Sector.DIFSECT : i > 112 && i < 120 ? i : Sector.FREESECT;
			// The directory takes one sector. The stream's chain ends at sector 119.
			fat[111] = fat[119] = Sector.ENDOFCHAIN;
			// 112 → 113 → … → 119: 4096 bytes is 8 sectors of 512.
			for (int i = 112; i < 119; i++)
				fat[i] = i + 1;
			XlsHeader header = new XlsHeader();
			// The header's sectFat holds only 109 IDs, so the 110th FAT sector is found through
			// the DIF at sector 109.
			header.numSectFat = 110;
			header.sectDirStart = 111;
			header.sectDifStart = 109;
			header.numSectDif = 1;
			for (int i = 0; i < 109; i++)
				header.sectFat[i] = i;

			// Sectors follow the header in number order, so whatever is appended next is sector 0.
			MemoryStream file = header.GetStream();
			file.Position = file.Length;
			BinaryWriter writer = new BinaryWriter(file);
			// Sectors 0-108 hold the first 109 × 128 = 13952 FAT entries.
			for (int i = 0; i < 109 * 128; i++)
				writer.Write(fat[i]);
			// Sector 109 is the DIF. Its first entry names FAT sector 110, then come 126 free
			// entries, then ENDOFCHAIN as the next-DIF link: 128 ints in all.
			writer.Write(110);
			for (int i = 1; i < 127; i++)
				writer.Write(Sector.FREESECT);
			writer.Write(Sector.ENDOFCHAIN);
			// Sector 110 holds the last 128 FAT entries, for sectors 13952 to 14079.
			for (int i = 109 * 128; i < fat.Length; i++)
				writer.Write(fat[i]);
			Directory directory = new Directory();
			DirectoryEntry entry = directory.AddDirectoryEntry("Workbook");
			// At 4096 bytes the stream is not below the mini stream cutoff, so it is read through
			// the regular FAT.
			entry.FirstSectorID = 112;
			entry.StreamLength = 4096;
			directory.SaveStreamData().WriteTo(file);
			byte[] stream = Bytes(4096, 7).ToArray();
			writer.Write(stream);
			writer.Flush();

			file.Position = 0;
			Assert.Equal(stream, new CompoundFile(file).FindStream("Workbook").ToArray());
		}

		[Fact]
		public void NonCompoundFileIsRefused()
		{
			// Random bytes lack the compound file signature.
			Assert.Throws<ExcelDataFormatException>(() => new CompoundFile(Bytes(2048, 3)));
		}

		#endregion

		#region WriteXLS

		static ExcelWorkbook RoundTrip(ExcelWorkbook workbook)
		{
			// The written bytes are copied, so the reader starts at position 0 and shares no
			// stream with the writer.
			return ExcelWorkbook.ReadXLS(new MemoryStream(workbook.WriteXLS().ToArray()));
		}

		[Fact]
		public void WriteXLSKeepsSheetsValuesStylesWidthsMergedRangesNamesProtectionHyperlinksAndHeader()
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			ExcelWorksheet first = workbook.Worksheets.Add("First");
			ExcelWorksheet second = workbook.Worksheets.Add("Second");
			first.Cells[0, 0].Value = 12.5;
			first.Cells[0, 1].Value = "text";
			first.Cells[0, 2].Value = true;
			first.Cells[0, 3].Value = "#DIV/0!";
			// A string value marked BoolErr is written as an error cell, and both its text and its
			// type come back.
			first.Cells[0, 3].CellType = TypeOfCells.BoolErr;
			first.Cells[1, 0].Style.WrapText = true;             // a blank cell with a style of its own
			BasicExcelCell sum = first.Cells[1, 1];
			sum._RPN = new byte[] { 0x1E, 2, 0, 0x1E, 3, 0, 0x03 };   // 2+3
			// The cached result is set by hand, and Value reads it back.
			sum._Value = 5.0;
			BasicExcelCell joined = first.Cells[1, 2];
			joined._RPN = new byte[] { 0x17, 2, 0, (byte)'a', (byte)'b' };
			joined._Value = "ab";
			first.Cells[0, 1].Style.Font.Bold = true;
			// Custom number formats use indexes from 164 up; the built-in formats sit below that.
			workbook.Formats.AddFormat(new Format(164, "0.000"));
			first.Cells[0, 0].Style.Xf.FormatIndex = 164;
			first.ColumnWidths.SetColumnWidth(1, 140);
			first.Cells["A3:B4"].IsMerged = true;
			second.Cells[2, 1].Value = "text";
			second.Cells[3, 0].Value = -7.0;
			second._ViewOptions.isHidden = true;
			// The hidden second sheet is also the active one; both settings must survive.
			workbook._Options.ActiveWorksheet = 1;
			BasicExcelCell crossSheet = second.Cells[0, 0];
			crossSheet._RPN = FormulaParser.StringToRPN("First!A1*2", second);
			crossSheet._Value = 25.0;
			// The arguments are row, column, sheet, so this is A1:B2 on sheet 0.
			workbook.defineCellNameList.Add(new CellName("Prices", new ExcelCellAddress(0, 0, 0), new ExcelCellAddress(1, 1, 0)));
			second.ProtectedSheet.IsProtected = true;
			second.ProtectedSheet.FormatCells = true;
			first.Cells[4, 0].Value = "Example site";
			// The cell's text is read back as the link's description.
			first.Cells[4, 0].Hyperlink.Link = "http://example.org/page";
			first.Cells[4, 0].Hyperlink.Tooltip = "Go there";
			// A link that is a sheet reference comes back as a BOOKMARK.
			first.Cells[4, 1].Hyperlink.Link = "Second!A1";
			first._Header.DefaultString = "Price list";

			ExcelWorkbook read = RoundTrip(workbook);

			Assert.Equal(new[] { "First", "Second" }, read.Worksheets.Names);
			ExcelWorksheet a = read.Worksheets[0], b = read.Worksheets[1];
			Assert.Equal(12.5, a.Cells[0, 0].Value);
			Assert.Equal("text", a.Cells[0, 1].Value);
			Assert.Equal(true, a.Cells[0, 2].Value);
			Assert.Equal("#DIV/0!", a.Cells[0, 3].Value);
			Assert.Equal(TypeOfCells.BoolErr, a.Cells[0, 3].CellType);
			Assert.Equal(TypeOfCells.Blank, a.Cells[1, 0].CellType);
			Assert.True(a.Cells[1, 0].CellXF.WrapText);
			Assert.Equal(5.0, a.Cells[1, 1].Value);
			Assert.Equal("ab", a.Cells[1, 2].Value);
			Assert.True(a.Cells[0, 1].CellXF.Font.Bold);
			Assert.False(a.Cells[0, 2].CellXF.Font.Bold);
			Assert.Equal("0.000", read.Formats[a.Cells[0, 0].CellXF.FormatIndex].FormatString);
			Assert.Equal(140, a.ColumnWidths.GetColumnWidth(1));
			Assert.Equal(64, a.DefaultColumnWidth);
			// A3:B4 is asked for through its bottom-right cell; the range is rows 2-3, columns
			// 0-1.
			MergedCellRange range = a.Cells[3, 1].MergedCells;
			Assert.Equal(new[] { 2, 0, 3, 1 }, new[] { range.FirstRow, range.FirstColumn, range.LastRow, range.LastColumn });
			Assert.Equal("text", b.Cells[2, 1].Value);
			Assert.Equal(-7.0, b.Cells[3, 0].Value);
			Assert.True(b._ViewOptions.isHidden);
			Assert.False(a._ViewOptions.isHidden);
			Assert.Equal(1, read._Options.ActiveWorksheet);

			// The sheet name comes back quoted even though it was parsed unquoted.
			Assert.Equal("'First'!A1*2", FormulaParser.RPNToString(b.Cells[0, 0]._RPN, read));
			Assert.Equal(25.0, b.Cells[0, 0].Value);
			CellName prices = read.defineCellNameList.GetCellName("Prices");
			Assert.Equal(new[] { 0, 0, 0, 1, 1 }, new[] { prices.worksheetInd, prices.topLeft.RowIndex,
				prices.topLeft.ColumnIndex, prices.bottomRight.RowIndex, prices.bottomRight.ColumnIndex });
			Assert.True(b.ProtectedSheet.IsProtected);
			Assert.True(b.ProtectedSheet.FormatCells);
			Assert.False(b.ProtectedSheet.Objects);
			Assert.False(a.ProtectedSheet.IsProtected);
			ExcelCellHyperlink url = a.Cells[4, 0].Hyperlink, bookmark = a.Cells[4, 1].Hyperlink;
			Assert.Equal(new[] { "http://example.org/page", "Example site", "Go there" }, new[] { url.Link, url.Description, url.Tooltip });
			Assert.Equal("Example site", a.Cells[4, 0].Value);
			Assert.Equal("Second!A1", bookmark.Link);
			Assert.Equal(TypeOfHyperlink.BOOKMARK, bookmark.TypeOfLink);
			Assert.Equal("Price list", a._Header.DefaultString);
		}

		[Fact]
		public void PageTableExportsAsXlsAndReadsBack()
		{
			DataTable table = Licence.PageTable();
			ExcelWorkbook excel = new ExcelWorkbook();
			excel.Worksheets.Add("Employees").ReadFromDataTable(table);

			ExcelWorksheet sheet = RoundTrip(excel).Worksheets["Employees"];

			for (int c = 0; c < table.Columns.Count; c++)
			{
				// Row 0 holds the column names, so data row r sits at row r + 1.
				Assert.Equal(table.Columns[c].ColumnName, sheet.Cells[0, c].Value);
				for (int r = 0; r < table.Rows.Count; r++)
					Assert.Equal(table.Rows[r][c], sheet.Cells[r + 1, c].Value);
			}
		}

		[Fact]
		public void SharedStringsPastOneRecordReadBackWhole()
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			ExcelWorksheet sheet = workbook.Worksheets.Add("Strings");
			// 600 strings of 20 characters fill several CONTINUE records; one of 9000 characters is
			// split inside its characters.
			for (int r = 0; r < 600; r++)
				sheet.Cells[r, 0].Value = "string number " + r.ToString("D6");
			string longText = new StringBuilder().Insert(0, "\u00e9long ", 2000).ToString().Substring(0, 9000);
			sheet.Cells[600, 0].Value = longText;
			// Repeating row 7's text after the long string checks the strings that come after the
			// split one.
			sheet.Cells[601, 0].Value = "string number 000007";

			ExcelWorksheet read = RoundTrip(workbook).Worksheets[0];

			for (int r = 0; r < 600; r++)
				Assert.Equal("string number " + r.ToString("D6"), read.Cells[r, 0].Value);
			Assert.Equal(longText, read.Cells[600, 0].Value);
			Assert.Equal("string number 000007", read.Cells[601, 0].Value);
		}

		#endregion
	}
}
