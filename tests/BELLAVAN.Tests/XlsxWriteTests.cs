/*
 * Builds workbooks in memory, writes them with WriteXLSX and reads them back with ReadXLSX to
 * check that values, formulas, styles, layout, pictures, links, headers, protection and names
 * survive. Some tests open the written package with Package, Extract and GetPart to inspect a
 * part's raw XML, or edit a part and save the package before reading it. xUnit builds a new
 * instance of the class for each test, so the constructor's Licence.Verified call runs before
 * every test.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using BELLAVAN.Packaging;
using BELLAVAN.Spreadsheet;
using Xunit;

namespace BELLAVAN.Tests
{
	/// <summary>
	/// ExcelWorkbook.WriteXLSX: what it writes, ReadXLSX reads back.
	/// </summary>
	public class XlsxWriteTests
	{
		public XlsxWriteTests()
		{
			Licence.Verified();
		}

		/// <summary>
		/// Writes and reads back in memory, passing WriteXLSX's result straight to ReadXLSX.
		/// </summary>
		static ExcelWorkbook RoundTrip(ExcelWorkbook workbook)
		{
			return ExcelWorkbook.ReadXLSX(workbook.WriteXLSX());
		}

		/// <summary>
		/// A part of the written package as an XML document.
		/// </summary>
		static XmlDocument WrittenPart(ExcelWorkbook workbook, string name)
		{
			// Each call writes the workbook afresh. The absolute part name, such as
			// "/xl/worksheets/sheet1.xml", is wrapped in a relative Uri, and the package is
			// extracted before GetPart is called.
			Package package = new Package(workbook.WriteXLSX());
			package.Extract();
			XmlDocument document = new XmlDocument();
			document.Load(new MemoryStream(package.GetPart(new Uri(name, UriKind.Relative)).PartData));
			return document;
		}

		[Fact]
		public void WorkbookWithStylesMergesProtectionPictureLinksAndHeaderIsReadBack()
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			ExcelWorksheet values = workbook.Worksheets.Add("Values");
			ExcelWorksheet second = workbook.Worksheets.Add("Second sheet");
			values.Cells[0, 0].Value = 12.5;
			values.Cells[0, 1].Value = "text";
			values.Cells[0, 2].Value = true;
			values.Cells[0, 3].Value = "#DIV/0!";
			// Marks the string as an error cell rather than text; the check below compares only
			// the string read back.
			values.Cells[0, 3].CellType = TypeOfCells.BoolErr;
			values.Cells[1, 0].RPN = FormulaParser.StringToRPN("A1*2", values);
			// Sets the cached result of A2 by hand: A1*2 gives 12.5 * 2 = 25.0, which the check
			// below expects.
			values.Cells[1, 0]._Value = 25.0;
			// No cached value is set for B2, yet the check below expects 37.5, which is 12.5 from
			// A1 plus 25 from A2.
			values.Cells[1, 1].RPN = FormulaParser.StringToRPN("SUM(A1,A2)", values);

			values.Cells[0, 1].Style.Font.Bold = true;
			// Fill and number format are set on the Xf of A1's own style, which the checks read
			// back as CellXF.
			XF filled = values.Cells[0, 0].Style.Xf;
			filled.FillPattern = TypeOfFillPattern.Solid;
			filled.FillForegroundColor = Color.FromArgb(255, 255, 255, 0);
			// The format is registered before index 164 is used. The check looks it up through the
			// read index, so only its format string has to match.
			workbook.Formats.AddFormat(new Format(164, "0.000"));
			filled.FormatIndex = 164;
			// A3 gets a two-colour gradient fill and a thick bottom border in the same style.
			XF gradient = values.Cells[2, 0].Style.Xf;
			gradient.FillPattern = TypeOfFillPattern.GradientHorizontalCenter;
			gradient.FillForegroundColor = Color.FromArgb(255, 0, 0, 255);
			gradient.FillBackgroundColor = Color.FromArgb(255, 255, 255, 255);
			values.Cells[2, 0].Style.Borders.BottomLineStyle = TypeOfBorderLine.Thick;
			// The check compares against the source's own GetColumnWidth(1), not 140, and also
			// requires column B to differ from column A.
			values.ColumnWidths.SetColumnWidth(1, 140);
			// A4:B5 is rows 3–4 and columns 0–1 counted from zero, the {3, 0, 4, 1} the check
			// expects.
			values.Cells["A4:B5"].IsMerged = true;
			values.Cells[5, 0].Hyperlink.Link = "https://example.org/page";
			values.Cells[5, 0].Hyperlink.Description = "Example site";
			values.Cells[5, 0].Hyperlink.Tooltip = "Opens the page";
			// An in-workbook link whose sheet name is quoted because it contains a space.
			values.Cells[6, 0].Hyperlink.Link = "'Second sheet'!A1";
			values.Cells[6, 0].Hyperlink.Description = "To the second sheet";
			// &C and &L are header and footer section codes. IsDifferentFirst below makes the
			// first-page string a separate value that must also come back.
			values._Header.DefaultString = "&CPrice list";
			values._Header.FirstPageString = "&CFirst page";
			values._Header.IsDifferentFirst = true;
			values._Footer.DefaultString = "&LFooter left";

			second.Cells[0, 0].Value = "on the second sheet";
			second.ProtectedSheet.IsProtected = true;
			second.ViewOptions.isHidden = true;
			// The check below expects worksheet index 1, rows 0–2 and columns 0–1 back for this
			// name.
			workbook.defineCellNameList.Add(new CellName("Total",
				new ExcelCellAddress(0, 0, 1), new ExcelCellAddress(2, 1, 1)));

			// ExcelPictureList.Add takes a file path, so the image goes through a temporary file
			// that the finally block deletes.
			string imageFile = Path.GetTempFileName();
			try
			{
				using (Bitmap bitmap = new Bitmap(4, 3))
					bitmap.Save(imageFile, System.Drawing.Imaging.ImageFormat.Png);
				values.ExcelPictureList.Add(imageFile);
				// The check expects From row 5, column 1 and To row 7, column 3, with EditAs
				// "twoCell".
				values.ExcelPictureList[0].SetPosition(5, 1, 7, 3);
				// The ampersand and angle brackets test that the descriptor's text survives XML
				// escaping.
				values.ExcelPictureList[0].Descriptor = "Logo & <mark>";

				ExcelWorkbook read = RoundTrip(workbook);

				Assert.Equal(new[] { "Values", "Second sheet" }, read.Worksheets.Names);
				ExcelWorksheet sheet = read.Worksheets[0];
				Assert.Equal(12.5, sheet.Cells[0, 0].Value);
				Assert.Equal("text", sheet.Cells[0, 1].Value);
				Assert.Equal(true, sheet.Cells[0, 2].Value);
				Assert.Equal("#DIV/0!", sheet.Cells[0, 3].Value);
				Assert.True(sheet.Cells[1, 0].IsFormula);
				Assert.Equal("A1*2", sheet.Cells[1, 0]._FormulaString);
				Assert.Equal(25.0, sheet.Cells[1, 0].Value);
				Assert.Equal(37.5, sheet.Cells[1, 1].Value);
				// Reads the written sheet XML directly; the second f element, after A2's, holds
				// B2's formula text.
				Assert.Equal("SUM(A1,A2)", WrittenPart(workbook, "/xl/worksheets/sheet1.xml")
					.GetElementsByTagName("f")[1].InnerText);

				Assert.True(sheet.Cells[0, 1].CellXF.Font.Bold);
				// A1 must not pick up the bold set on B1's font.
				Assert.False(sheet.Cells[0, 0].CellXF.Font.Bold);
				XF fill = sheet.Cells[0, 0].CellXF;
				Assert.Equal(TypeOfFillPattern.Solid, fill.FillPattern);
				Assert.Equal(Color.FromArgb(255, 255, 255, 0).ToArgb(), fill.FillForegroundColor.ToArgb());
				Assert.Equal("0.000", read.Formats[fill.FormatIndex].FormatString);
				XF readGradient = sheet.Cells[2, 0].CellXF;
				Assert.Equal(TypeOfFillPattern.GradientHorizontalCenter, readGradient.FillPattern);
				// Color.Blue has the same ARGB value as the (255, 0, 0, 255) written.
				Assert.Equal(Color.Blue.ToArgb(), readGradient.FillForegroundColor.ToArgb());
				// BottomLineStyle reads back as a byte, hence the cast of the enum.
				Assert.Equal((byte)TypeOfBorderLine.Thick, readGradient.BottomLineStyle);
				Assert.Equal(values.ColumnWidths.GetColumnWidth(1), sheet.ColumnWidths.GetColumnWidth(1));
				Assert.NotEqual(sheet.ColumnWidths.GetColumnWidth(0), sheet.ColumnWidths.GetColumnWidth(1));
				Assert.Single(sheet.MergedRanges);
				Assert.Equal(new[] { 3, 0, 4, 1 }, new[] { sheet.MergedRanges[0].FirstRow,
					sheet.MergedRanges[0].FirstColumn, sheet.MergedRanges[0].LastRow, sheet.MergedRanges[0].LastColumn });

				Assert.Equal(1, sheet.ExcelPictureList.Count);
				ExcelPicture picture = sheet.ExcelPictureList[0];
				Assert.Equal(new[] { 1, 5, 3, 7 }, new[] { picture.Anchor.From.Column, picture.Anchor.From.Row,
					picture.Anchor.To.Column, picture.Anchor.To.Row });
				Assert.Equal(new Size(4, 3), picture.Image.Size);
				Assert.Equal("twoCell", picture.Anchor.EditAs);
				Assert.Equal("Logo & <mark>", picture.Descriptor);

				ExcelCellHyperlink url = sheet.Cells[5, 0].Hyperlink;
				Assert.Equal("https://example.org/page", url.Link);
				Assert.Equal("Example site", url.Description);
				Assert.Equal("Opens the page", url.Tooltip);
				ExcelCellHyperlink bookmark = sheet.Cells[6, 0].Hyperlink;
				Assert.Equal("'Second sheet'!A1", bookmark.Link);
				Assert.Equal("To the second sheet", bookmark.Description);
				Assert.Equal("&CPrice list", sheet._Header.DefaultString);
				Assert.Equal("&CFirst page", sheet._Header.FirstPageString);
				Assert.True(sheet._Header.IsDifferentFirst);
				Assert.Equal("&LFooter left", sheet._Footer.DefaultString);

				ExcelWorksheet readSecond = read.Worksheets[1];
				Assert.Equal("on the second sheet", readSecond.Cells[0, 0].Value);
				Assert.True(readSecond.ProtectedSheet.IsProtected);
				Assert.True(readSecond.ViewOptions.isHidden);
				// The first sheet keeps its defaults, so the second sheet's protection and hidden
				// state must not spread to it.
				Assert.False(sheet.ProtectedSheet.IsProtected);
				Assert.False(sheet.ViewOptions.isHidden);
				CellName total = read.defineCellNameList.GetCellName("Total");
				Assert.Equal(new[] { 1, 0, 0, 2, 1 }, new[] { total.worksheetInd, total.topLeft.RowIndex,
					total.topLeft.ColumnIndex, total.bottomRight.RowIndex, total.bottomRight.ColumnIndex });
			}
			finally
			{
				File.Delete(imageFile);
			}
		}

		/// <summary>
		/// The page's XLSX export: its table through ReadFromDataTable and WriteXLSX.
		/// </summary>
		[Fact]
		public void PageExportOfEmployeesIsReadBack()
		{
			// The table comes from Licence.PageTable; its rows serve as the expected values.
			DataTable table = Licence.PageTable();
			ExcelWorkbook excel = new ExcelWorkbook();
			ExcelWorksheet worksheet1 = excel.Worksheets.Add("Employees");
			worksheet1.ReadFromDataTable(table);

			// Reads from a new stream built from the written bytes, so reading starts at position
			// zero.
			ExcelWorkbook read = ExcelWorkbook.ReadXLSX(new MemoryStream(excel.WriteXLSX().ToArray()));

			Assert.Equal("Employees", read.Worksheets[0].Name);
			DataTable back = read.Worksheets[0].WriteToDataTable();
			// Six columns, the sixth named Occupation, and five rows, compared element by element,
			// so each value's type must also come back.
			Assert.Equal(6, back.Columns.Count);
			Assert.Equal("Occupation", back.Columns[5].ColumnName);
			Assert.Equal(5, back.Rows.Count);
			for (int i = 0; i < 5; i++)
				Assert.Equal(table.Rows[i].ItemArray, back.Rows[i].ItemArray);
		}

		[Fact]
		public void StringOfSeveralCellsIsStoredOnce()
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			ExcelWorksheet first = workbook.Worksheets.Add("First");
			ExcelWorksheet second = workbook.Worksheets.Add("Second");
			// "same" appears in three cells on two sheets and "other" once. That gives 2 si
			// entries and a count of 4, the total number of string cells.
			first.Cells[0, 0].Value = "same";
			first.Cells[4, 2].Value = "same";
			second.Cells[1, 1].Value = "same";
			first.Cells[0, 1].Value = "other";

			XmlDocument strings = WrittenPart(workbook, "/xl/sharedStrings.xml");

			Assert.Equal(2, strings.GetElementsByTagName("si").Count);
			Assert.Equal("4", strings.DocumentElement.GetAttribute("count"));
			ExcelWorkbook read = RoundTrip(workbook);
			Assert.Equal("same", read.Worksheets[0].Cells[4, 2].Value);
			Assert.Equal("same", read.Worksheets[1].Cells[1, 1].Value);
		}

		/// <summary>
		/// The comment of a LibreOffice-made workbook (its comments part and VML drawing) is
		/// written back.
		/// </summary>
		[Fact]
		public void CommentOfReadWorkbookIsWrittenBack()
		{
			// Reads a sample file from the Data folder next to the test binaries.
			ExcelWorkbook workbook = ExcelWorkbook.ReadXLSX(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
				"Data", "Comment.xlsx"));
			ExcelWorksheet source = workbook.Worksheets[0];

			ExcelWorksheet read = RoundTrip(workbook).Worksheets[0];

			// The comments buffer holds raw bytes. It is checked for the comment text and then,
			// like the VML buffer, compared byte for byte with the source.
			Assert.Contains("Check this count", Encoding.UTF8.GetString(read.commentsBuffer));
			Assert.Equal(source.commentsBuffer, read.commentsBuffer);
			Assert.Equal(source.vmlBuffer, read.vmlBuffer);
		}

		/// <summary>
		/// Read back as written, and with the written "1" and "0" turned into the schema's other
		/// booleans "true" and "false", as LibreOffice writes them.
		/// </summary>
		[Theory]
		[InlineData("1", "0")]
		[InlineData("true", "false")]
		public void ProtectedSheetAllowingSortKeepsIt(string on, string off)
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			ExcelWorksheet sheet = workbook.Worksheets.Add("Sorted");
			sheet.ProtectedSheet.IsProtected = true;
			sheet.ProtectedSheet.Sort = true;

			// Writes the package, then rewrites the sheet part. Every sheetProtection attribute
			// equal to "1" becomes on and any other becomes off; the part and package are then
			// saved again.
			Package package = new Package(workbook.WriteXLSX());
			package.Extract();
			PackagePart part = package.GetPart(new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative));
			XmlDocument document = new XmlDocument();
			document.Load(new MemoryStream(part.PartData));
			foreach (XmlAttribute attribute in document.GetElementsByTagName("sheetProtection")[0].Attributes)
				attribute.Value = attribute.Value == "1" ? on : off;
			MemoryStream sheetXml = new MemoryStream();
			document.Save(sheetXml);
			part.PartData = sheetXml.ToArray();
			MemoryStream written = new MemoryStream();
			package.Save(written);
			// Rewinds the saved stream so ReadXLSX reads it from the start.
			written.Position = 0;
			ProtectSheet read = ExcelWorkbook.ReadXLSX(written).Worksheets[0].ProtectedSheet;

			Assert.True(read.IsProtected);
			// Only Sort was allowed, so the other checked permissions must read back as not
			// allowed in both spellings.
			Assert.True(read.Sort);
			Assert.False(read.Objects);
			Assert.False(read.Scenarios);
			Assert.False(read.AutoFilter);
			Assert.False(read.DeleteRows);
		}
	}
}
