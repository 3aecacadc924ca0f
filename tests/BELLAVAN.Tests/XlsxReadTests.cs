using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using BELLAVAN.Packaging;
using BELLAVAN.Spreadsheet;
using Xunit;

namespace BELLAVAN.Tests
{
	/// <summary>
	/// Reading .xlsx workbooks: the OPC package, passwords, styles and sheets.
	/// </summary>
	public class XlsxReadTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so this runs before every test in the class.
		/// </summary>
		public XlsxReadTests()
		{
			Licence.Verified();
		}

		static string DataPath(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
		}

		#region Jobs

		/// <summary>
		/// What the LibreOffice-made book.xlsx holds, read from a path, a file:// URL or, decrypted,
		/// from an encrypted copy.
		/// </summary>
		static void AssertBook(ExcelWorkbook workbook)
		{
			Assert.Equal(new[] { "Data", "Second Sheet" }, workbook.Worksheets.Names);
			ExcelWorksheet sheet = workbook.Worksheets[0];
			Assert.Equal("Name", sheet.Cells["A1"].Value);
			Assert.Equal("Apple", sheet.Cells["A2"].Value);
			Assert.Equal(1.5, sheet.Cells["B2"].Value);
			Assert.Equal(true, sheet.Cells["C2"].Value);
			Assert.Equal("#DIV/0!", sheet.Cells["D2"].Value);
			Assert.Equal("Rich text", sheet.Cells["C1"].Value);
			Assert.Equal(3.75, sheet.Cells["C3"].Value);
			Assert.Equal("SUM(B2:B3)", sheet.Cells["C3"]._FormulaString);
			Assert.Equal(42.0, workbook.Worksheets[1].Cells["A1"].Value);

			XF xf = sheet.Cells["A1"].CellXF;
			Assert.True(xf.Font.Bold);
			Assert.True(xf.Font.Italic);
			Assert.Equal(280, xf.Font.Height);
			Assert.Equal(Color.FromArgb(255, 0, 0, 255), xf.Font._Color);
			Assert.Equal(TypeOfFillPattern.Solid, xf.FillPattern);
			Assert.Equal(Color.FromArgb(255, 255, 255, 0), xf.FillForegroundColor);
			Assert.Equal((byte)TypeOfBorderLine.Double, xf.BottomLineStyle);
			Assert.Equal(Color.FromArgb(255, 255, 0, 0), xf.BottomLineColor);
			Assert.Equal("0.000", workbook.Formats[sheet.Cells["B2"].CellXF.FormatIndex].FormatString);

			Assert.Equal(25 * 7, sheet.ColumnWidths.GetColumnWidth(0));
			Assert.True(sheet.Cells["B6"].IsMerged);
			MergedCellRange merged = sheet.Cells["C6"].MergedCells;
			// Rows 4-5 and columns 0-2 make A5:C6, which contains B6 and C6.
			Assert.Equal(new[] { 4, 0, 5, 2 }, new[] { merged.FirstRow, merged.FirstColumn, merged.LastRow, merged.LastColumn });
			Assert.Equal("http://example.com/apple", sheet.Cells["A2"].Hyperlink.Link);
			// The internal link is read with the sheet name quoted.
			Assert.Equal("'Second Sheet'!A1", sheet.Cells["A3"].Hyperlink.Link);
			CellName prices = workbook.defineCellNameList.GetCellName("Prices");
			Assert.Equal(1, prices.topLeft.RowIndex);
			Assert.Equal(2, prices.bottomRight.RowIndex);
			Assert.Equal(1, prices.bottomRight.ColumnIndex);

			ExcelPicture picture = sheet.ExcelPictureList[0];
			Assert.Equal(4, picture.Anchor.From.Column);
			Assert.Equal(1, picture.Anchor.From.Row);
			Assert.Equal(3, picture.Anchor.To.Row);
			Assert.Equal(5, picture.Anchor.To.Column);
			Assert.InRange(picture.Anchor.To.ColumnOffset, 500000, 700000);
		}

		[Fact]
		public void ReadsWorkbookFromPath()
		{
			AssertBook(ExcelWorkbook.ReadXLSX(DataPath("book.xlsx")));
		}

		[Fact]
		public void ReadsWorkbookFromFileUrl()
		{
			AssertBook(ExcelWorkbook.ReadXLSX(new Uri(DataPath("book.xlsx"))));
		}

