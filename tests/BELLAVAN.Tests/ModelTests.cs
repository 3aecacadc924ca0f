/*
 * Tests the workbook model: each test builds a workbook or reads one from a file or stream,
 * changes sheets, cells, styles, pictures, merged ranges or column widths, and checks the result,
 * often after a round trip through DataTable, DataSet, CSV or XLSX. The constructor calls
 * Licence.Verified before each test, which runs the static constructor of Licence that sets
 * Serial.Verified, the flag a new ExcelWorkbook needs. Data files are looked up in a Data folder
 * under the directory the tests run from.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using BELLAVAN.Spreadsheet;
using Xunit;

namespace BELLAVAN.Tests
{
	/// <summary>
	/// The workbook model: sheets, cells, styles, merged ranges, DataTable and DataSet, CSV.
	/// </summary>
	public class ModelTests
	{
		public ModelTests()
		{
			// xUnit makes a new instance for each test, so the licence flag is set before any
			// workbook is made.
			Licence.Verified();
		}

		static string DataPath(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
		}

		static string[] CsvLines(ExcelWorkbook workbook)
		{
			// Decodes with the same encoding the options hold and drops a leading U+FEFF, which an
			// encoding with a byte order mark puts first.
			string text = workbook.Options.CsvCharacterEncoding.GetString(workbook.WriteCSV().ToArray()).TrimStart('\uFEFF');
			// Empty entries are kept, so a CSV ending in CRLF gives a last empty string, as the
			// page export test checks.
			return text.Split(new[] { "\r\n" }, StringSplitOptions.None);
		}

		#region Jobs

		[Fact]
		public void NewWorkbookSheetsAndCells()
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			Assert.Equal(5, workbook.Fonts.Count);
			Assert.Equal("Arial", workbook.Fonts[0].Name);
			Assert.Equal(200, workbook.Fonts[0].Height);
			// Of the 21 default XF records, index 0 is a style XF and index 15 is a cell XF.
			Assert.Equal(21, workbook.XfTable.Count);
			Assert.True(workbook.XfTable[0].IsStyle);
			Assert.False(workbook.XfTable[15].IsStyle);
			Assert.Equal(6, workbook.Styles.Count);
			Assert.Equal("#,##0.00", workbook.Formats[4].FormatString);

			ExcelWorksheet first = workbook.Worksheets.Add("First");
			ExcelWorksheet second = workbook.Worksheets.Add("Second");
			Assert.Equal(2, workbook.Worksheets.Count);
			// The lookup by name ignores case: "second" finds the sheet added as "Second".
			Assert.Same(second, workbook.Worksheets["second"]);
			Assert.Same(first, workbook.Worksheets[0]);
			Assert.Equal(new[] { "First", "Second" }, workbook.Worksheets.Names);
			Assert.Equal(1, workbook.Worksheets.GetIndex("Second"));
			Assert.Equal(1, second.WorksheetNumber);

			// Cells take an A1 name or a zero-based [row, column]: "B3" is row 2, column 1, and
			// "$B$3" reaches the same cell.
			second.Cells["B3"].Value = 2.5;
			Assert.Same(second.Cells[2, 1], second.Cells["$B$3"]);
			Assert.Equal(2.5, second.Cells[2, 1].Value);
			// Reading AA10 gives null but still creates row 9, which is why GetRows lists rows 2
			// and 9.
			Assert.Null(second.Cells["AA10"].Value);
			// GetSimpleIndex gives the zero-based column 26 for AA, while ColumnIndexToName takes
			// 27 for AA, a one-based index.
			Assert.Equal(26, ExcelCellCollection.GetSimpleIndex("AA10", 1).ColumnIndex);
			Assert.Equal("AA", ExcelColumn.ColumnIndexToName(27));
			Assert.Equal(new[] { 2, 9 }, Array.ConvertAll(second.Rows.GetRows(), r => r.RowIndex));
		}

		[Fact]
		public void DataTableRoundTrip()
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			ExcelWorksheet sheet = workbook.Worksheets.Add("People");
			DataTable table = new DataTable();
			table.Columns.Add("Name");
			table.Columns.Add("Age", typeof(int));
			table.Columns.Add("Member", typeof(bool));
			table.Columns.Add("Born", typeof(DateTime));
			table.Rows.Add("Ann", 31, true, new DateTime(1990, 1, 2));
			table.Rows.Add(DBNull.Value, 7, false, DBNull.Value);
			// The column names go to row 0 and data from row 1; the int 31 is stored as 31.0, the
			// DateTime as a string, and a DBNull leaves no cell at all.
			sheet.ReadFromDataTable(table);

			Assert.Equal("Age", sheet.Cells[0, 1].Value);
			Assert.Equal(31.0, sheet.Cells[1, 1].Value);
			Assert.Equal(true, sheet.Cells[1, 2].Value);
			Assert.IsType<string>(sheet.Cells[1, 3].Value);
			Assert.False(sheet.Rows[2].Contains(0));

			// The table takes the sheet's name and its column names from row 0; a missing cell
			// comes back as DBNull and the date as the same string.
			DataTable back = sheet.WriteToDataTable();
			Assert.Equal("People", back.TableName);
			Assert.Equal(new[] { "Name", "Age", "Member", "Born" }, new[] { back.Columns[0].ColumnName,
				back.Columns[1].ColumnName, back.Columns[2].ColumnName, back.Columns[3].ColumnName });
			Assert.Equal(2, back.Rows.Count);
			Assert.Equal(new object[] { "Ann", 31.0, true, sheet.Cells[1, 3].Value }, back.Rows[0].ItemArray);
			Assert.Equal(new object[] { DBNull.Value, 7.0, false, DBNull.Value }, back.Rows[1].ItemArray);
		}

		[Fact]
		public void DataSetRoundTrip()
		{
			DataSet set = new DataSet();
			DataTable one = set.Tables.Add("One");
			one.Columns.Add("A", typeof(double));
			one.Rows.Add(1.5);
			DataTable two = set.Tables.Add("Two");
			two.Columns.Add("B");
			two.Rows.Add("x");
			ExcelWorkbook workbook = new ExcelWorkbook();
			// Each table becomes a sheet in the set's order, and WriteToDataSet names each table
			// after its sheet.
			workbook.ReadFromDataSet(set);

			DataSet back = workbook.WriteToDataSet();
			Assert.Equal(2, back.Tables.Count);
			Assert.Equal("Two", back.Tables[1].TableName);
			Assert.Equal(1.5, back.Tables["One"].Rows[0]["A"]);
			Assert.Equal("x", back.Tables["Two"].Rows[0]["B"]);
		}

		[Fact]
		public void ReadCsvWithQuotedFields()
		{
			// A quoted field keeps its delimiters and line breaks; a field with a line break gets
			// WrapText, a number text becomes a double, and an empty field leaves a blank cell.
			ExcelWorkbook workbook = ExcelWorkbook.ReadCSV(DataPath("CsvQuoted.csv"), ';', Encoding.ASCII);
			ExcelWorksheet sheet = workbook.Worksheets[0];
			Assert.Equal("Smith; John", sheet.Cells[1, 0].Value);
			Assert.Equal("first line\nsecond line", sheet.Cells[1, 1].Value);
			Assert.True(sheet.Cells[1, 1].CellXF.WrapText);
			Assert.False(sheet.Cells[1, 0].CellXF.WrapText);
			Assert.Equal(12.0, sheet.Cells[1, 2].Value);
			Assert.Equal("last; field", sheet.Cells[1, 3].Value);
			Assert.Equal("quoted", sheet.Cells[2, 3].Value);
			Assert.Equal(TypeOfCells.Blank, sheet.Cells[2, 1].CellType);

			// An unclosed quote runs to the end of the input, so the field reads "open\nend".
			sheet = ExcelWorkbook.ReadCSV(new MemoryStream(Encoding.ASCII.GetBytes("a;\"open\nend")), ';', Encoding.ASCII).Worksheets[0];
			Assert.Equal("open\nend", sheet.Cells[0, 1].Value);
		}

		[Fact]
		public void PicturesShareAnEqualStoredImageAndKeepTheirImagesAfterARemove()
		{
			ExcelPictureCollection pictures = new ExcelWorkbook().Worksheets.Add("S").ExcelPictureList;
			string red = Path.GetTempFileName(), blue = Path.GetTempFileName();
			try
			{
				using (Bitmap bitmap = new Bitmap(4, 3))
				{
					bitmap.SetPixel(0, 0, Color.Red);
					// Changing one pixel between the two saves makes the red and blue PNG files
					// differ.
					bitmap.Save(red, System.Drawing.Imaging.ImageFormat.Png);
					bitmap.SetPixel(0, 0, Color.Blue);
					bitmap.Save(blue, System.Drawing.Imaging.ImageFormat.Png);
				}
				pictures.Add(red);
				pictures.Add(blue);
				pictures.Add(red);
				pictures[0].Image = Image.FromFile(blue);
				// Red is stored as image 0 and blue as image 1, and the third picture reuses image
				// 0; giving picture 0 the blue image makes it share image 1, so the indexes read
				// 1, 1, 0.
				Assert.Equal(new[] { 1, 1, 0 }, new[] { pictures[0]._ImageIndex, pictures[1]._ImageIndex, pictures[2]._ImageIndex });

				pictures.RemoveAt(2);
				// Removing the last user of image 0 drops that image and renumbers blue from 1 to
				// 0 in both remaining pictures.
				Assert.Equal(new[] { 0, 0 }, new[] { pictures[0]._ImageIndex, pictures[1]._ImageIndex });
			}
			finally
			{
				File.Delete(red);
				File.Delete(blue);
			}
		}

		[Fact]
		public void WriteCsvReadBackByReadCsv()
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			workbook.Worksheets.Add("Hidden").Cells[0, 0].Value = "not written";
			ExcelWorksheet sheet = workbook.Worksheets.Add("Data");
			// Only the active sheet is written, so the "Hidden" sheet's text is not in the CSV.
			workbook.Options.ActiveWorksheet = 1;
			workbook.Options.CsvDelimiter = ',';
			workbook.Options.CsvCharacterEncoding = Encoding.UTF8;
			sheet.Cells[0, 0].Value = "a,b";
			sheet.Cells[0, 1].Value = "two\r\nlines";
			sheet.Cells[0, 2].Value = 3.0;
			sheet.Cells[2, 1].Value = "say \"hi\"";

			ExcelWorkbook back = ExcelWorkbook.ReadCSV(workbook.WriteCSV(), ',', Encoding.UTF8);
			ExcelWorksheet read = back.Worksheets[0];
			Assert.Equal("a,b", read.Cells[0, 0].Value);
			// The CRLF inside the field reads back as a single \n, and the empty row 1 reads back
			// blank.
			Assert.Equal("two\nlines", read.Cells[0, 1].Value);
			Assert.Equal(3.0, read.Cells[0, 2].Value);
			Assert.Equal(TypeOfCells.Blank, read.Cells[1, 0].CellType);
			Assert.Equal("say hi", read.Cells[2, 1].Value);
		}

		[Fact]
		public void PageCsvExportHoldsHeaderAndSixRows()
		{
			DataTable table = Licence.PageTable();
			table.Rows.Add("6", "Ann", "Lee", "F", "01.02.1990", "Nurse");

			ExcelWorkbook excel = new ExcelWorkbook();
			ExcelWorksheet worksheet = excel.Worksheets.Add("Employees");
			worksheet.ReadFromDataTable(table);
			// No delimiter is set here, so the default ';' separates the fields.
			string[] lines = CsvLines(excel);

			// A header, six data rows and the empty string after the last CRLF give eight lines.
			Assert.Equal(8, lines.Length);
			Assert.Equal("N;First Name;Last Name;Sex;Birth Date;Occupation", lines[0]);
			Assert.Equal("1;Rodney;Johnson;M;06.07.1964;Adult literacy teacher", lines[1]);
			Assert.Equal("6;Ann;Lee;F;01.02.1990;Nurse", lines[6]);
			Assert.Equal("", lines[7]);
		}

		[Fact]
		public void NamedRangeValueIsItsTopLeftCellInTheSheet()
		{
			ExcelWorkbook workbook = ExcelWorkbook.ReadXLSX(DataPath("book.xlsx"));
			// GetCellByName returns the top-left cell B2 of the named range, and a value set on it
			// lands in that sheet cell.
			ExcelCell prices = workbook.GetCellByName("Prices");     // Data!B2:B3
			Assert.Equal(1.5, prices.Value);

			prices.Value = 7.25;
			Assert.Equal(7.25, workbook.Worksheets[0].Cells["B2"].Value);
		}

		[Fact]
		public void PublicBorderOfMergedRangeIsReadBackFromXlsx()
		{
			// The route a caller outside the library takes: public Style, ExcelCellStyle and Borders.
			Assert.True(typeof(ExcelCellStyle).IsPublic);
			Assert.NotNull(typeof(BasicExcelCell).GetProperty("Style"));
			Assert.NotNull(typeof(ExcelCellStyle).GetField("Borders"));

			ExcelWorkbook workbook = new ExcelWorkbook();
			ExcelWorksheet sheet = workbook.Worksheets.Add("S");
			sheet.Cells["B2:C3"].IsMerged = true;
			sheet.Cells[1, 1].Style.Borders.BottomLineStyle = TypeOfBorderLine.Thick;
			sheet.Cells[1, 1].Style.Borders.BottomLineColor = Color.FromArgb(255, 255, 0, 0);

			// The bottom border set on the top-left cell B2 comes back after XLSX on the range's
			// bottom row, B3 and C3, and not on B2.
			ExcelWorksheet read = ExcelWorkbook.ReadXLSX(workbook.WriteXLSX()).Worksheets[0];
			foreach (BasicExcelCell cell in new[] { read.Cells["B3"], read.Cells["C3"] })
			{
				Assert.Equal((byte)TypeOfBorderLine.Thick, cell.CellXF.BottomLineStyle);
				Assert.Equal(Color.FromArgb(255, 255, 0, 0), cell.CellXF.BottomLineColor);
			}
			Assert.Equal((byte)TypeOfBorderLine.None, read.Cells["B2"].CellXF.BottomLineStyle);
		}

		[Fact]
		public void ColumnWidthsMoveWithRemovedAndInsertedColumns()
		{
			ColumnDescriptorCollection widths = new ExcelWorkbook().Worksheets.Add("S").ColumnWidths;
			widths.SetColumnWidth(2, 14);
			widths.SetColumnWidth(3, 21);
			widths.SetColumnWidth(5, 35);
			widths.SetColumnWidth(7, 49);
			// Removing column 2 drops its width and moves each later column one to the left: 3 to
			// 2, 5 to 4 and 7 to 6.
			widths.RemoveColumnInfo(2);
			Assert.Equal(new[] { 21, 35, 49 }, new[] { widths.GetColumnWidth(2), widths.GetColumnWidth(4), widths.GetColumnWidth(6) });
			Assert.Equal(3, widths.Count);

			// Inserting at 3 moves the columns from 3 on one to the right: 4 to 5 and 6 to 7; the
			// new descriptor's 256 reads back as width 7.
			widths.InsertColumnDescriptor(3, new ColumnDescriptor(3, 256, 0, null));
			Assert.Equal(new[] { 21, 7, 35, 49 }, new[] { widths.GetColumnWidth(2), widths.GetColumnWidth(3), widths.GetColumnWidth(5), widths.GetColumnWidth(7) });
			Assert.Equal(new[] { 2, 3, 5, 7 }, new[] { widths.Values[0].ColumnIndex, widths.Values[1].ColumnIndex, widths.Values[2].ColumnIndex, widths.Values[3].ColumnIndex });
		}

		[Fact]
		public void EmptyFooterRecordIsNoFooter()
		{
			// The four bytes are a record id and a zero length, so the footer has no text and
			// IsFooter is false.
			ExcelFooter footer = new ExcelFooter(new GenericBiff(new MemoryStream(new byte[] { 0x15, 0, 0, 0 })));
			Assert.False(footer.IsFooter);
		}

		#endregion

		#region Rules

		[Fact]
		public void ReadCsvOfMissingOrEmptyFileIsArgumentException()
		{
			Assert.Throws<ArgumentException>(() => ExcelWorkbook.ReadCSV(DataPath("NoSuchFile.csv")));
			// A missing file and an empty file both give ArgumentException; only the empty one is
			// checked for the word "empty".
			ArgumentException error = Assert.Throws<ArgumentException>(() => ExcelWorkbook.ReadCSV(DataPath("CsvEmpty.csv")));
			Assert.Contains("empty", error.Message);
		}

		[Fact]
		public void StyleChangeKeepsOtherCellsOfTheSameXF()
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			ExcelWorksheet sheet = workbook.Worksheets.Add("S");
			BasicExcelCell a = sheet.Cells[0, 0], b = sheet.Cells[0, 1];
			// New cells start out sharing the same default XF object.
			Assert.Same(a.CellXF, b.CellXF);

			a.Style.WrapText = true;
			a.Style.Font._Underline = TypeOfUnderline.Single;
			a.Style.Borders.TopLineStyle = TypeOfBorderLine.Thin;

			// A style change gives the changed cell its own XF, registered in XfTable at its
			// Index, while the other cell keeps the old one unchanged.
			Assert.NotSame(a.CellXF, b.CellXF);
			Assert.Same(a.CellXF, workbook.XfTable[a.CellXF.Index]);
			Assert.True(a.CellXF.WrapText);
			Assert.Equal((byte)TypeOfBorderLine.Thin, a.CellXF.TopLineStyle);
			Assert.False(b.CellXF.WrapText);
			Assert.Equal(TypeOfUnderline.None, b.CellXF.Font._Underline);
			Assert.Equal(TypeOfBorderLine.None, b.Style.Borders.TopLineStyle);
			// Borders of an unchanged style are never null and do not equal null.
			Assert.True(b.Style.Borders != null);
			Assert.False(b.Style.Borders.Equals(null));
		}

		[Fact]
		public void MergedRangeBordersSetOnlyTheLeftEdge()
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			ExcelWorksheet sheet = workbook.Worksheets.Add("S");
			sheet.Cells["A1:B3"].IsMerged = true;
			Assert.True(sheet.Cells[2, 1].IsMerged);
			Assert.Single(sheet.MergedRanges);

			// B2 sits in the right column of A1:B3, yet its left border goes to the range's left
			// edge, column A, in all three rows, and column B gets neither a left nor a right
			// border.
			sheet.Cells[1, 1].Style.Borders.LeftLineStyle = TypeOfBorderLine.Thick;

			for (int r = 0; r < 3; r++)
			{
				Assert.Equal(TypeOfBorderLine.Thick, sheet.Cells[r, 0].Style.Borders.LeftLineStyle);
				Assert.Equal((byte)TypeOfBorderLine.Thick, sheet.Cells[r, 0].CellXF.LeftLineStyle);
				Assert.Equal(TypeOfBorderLine.None, sheet.Cells[r, 1].Style.Borders.LeftLineStyle);
				Assert.Equal(TypeOfBorderLine.None, sheet.Cells[r, 1].Style.Borders.RightLineStyle);
			}
			Assert.False(sheet.Cells[3, 0].IsMerged);
		}

		[Fact]
		public void MergedRangeOnTopLeftCellHoldsForTheWholeRange()
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			ExcelWorksheet sheet = workbook.Worksheets.Add("S");
			// The range covers B2:D3, as the unmerge below shows; setting it on the top-left cell
			// B2 makes D3 report the same object.
			MergedCellRange range = new MergedCellRange(1, 1, 2, 3);
			sheet.Rows[1][1].MergedCells = range;
			Assert.Same(range, sheet.Cells["D3"].MergedCells);

			// Unmerging the whole range clears each cell's flag and removes the range from
			// MergedRanges.
			sheet.Cells["B2:D3"].IsMerged = false;
			Assert.False(sheet.Cells["D3"].IsMerged);
			Assert.Empty(sheet.MergedRanges);
		}

		#endregion
	}
}