		[Theory]
		[InlineData("book-agile.xlsx")]
		[InlineData("book-standard.xlsx")]
		public void ReadsEncryptedWorkbookWithItsPassword(string name)
		{
			// Both encrypted copies open with the same password.
			AssertBook(ExcelWorkbook.ReadXLSX(DataPath(name), "secret"));
		}

		#endregion

		#region Rules

		/// <summary>
		/// This is the default SpreadsheetML namespace, plus the r prefix that the sheet list's
		/// r:id needs.
		/// </summary>
		const string Main = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";

		/// <summary>
		/// A package of the given parts (name, then XML), the workbook's first sheet being sheet1.xml.
		/// </summary>
		static MemoryStream MakePackage(params string[] parts)
		{
			Package package = new Package();
			// The parts come in pairs of a name and its XML; an odd count throws
			// IndexOutOfRangeException.
			for (int i = 0; i < parts.Length; i += 2)
			{
				PackagePart part = package.CreatePart(new Uri(parts[i], UriKind.Relative), "application/xml");
				part.PartData = Encoding.UTF8.GetBytes(parts[i + 1]);
				// This is the workbook's first relationship, so it gets rId1, matching the r:id in
				// ReadSheet.
				if (parts[i] == "/xl/workbook.xml")
					part.CreateRelationship(new Uri("worksheets/sheet1.xml", UriKind.Relative), TargetMode.Internal, "worksheet");
			}
			MemoryStream stream = new MemoryStream();
			package.Save(stream);
			// The stream is rewound so ReadXLSX reads it from the start.
			stream.Position = 0;
			return stream;
		}

		/// <summary>
		/// A workbook of one sheet "S" read from a package of these styles, rows and further parts.
		/// </summary>
		static ExcelWorkbook ReadSheet(string styles, string rows, params string[] moreParts)
		{
			// The list starts with moreParts, then the styles, workbook and sheet parts.
			List<string> parts = new List<string>(moreParts) {
				"/xl/styles.xml", "<styleSheet " + Main + ">" + styles + "</styleSheet>",
				"/xl/workbook.xml", "<workbook " + Main + "><sheets><sheet name=\"S\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
				"/xl/worksheets/sheet1.xml", "<worksheet " + Main + "><sheetData>" + rows + "</sheetData></worksheet>" };
			return ExcelWorkbook.ReadXLSX(MakePackage(parts.ToArray()));
		}

		[Theory]
		[InlineData("book-agile.xlsx")]
		[InlineData("book-standard.xlsx")]
		public void WrongPasswordIsRefused(string name)
		{
			ExcelException error = Assert.Throws<ExcelException>(() => ExcelWorkbook.ReadXLSX(DataPath(name), "wrong"));
			Assert.Contains("password is not correct", error.Message);
		}

		[Fact]
		public void PackageWithoutStylesOrWorkbookPartIsRefused()
		{
			ExcelException error = Assert.Throws<ExcelException>(() => ExcelWorkbook.ReadXLSX(MakePackage(
				"/xl/workbook.xml", "<workbook " + Main + "/>")));
			Assert.Equal("Not found styles part.", error.Message);
			error = Assert.Throws<ExcelException>(() => ExcelWorkbook.ReadXLSX(MakePackage(
				"/xl/styles.xml", "<styleSheet " + Main + "/>")));
			Assert.Equal("Not found workbook part.", error.Message);
		}

		[Fact]
		public void ThemeColourIsLightenedOrDarkenedByItsTint()
		{
			// Reading theme1.xml can change the shared palette. Theme colour 4 is accent 1, and
			// the finally block puts it back for the other tests.
			Color accent1 = ColorPalette.GetThemeColor(4);
			try
			{
				ExcelWorksheet sheet = ReadSheet("<fonts count=\"2\"><font><color theme=\"4\" tint=\"0.5\"/></font>" +
						"<font><color theme=\"4\" tint=\"-0.5\"/></font></fonts><cellXfs count=\"2\"><xf fontId=\"0\"/><xf fontId=\"1\"/></cellXfs>",
					"<row r=\"1\"><c r=\"A1\" s=\"0\"><v>1</v></c><c r=\"B1\" s=\"1\"><v>1</v></c></row>",
					"/xl/theme/theme1.xml", "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:themeElements>" +
						"<a:clrScheme name=\"t\"><a:accent1><a:srgbClr val=\"FF0000\"/></a:accent1></a:clrScheme></a:themeElements></a:theme>").Worksheets[0];
				// Red has luminance 0.5. A tint of 0.5 raises it to 0.75, giving 255,128,128, and
				// a tint of -0.5 lowers it to 0.25, giving 128,0,0. The 127.5 values round up.
				Assert.Equal(Color.FromArgb(255, 255, 128, 128), sheet.Cells["A1"].CellXF.Font._Color);
				Assert.Equal(Color.FromArgb(255, 128, 0, 0), sheet.Cells["B1"].CellXF.Font._Color);
			}
			finally
			{
				ColorPalette.ReplaceThemeColor(4, accent1);
			}
		}

		[Fact]
		public void SharedFormulaOverMoreThan255ColumnsIsSpreadToItsLastColumn()
		{
			ExcelWorksheet sheet = ReadSheet("<cellXfs count=\"1\"><xf/></cellXfs>",
				"<row r=\"1\"><c r=\"A1\"><f t=\"shared\" ref=\"A1:IW1\" si=\"0\">1+1</f><v>2</v></c></row>").Worksheets[0];
			Assert.Equal(2.0, sheet.Cells["IW1"].Value);
		}

		[Fact]
		public void TwoCellAnchorOfAPictureIsRead()
		{
			System.Xml.XmlDocument drawing = new System.Xml.XmlDocument();
			// Only from/col and to/row are given; the other coordinates are absent.
			drawing.LoadXml("<xdr:twoCellAnchor editAs=\"oneCell\" xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\">" +
				"<xdr:from><xdr:col>4</xdr:col></xdr:from><xdr:to><xdr:row>3</xdr:row></xdr:to><xdr:pic/><xdr:clientData/></xdr:twoCellAnchor>");
			ExcelCellAnchor anchor = new ExcelCellAnchor(drawing.DocumentElement);
			Assert.Equal(new[] { 4, 3 }, new[] { anchor.From.Column, anchor.To.Row });
			Assert.Equal("oneCell", anchor.EditAs);
		}

		#endregion

		#region Package

		[Fact]
		public void PackageSavedAndReadBackKeepsPartsContentTypesAndRelationships()
		{
			Package package = new Package();
			package.CreateRelationship(new Uri("xl/workbook.xml", UriKind.Relative), TargetMode.Internal, "officeDocument");
			PackagePart workbook = package.CreatePart(new Uri("/xl/workbook.xml", UriKind.Relative), "application/wb+xml");
			workbook.PartData = Encoding.UTF8.GetBytes("<workbook/>");
			// Relationship IDs are numbered per source part from rId1, in order of creation.
			Assert.Equal("rId1", workbook.CreateRelationship(new Uri("worksheets/sheet1.xml", UriKind.Relative), TargetMode.Internal, "worksheet").Id);
			Assert.Equal("rId2", workbook.CreateRelationship(new Uri("http://example.com/a", UriKind.Absolute), TargetMode.External, "hyperlink").Id);
			package.CreatePart(new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative), "application/ws+xml").PartData = new byte[] { 1, 2, 3 };
			MemoryStream stream = new MemoryStream();
			package.Save(stream);

			Package read = new Package(new MemoryStream(stream.ToArray()));
			read.Extract();
			// Part names are matched without regard to case.
			Assert.True(read.HasPackagePart(new Uri("/XL/Workbook.xml", UriKind.Relative)));
			// After Extract, relationship parts are not listed as parts.
			Assert.False(read.HasPackagePart(new Uri("/xl/_rels/workbook.xml.rels", UriKind.Relative)));
			PackagePart part = read.GetPart(new Uri("/xl/workbook.xml", UriKind.Relative));
			Assert.Equal("<workbook/>", Encoding.UTF8.GetString(part.PartData));
			Assert.Equal("application/wb+xml", part.ContentType);
			Assert.Equal(new byte[] { 1, 2, 3 }, read.GetPart(new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative)).PartData);
			Relationship sheet = part.GetRelationship("rId1");
			// The target is kept as written, relative to its source part.
			Assert.Equal("worksheets/sheet1.xml", sheet.TargetUri.OriginalString);
			Assert.Equal("/xl/workbook.xml", sheet.SourceUri.OriginalString);
			Assert.Same(read, sheet.Package);
			Assert.Equal(TargetMode.External, part.GetRelationship("rId2").TargetMode);
			Assert.Equal("http://example.com/a", part.GetRelationship("rId2").TargetUri.OriginalString);
		}

		#endregion
	}
}
