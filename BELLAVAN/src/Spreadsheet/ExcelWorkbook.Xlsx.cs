/*
 * Turns an ExcelWorkbook into an in-memory .xlsx package. WriteXLSX builds a fresh XlsxWriter, and
 * its Save writes the sheets first. Writing their cells and columns fills the writer's
 * shared-string table and its list of distinct cell formats. The shared strings part and the
 * styles part are written from those lists afterwards, so both must come after every sheet. The
 * workbook part is created first so it can own the relationships, but it gets its XML last, once
 * the sheet relationship ids exist. Drawing, comments and VML parts are numbered by counters on
 * the writer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using BELLAVAN.Packaging;

namespace BELLAVAN.Spreadsheet
{
	public partial class ExcelWorkbook
	{
		#region Methods : WriteXLSX

		/// <summary>
		/// Writes the workbook as an .xlsx package.
		/// </summary>
		public MemoryStream WriteXLSX()
		{
			// Each call builds a new writer, so shared strings, cell formats and part counters
			// start empty every time and never carry over from an earlier save.
			return new XlsxWriter(this).Save();
		}

		/// <summary>
		/// Writes the parts of an .xlsx package from the workbook: the sheets first, which gather the
		/// shared strings and the cell formats they use, then the shared strings, the styles and the
		/// workbook part.
		/// </summary>
		private sealed class XlsxWriter
		{
			#region Fields

			/// <summary>
			/// Every element is written in this namespace, so all the XML in each part shares one
			/// default namespace.
			/// </summary>
			const string MainNamespace = XmlNamespaceURI.SpreadsheetMain;
			/// <summary>
			/// Used as the namespace of r:id attributes and as the base of every relationship type,
			/// for example RelationshipNamespace + "/worksheet".
			/// </summary>
			const string RelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
			/// <summary>
			/// Each part's content type is this prefix plus a suffix such as "worksheet+xml" or
			/// "styles+xml".
			/// </summary>
			const string ContentTypeBase = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

			/// <summary>
			/// The workbook is only read here; everything the writer gathers is kept in the fields
			/// below.
			/// </summary>
			readonly ExcelWorkbook workbook;
			/// <summary>
			/// Every part and relationship is added to this package, and Save serializes it once at
			/// the end.
			/// </summary>
			readonly Package package = new Package();
			readonly CultureInfo invariant = CultureInfo.InvariantCulture;

			/// <summary>The shared strings in the order of their index.</summary>
			readonly List<string> sharedStrings = new List<string>();
			/// <summary>
			/// Maps each distinct text to its position in sharedStrings. The comparison is ordinal,
			/// so "a" and "A" get separate entries.
			/// </summary>
			readonly Dictionary<string, int> sharedStringIndex = new Dictionary<string, int>(StringComparer.Ordinal);
			/// <summary>
			/// Counts every use of a shared string, repeats included; it becomes the count
			/// attribute, while sharedStrings.Count becomes uniqueCount.
			/// </summary>
			int sharedStringCount;

			/// <summary>The cell formats written to cellXfs; the first is the workbook's default format.</summary>
			readonly List<XF> cellFormats = new List<XF>();
			/// <summary>
			/// Lookup from a format to its cellXfs index. Matching uses the XF type's own equality
			/// and hash code.
			/// </summary>
			readonly Dictionary<XF, int> cellFormatIndex = new Dictionary<XF, int>();

			/// <summary>
			/// Incremented before each use, so the first sheet with pictures gets drawing1.xml.
			/// </summary>
			int drawingCount;

			/// <summary>The number of sheets whose comments or VML drawing have been written.</summary>
			int commentCount;

			#endregion

			/// <summary>
			/// The writer holds no parts until Save runs.
			/// </summary>
			internal XlsxWriter(ExcelWorkbook workbook)
			{
				this.workbook = workbook;
			}

			/// <summary>
			/// Writes every part and returns the saved package, positioned at its start.
			/// </summary>
			internal MemoryStream Save()
			{
				// Registers the default format first so that it gets index 0. CellFormat returns 0
				// for a null format, and WriteCell and WriteColumns treat 0 as "no s or style
				// attribute", so this entry must stay first.
				CellFormat(workbook.XfTable[WorkbookWriter.DefaultCellXF]);

				// The workbook part exists before the sheets so their relationships can hang off
				// it; its XML is filled in at the end.
				PackagePart workbookPart = package.CreatePart(new Uri("/xl/workbook.xml", UriKind.Relative),
					ContentTypeBase + "sheet.main+xml");
				package.CreateRelationship(new Uri("xl/workbook.xml", UriKind.Relative), TargetMode.Internal,
					RelationshipNamespace + "/officeDocument");

				// Holds the workbook part's relationship id for each sheet, in sheet order, for
				// the r:id of each sheet element.
				string[] sheetIds = new string[workbook._Worksheets.Count];
				for (int i = 0; i < sheetIds.Length; i++)
				{
					// The target is relative to /xl/, so sheet i gets
					// /xl/worksheets/sheet(i+1).xml; for example, the first sheet is sheet1.xml.
					string target = "worksheets/sheet" + (i + 1) + ".xml";
					PackagePart sheetPart = package.CreatePart(new Uri("/xl/" + target, UriKind.Relative),
						ContentTypeBase + "worksheet+xml");
					// Writing the sheet adds its own relationships (drawing, comments, hyperlinks)
					// to sheetPart and fills the string and format tables.
					sheetPart.PartData = WriteWorksheet(workbook._Worksheets[i], sheetPart);
					sheetIds[i] = workbookPart.CreateRelationship(new Uri(target, UriKind.Relative),
						TargetMode.Internal, RelationshipNamespace + "/worksheet").Id;
				}

				// Written only after every sheet, because the cellXfs list is complete only once
				// every cell and column format has been registered.
				PackagePart stylesPart = package.CreatePart(new Uri("/xl/styles.xml", UriKind.Relative),
					ContentTypeBase + "styles+xml");
				stylesPart.PartData = WriteStyles();
				workbookPart.CreateRelationship(new Uri("styles.xml", UriKind.Relative), TargetMode.Internal,
					RelationshipNamespace + "/styles");

				// Likewise placed after the sheets, since WriteCell fills the shared-string table.
				PackagePart stringsPart = package.CreatePart(new Uri("/xl/sharedStrings.xml", UriKind.Relative),
					ContentTypeBase + "sharedStrings+xml");
				stringsPart.PartData = WriteSharedStrings();
				workbookPart.CreateRelationship(new Uri("sharedStrings.xml", UriKind.Relative), TargetMode.Internal,
					RelationshipNamespace + "/sharedStrings");

				// Runs last, so that sheetIds is complete.
				workbookPart.PartData = WriteWorkbook(sheetIds);

				MemoryStream stream = new MemoryStream();
				package.Save(stream);
				// Rewinds the stream so the caller can read the package from its first byte
				// without seeking.
				stream.Position = 0;
				return stream;
			}

			#region Workbook part

			/// <summary>
			/// Writes the sheets element, then the definedNames element if any names exist,
			/// matching the element order of the workbook schema.
			/// </summary>
			byte[] WriteWorkbook(string[] sheetIds)
			{
				MemoryStream stream = new MemoryStream();
				XmlWriter writer = Package.CreateXml(stream);
				writer.WriteStartElement("workbook", MainNamespace);
				writer.WriteAttributeString("xmlns", "r", null, RelationshipNamespace);
				writer.WriteStartElement("sheets", MainNamespace);
				for (int i = 0; i < sheetIds.Length; i++)
				{
					ExcelWorksheet sheet = workbook._Worksheets[i];
					writer.WriteStartElement("sheet", MainNamespace);
					writer.WriteAttributeString("name", sheet.Name);
					// sheetId is the one-based position of the sheet in the workbook, independent
					// of the relationship id.
					writer.WriteAttributeString("sheetId", (i + 1).ToString(invariant));
					if (sheet._ViewOptions.isHidden)
						writer.WriteAttributeString("state", "hidden");
					// Links the sheet element to its part through the relationship id made in
					// Save; sheetIds[i] is the id for the sheet at the same index.
					writer.WriteAttributeString("id", RelationshipNamespace, sheetIds[i]);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();

				// The definedNames element is left out entirely when there are no names, rather
				// than written empty.
				if (workbook.defineCellNameList.Count > 0)
				{
					writer.WriteStartElement("definedNames", MainNamespace);
					// The loop is one-based because GetCellName is called with indexes from 1 to
					// Count.
					for (int i = 1; i <= workbook.defineCellNameList.Count; i++)
					{
						CellName name = workbook.defineCellNameList.GetCellName(i);
						writer.WriteStartElement("definedName", MainNamespace);
						writer.WriteAttributeString("name", name.name);
						writer.WriteString(RangeReference(name));
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				return Package.CloseXml(writer, stream);
			}

			/// <summary>
			/// The absolute reference of a defined name, such as 'My sheet'!$A$1:$B$2.
			/// </summary>
			string RangeReference(CellName name)
			{
				// worksheetInd indexes _Worksheets directly, so it must be a valid zero-based
				// sheet position.
				string sheetName = workbook._Worksheets[name.worksheetInd].Name;
				// The sheet name is always quoted, and any apostrophe inside it is doubled. For
				// example, a sheet named Bob's becomes 'Bob''s'!.
				string reference = "'" + sheetName.Replace("'", "''") + "'!"
					+ AbsoluteReference(name.topLeft.RowIndex, name.topLeft.ColumnIndex);
				// A name covering a single cell gets only one reference; for example, a name at
				// row 0, column 0 gives 'Sheet'!$A$1 rather than $A$1:$A$1.
				if (name.bottomRight.RowIndex != name.topLeft.RowIndex
					|| name.bottomRight.ColumnIndex != name.topLeft.ColumnIndex)
					reference += ":" + AbsoluteReference(name.bottomRight.RowIndex, name.bottomRight.ColumnIndex);
				return reference;
			}

			static string AbsoluteReference(int row, int column)
			{
				// Both indexes are zero-based, and the column is passed one-based to
				// ColumnIndexToName; for example, row 2 and column 1 give $B$3.
				return "$" + ExcelColumn.ColumnIndexToName(column + 1) + "$" + (row + 1).ToString(CultureInfo.InvariantCulture);
			}

			#endregion

			#region Sheet parts

			/// <summary>
			/// Child elements are written in the order the worksheet schema requires: cols,
			/// sheetData, sheetProtection, mergeCells, hyperlinks, headerFooter, drawing, then
			/// legacyDrawing. Moving a call can give a file that readers reject.
			/// </summary>
			byte[] WriteWorksheet(ExcelWorksheet sheet, PackagePart sheetPart)
			{
				MemoryStream stream = new MemoryStream();
				XmlWriter writer = Package.CreateXml(stream);
				writer.WriteStartElement("worksheet", MainNamespace);
				writer.WriteAttributeString("xmlns", "r", null, RelationshipNamespace);
				WriteColumns(writer, sheet);
				WriteSheetData(writer, sheet);
				if (sheet._ProtectedSheet.IsProtected)
					sheet._ProtectedSheet.CreateTagProtection(new XmlDocument()).WriteTo(writer);
				if (sheet.MergedRanges.Count > 0)
				{
					writer.WriteStartElement("mergeCells", MainNamespace);
					writer.WriteAttributeString("count", sheet.MergedRanges.Count.ToString(invariant));
					foreach (MergedCellRange range in sheet.MergedRanges)
					{
						writer.WriteStartElement("mergeCell", MainNamespace);
						// Each merged range becomes one reference from its first cell to its last;
						// for example, rows 0 to 1 and columns 0 to 2 give A1:C2.
						writer.WriteAttributeString("ref", CellReference(range.FirstRow, range.FirstColumn)
							+ ":" + CellReference(range.LastRow, range.LastColumn));
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				WriteHyperlinks(writer, sheet, sheetPart);
				WriteHeaderFooter(writer, sheet);
				if (sheet._ExcelPictureList != null && sheet._ExcelPictureList.Count > 0)
				{
					// The drawing URI is relative to the sheet part, so from /xl/worksheets/ it
					// resolves to /xl/drawings/drawingN.xml.
					Uri drawingUri = new Uri("../drawings/drawing" + (++drawingCount) + ".xml", UriKind.Relative);
					sheet._ExcelPictureList.CreateXmlDrawing(package, drawingUri, CompressionOption.Normal);
					// The relationship id returned here is what ties the drawing element to the
					// drawing part.
					Relationship relationship = sheetPart.CreateRelationship(drawingUri, TargetMode.Internal,
						RelationshipNamespace + "/drawing");
					writer.WriteStartElement("drawing", MainNamespace);
					writer.WriteAttributeString("id", RelationshipNamespace, relationship.Id);
					writer.WriteEndElement();
				}
				WriteComments(writer, sheet, sheetPart);
				writer.WriteEndElement();
				return Package.CloseXml(writer, stream);
			}

			/// <summary>
			/// The hyperlinks element from the cells' hyperlinks: a bookmark as its location, any
			/// other link through an external hyperlink relationship of the sheet part; each with
			/// its description as display and its tooltip.
			/// </summary>
			void WriteHyperlinks(XmlWriter writer, ExcelWorksheet sheet, PackagePart sheetPart)
			{
				// Collects the links in a detached XmlDocument first, so the hyperlinks element is
				// written only when at least one cell has a link.
				XmlDocument document = new XmlDocument();
				XmlElement hyperlinks = document.CreateElement("hyperlinks", MainNamespace);
				foreach (ExcelRow row in sheet._Rows.GetRows())
					foreach (BasicExcelCell cell in row.GetCells())
					{
						ExcelCellHyperlink link = cell._Hyperlink;
						// Cells with no hyperlink, or with a NONE hyperlink, add nothing.
						if (link == null || link.TypeOfLink == TypeOfHyperlink.NONE)
							continue;
						XmlElement hyperlink = document.CreateElement("hyperlink", MainNamespace);
						hyperlink.SetAttribute("ref", CellReference(row.RowIndex, cell.CellIndex.ColumnIndex));
						// A bookmark stays inside the workbook as the location attribute. Every
						// other link type adds an external relationship to the sheet part, and the
						// hyperlink points at it by id.
						if (link.TypeOfLink == TypeOfHyperlink.BOOKMARK)
							hyperlink.SetAttribute("location", link.Link);
						else
							hyperlink.SetAttribute("id", RelationshipNamespace, sheetPart.CreateRelationship(
								new Uri(link.Link, UriKind.RelativeOrAbsolute), TargetMode.External,
								RelationshipNamespace + "/hyperlink").Id);
						if (link.Description != null)
							hyperlink.SetAttribute("display", link.Description);
						if (link.Tooltip != null)
							hyperlink.SetAttribute("tooltip", link.Tooltip);
						hyperlinks.AppendChild(hyperlink);
					}
				// When no cell has a link, nothing is written, because an empty hyperlinks element
				// would not match the schema.
				if (hyperlinks.HasChildNodes)
					hyperlinks.WriteTo(writer);
			}

			/// <summary>
			/// The headerFooter element from the sheet's header and footer, with the first and even
			/// page texts and the flags that say they differ.
			/// </summary>
			void WriteHeaderFooter(XmlWriter writer, ExcelWorksheet sheet)
			{
				// Both the header and the footer must exist; if either is null, the element is
				// skipped.
				if (sheet._Header == null || sheet._Footer == null)
					return;
				XmlDocument document = new XmlDocument();
				XmlElement headerFooter = document.CreateElement("headerFooter", MainNamespace);
				// Each flag is set when either the header or the footer asks for it, since the
				// file format has a single flag for both.
				if (sheet._Header.IsDifferentOddEven || sheet._Footer.IsDifferentOddEven)
					headerFooter.SetAttribute("differentOddEven", "1");
				if (sheet._Header.IsDifferentFirst || sheet._Footer.IsDifferentFirst)
					headerFooter.SetAttribute("differentFirst", "1");
				// The six texts are added in the schema's order: odd, even, then first page, with
				// the header before the footer each time.
				AddText(headerFooter, "oddHeader", sheet._Header.DefaultString);
				AddText(headerFooter, "oddFooter", sheet._Footer.DefaultString);
				AddText(headerFooter, "evenHeader", sheet._Header.EvenPageString);
				AddText(headerFooter, "evenFooter", sheet._Footer.EvenPageString);
				AddText(headerFooter, "firstHeader", sheet._Header.FirstPageString);
				AddText(headerFooter, "firstFooter", sheet._Footer.FirstPageString);
				// If every text is empty, nothing is written, even when a flag was set.
				if (headerFooter.HasChildNodes)
					headerFooter.WriteTo(writer);
			}

			static void AddText(XmlElement parent, string name, string text)
			{
				// Null and empty texts produce no element.
				if (string.IsNullOrEmpty(text))
					return;
				XmlElement element = parent.OwnerDocument.CreateElement(name, MainNamespace);
				element.InnerText = text;
				parent.AppendChild(element);
			}

			/// <summary>
			/// The comments part and the VML drawing part that the sheet was read with, each with its
			/// relationship from the sheet part; the VML drawing also as the legacyDrawing element.
			/// </summary>
			void WriteComments(XmlWriter writer, ExcelWorksheet sheet, PackagePart sheetPart)
			{
				// A sheet without comments and without a VML drawing leaves commentCount
				// unchanged, so numbering stays dense over the sheets that have them.
				if (sheet.commentsBuffer == null && sheet.vmlBuffer == null)
					return;
				// The comments part and the VML part of one sheet share this number; for example,
				// the second such sheet gets comments2.xml and vmlDrawing2.vml.
				string number = (++commentCount).ToString(invariant);
				if (sheet.commentsBuffer != null)
				{
					package.CreatePart(new Uri("/xl/comments" + number + ".xml", UriKind.Relative),
						ContentTypeBase + "comments+xml").PartData = sheet.commentsBuffer;
					// The target "../comments" is relative to /xl/worksheets/, so it resolves to
					// the /xl/commentsN.xml part created above.
					sheetPart.CreateRelationship(new Uri("../comments" + number + ".xml", UriKind.Relative),
						TargetMode.Internal, RelationshipNamespace + "/comments");
				}
				if (sheet.vmlBuffer != null)
				{
					package.CreatePart(new Uri("/xl/drawings/vmlDrawing" + number + ".vml", UriKind.Relative),
						"application/vnd.openxmlformats-officedocument.vmlDrawing").PartData = sheet.vmlBuffer;
					Relationship relationship = sheetPart.CreateRelationship(
						new Uri("../drawings/vmlDrawing" + number + ".vml", UriKind.Relative),
						TargetMode.Internal, RelationshipNamespace + "/vmlDrawing");
					// The legacyDrawing element is written only for the VML part, and it refers to
					// it by the relationship id.
					XmlElement legacyDrawing = new XmlDocument().CreateElement("legacyDrawing", MainNamespace);
					legacyDrawing.SetAttribute("id", RelationshipNamespace, relationship.Id);
					legacyDrawing.WriteTo(writer);
				}
			}

			/// <summary>
			/// The cols element from the sheet's column widths (1/256 of a character), each column
			/// with its format.
			/// </summary>
			void WriteColumns(XmlWriter writer, ExcelWorksheet sheet)
			{
				// An empty collection writes no cols element, because an empty one would not match
				// the schema.
				ColumnDescriptor[] columns = sheet.ColumnWidths.Values;
				if (columns.Length == 0)
					return;
				writer.WriteStartElement("cols", MainNamespace);
				foreach (ColumnDescriptor column in columns)
				{
					// Each column gets its own col element, with min equal to max, one-based; runs
					// of equal columns are not merged.
					string index = (column.ColumnIndex + 1).ToString(invariant);
					writer.WriteStartElement("col", MainNamespace);
					writer.WriteAttributeString("min", index);
					writer.WriteAttributeString("max", index);
					// Widths are stored in 1/256 of a character; for example, 2560 becomes 10.
					writer.WriteAttributeString("width", (column.ColumnWidth / 256.0).ToString(invariant));
					// CellFormat also registers the column's format for the styles part. Index 0,
					// meaning no format or the default, gets no style attribute.
					int style = column.ColumnStyle == null ? 0 : CellFormat(column.ColumnStyle.Xf);
					if (style != 0)
						writer.WriteAttributeString("style", style.ToString(invariant));
					// customWidth is always set, because every column written here has an explicit
					// width.
					writer.WriteAttributeString("customWidth", "1");
					if (column.Hidden != 0)
						writer.WriteAttributeString("hidden", "1");
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}

			/// <summary>
			/// The sheetData element: each row that has cells, each cell with a value, a formula or
			/// a format of its own.
			/// </summary>
			void WriteSheetData(XmlWriter writer, ExcelWorksheet sheet)
			{
				writer.WriteStartElement("sheetData", MainNamespace);
				foreach (ExcelRow row in sheet._Rows.GetRows())
				{
					BasicExcelCell[] cells = row.GetCells();
					// Rows with no cells get no row element.
					if (cells.Length == 0)
						continue;
					writer.WriteStartElement("row", MainNamespace);
					// r is the one-based row number; row index 0 becomes r="1".
					writer.WriteAttributeString("r", (row.RowIndex + 1).ToString(invariant));
					foreach (BasicExcelCell cell in cells)
						WriteCell(writer, cell, row.RowIndex, cell.CellIndex.ColumnIndex);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}

			/// <summary>
			/// A c element: a number as it is, a boolean as 1 or 0, an error value by its text, other
			/// text as a shared string, and a formula with its text and its last value.
			/// </summary>
			void WriteCell(XmlWriter writer, BasicExcelCell cell, int row, int column)
			{
				// CellFormat runs before the early return. A cell skipped there has style 0, so it
				// never adds a new format.
				int style = CellFormat(cell.CellXF);
				object value = cell.Value;
				string formula = cell.IsFormula ? FormulaText(cell) : null;
				// A cell with no value, no formula and the default format is left out, so the cell
				// does not appear in the file.
				if (value == null && formula == null && style == 0)
					return;

				string type = null, text = null;
				// The "R" round-trip format keeps every bit of the double. No t attribute is
				// written, because a number is the default cell type.
				if (value is double)
					text = ((double)value).ToString("R", invariant);
				else if (value is bool)
				{
					type = "b";
					text = (bool)value ? "1" : "0";
				}
				else if (value != null)
				{
					text = Convert.ToString(value, invariant);
					// The error type is chosen only for formula results and BoolErr cells whose
					// text BOOLERR.ErrorCode recognises with a non-negative code. A plain text
					// cell that looks like an error still goes to the shared strings.
					if ((formula != null || cell.CellType == TypeOfCells.BoolErr) && BOOLERR.ErrorCode(text) >= 0)
						type = "e";
					else if (formula != null)
						type = "str";
					else
					{
						type = "s";
						// v holds the shared-string index, not the text. For example, the first
						// distinct text in the workbook is written as 0.
						text = SharedString(text).ToString(invariant);
					}
				}

				writer.WriteStartElement("c", MainNamespace);
				writer.WriteAttributeString("r", CellReference(row, column));
				if (style != 0)
					writer.WriteAttributeString("s", style.ToString(invariant));
				if (type != null)
					writer.WriteAttributeString("t", type);
				// f must come before v inside c, as the schema orders them.
				if (formula != null)
					writer.WriteElementString("f", MainNamespace, formula);
				if (text != null)
					writer.WriteElementString("v", MainNamespace, text);
				writer.WriteEndElement();
			}

			/// <summary>
			/// The formula text of a formula cell without its leading =, with commas between the
			/// arguments as the file format has them (the parser gives semicolons), or null when its
			/// tokens do not give one.
			/// </summary>
			string FormulaText(BasicExcelCell cell)
			{
				string text;
				try
				{
					// If turning the RPN tokens into text throws, the formula string stored on the
					// cell is used instead.
					text = FormulaParser.RPNToString(cell._RPN, workbook);
				}
				catch (Exception)
				{
					text = cell._FormulaString;
				}
				// An empty text, or one starting with '#', gives null. The cell is then written as
				// a value alone, without an f element.
				if (string.IsNullOrEmpty(text) || text[0] == '#')
					return null;
				// TrimStart removes every leading '=', not just one.
				StringBuilder formula = new StringBuilder(text.TrimStart('='));
				// quote holds the open quote character, or '\0' outside quotes; a quote of the
				// other kind inside a quoted run is ignored.
				char quote = '\0';
				for (int i = 0; i < formula.Length; i++)
				{
					char ch = formula[i];
					if (ch == '"' || ch == '\'')
						quote = quote == '\0' ? ch : quote == ch ? '\0' : quote;
					else if (ch == ';' && quote == '\0')
						formula[i] = ',';
				}
				return formula.ToString();
			}

			int SharedString(string text)
			{
				// Every call counts as a use, repeats included; for example, "A", "B", "A" gives a
				// count of 3, a uniqueCount of 2, and indexes 0, 1, 0.
				sharedStringCount++;
				int index;
				if (!sharedStringIndex.TryGetValue(text, out index))
				{
					// New texts get the next index, so index order matches the order of
					// sharedStrings and of the si elements written later.
					index = sharedStrings.Count;
					sharedStrings.Add(text);
					sharedStringIndex.Add(text, index);
				}
				return index;
			}

			/// <summary>
			/// A cell reference such as B3 from zero-based indexes.
			/// </summary>
			static string CellReference(int row, int column)
			{
				// Column and row are zero-based, and the result has no $ signs; for example, (2,
				// 1) gives B3.
				return ExcelColumn.ColumnIndexToName(column + 1) + (row + 1).ToString(CultureInfo.InvariantCulture);
			}

			#endregion

			#region Shared strings part

			byte[] WriteSharedStrings()
			{
				MemoryStream stream = new MemoryStream();
				XmlWriter writer = Package.CreateXml(stream);
				writer.WriteStartElement("sst", MainNamespace);
				// count is the number of uses and uniqueCount the number of si elements.
				writer.WriteAttributeString("count", sharedStringCount.ToString(invariant));
				writer.WriteAttributeString("uniqueCount", sharedStrings.Count.ToString(invariant));
				foreach (string text in sharedStrings)
				{
					writer.WriteStartElement("si", MainNamespace);
					writer.WriteStartElement("t", MainNamespace);
					// xml:space="preserve" is added only when the text starts or ends with
					// whitespace; without it, readers may trim that whitespace. An empty string
					// gets no attribute.
					if (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[text.Length - 1])))
						writer.WriteAttributeString("xml", "space", null, "preserve");
					writer.WriteString(text);
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				return Package.CloseXml(writer, stream);
			}

			#endregion

			#region Styles part

			/// <summary>
			/// The cellXfs index of a cell format, adding the format when it is new.
			/// </summary>
			int CellFormat(XF xf)
			{
				// A null format maps to index 0, the default format that Save registers first.
				if (xf == null)
					return 0;
				int index;
				if (!cellFormatIndex.TryGetValue(xf, out index))
				{
					// New formats are appended, so their cellXfs index is their position in
					// cellFormats and stays stable once returned.
					index = cellFormats.Count;
					cellFormats.Add(xf);
					cellFormatIndex.Add(xf, index);
				}
				return index;
			}

			/// <summary>
			/// The styles part: the workbook's own number formats, then the fonts, fills and borders
			/// of the cell formats, each once, and the cell formats that point at them.
			/// </summary>
			byte[] WriteStyles()
			{
				// Only formats whose id is at or above FormatCollection.FirstCustomIndex are
				// listed in numFmts; lower ids are written only as numFmtId.
				List<Format> numberFormats = new List<Format>();
				List<ExcelCellFont> fonts = new List<ExcelCellFont>();
				// Fills 0 and 1 are reserved for none and gray125.
				XF gray125 = new XF();
				gray125.FillPattern = (TypeOfFillPattern)17;
				List<XF> fills = new List<XF> { new XF(), gray125 };
				// The fill and border lists are deduplicated by string keys, so two different XF
				// objects with equal fills share one fill entry.
				List<string> fillKeys = new List<string> { FillKey(fills[0]), FillKey(gray125) };
				List<XF> borders = new List<XF> { new XF() };
				List<string> borderKeys = new List<string> { BorderKey(borders[0]) };

				// For each cell format, column 0 holds the font id, column 1 the fill id and
				// column 2 the border id, which WriteXf uses later.
				int[,] ids = new int[cellFormats.Count, 3];
				for (int i = 0; i < cellFormats.Count; i++)
				{
					XF xf = cellFormats[i];
					Format format = xf.FormatIndex >= FormatCollection.FirstCustomIndex ? workbook.Formats[xf.FormatIndex] : null;
					if (format != null && !numberFormats.Contains(format))
						numberFormats.Add(format);
					// A format with no font of its own borrows the default format's font. When
					// both are null, fontId stays 0.
					ExcelCellFont font = xf.Font ?? cellFormats[0].Font;
					int fontId = font == null ? 0 : ExcelCellFontCollection.IndexOf(fonts, font);
					if (fontId < 0)
					{
						fontId = fonts.Count;
						fonts.Add(font);
					}
					ids[i, 0] = Math.Max(fontId, 0);
					ids[i, 1] = IndexOf(fills, fillKeys, xf, FillKey(xf));
					ids[i, 2] = IndexOf(borders, borderKeys, xf, BorderKey(xf));
				}
				// When no format had a font, a new ExcelCellFont is added so that fontId 0 still
				// refers to a real font entry.
				if (fonts.Count == 0)
					fonts.Add(new ExcelCellFont());

				MemoryStream stream = new MemoryStream();
				XmlWriter writer = Package.CreateXml(stream);
				// The sections follow the stylesheet schema order: numFmts, fonts, fills, borders,
				// cellStyleXfs, cellXfs, cellStyles.
				writer.WriteStartElement("styleSheet", MainNamespace);
				if (numberFormats.Count > 0)
				{
					StartList(writer, "numFmts", numberFormats.Count);
					foreach (Format format in numberFormats)
					{
						writer.WriteStartElement("numFmt", MainNamespace);
						writer.WriteAttributeString("numFmtId", format.Index.ToString(invariant));
						writer.WriteAttributeString("formatCode", format.FormatString);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}

				StartList(writer, "fonts", fonts.Count);
				foreach (ExcelCellFont font in fonts)
					WriteFont(writer, font);
				writer.WriteEndElement();

				StartList(writer, "fills", fills.Count);
				foreach (XF xf in fills)
					WriteFill(writer, xf);
				writer.WriteEndElement();

				StartList(writer, "borders", borders.Count);
				foreach (XF xf in borders)
					WriteBorder(writer, xf);
				writer.WriteEndElement();

				// The single cell style format is the default format, written without the apply
				// flags.
				StartList(writer, "cellStyleXfs", 1);
				WriteXf(writer, cellFormats[0], ids[0, 0], ids[0, 1], ids[0, 2], false);
				writer.WriteEndElement();

				// Every cell format is written with xfId 0, so each one derives from the single
				// Normal style.
				StartList(writer, "cellXfs", cellFormats.Count);
				for (int i = 0; i < cellFormats.Count; i++)
					WriteXf(writer, cellFormats[i], ids[i, 0], ids[i, 1], ids[i, 2], true);
				writer.WriteEndElement();

				// The single Normal style points at cellStyleXfs entry 0.
				StartList(writer, "cellStyles", 1);
				writer.WriteStartElement("cellStyle", MainNamespace);
				writer.WriteAttributeString("name", "Normal");
				writer.WriteAttributeString("xfId", "0");
				writer.WriteAttributeString("builtinId", "0");
				writer.WriteEndElement();
				writer.WriteEndElement();

				writer.WriteEndElement();
				return Package.CloseXml(writer, stream);
			}

			/// <summary>
			/// Opens the element but leaves it open, so every caller must close it with
			/// WriteEndElement.
			/// </summary>
			void StartList(XmlWriter writer, string name, int count)
			{
				writer.WriteStartElement(name, MainNamespace);
				writer.WriteAttributeString("count", count.ToString(invariant));
			}

			/// <summary>
			/// The index of the entry with the key, adding the format as a new entry when there is none.
			/// </summary>
			static int IndexOf(List<XF> entries, List<string> keys, XF xf, string key)
			{
				// A linear search through the keys, so each format costs time proportional to the
				// number of distinct entries.
				int index = keys.IndexOf(key);
				if (index < 0)
				{
					index = entries.Count;
					entries.Add(xf);
					keys.Add(key);
				}
				return index;
			}

			static string FillKey(XF xf)
			{
				// Every fill with no pattern gets the same key whatever its colours, so all of
				// them share the reserved fill 0.
				return xf.FillPattern == TypeOfFillPattern.None ? "none"
					: (int)xf.FillPattern + " " + xf.FillForegroundColor.ToArgb() + " " + xf.FillBackgroundColor.ToArgb();
			}

			/// <summary>
			/// The lines of a format's borders, each with its colour when it is drawn.
			/// </summary>
			static string BorderKey(XF xf)
			{
				// The key puts the diagonal flags before the five lines, so formats with equal
				// lines but different diagonals get separate border entries.
				return xf.Diagonal + LineKey(xf.LeftLineStyle, xf.LeftLineColor) + LineKey(xf.RightLineStyle, xf.RightLineColor)
					+ LineKey(xf.TopLineStyle, xf.TopLineColor) + LineKey(xf.BottomLineStyle, xf.BottomLineColor)
					+ LineKey(xf.DiagonalLineStyle, xf.DiagonalLineColor);
			}

			static string LineKey(byte style, Color color)
			{
				// The colour is left out of the key for an undrawn line. For example, style 0
				// gives " 0", and style 1 in black gives " 1/-16777216".
				return style == 0 ? " 0" : " " + style + "/" + color.ToArgb();
			}

			/// <summary>
			/// Indexed by the format's HorizontalAlignment value; index 0, general, is the default
			/// and is never written.
			/// </summary>
			static readonly string[] HorizontalAlignments = {
				"general", "left", "center", "right", "fill", "justify", "centerContinuous", "distributed" };

			/// <summary>
			/// Indexed by the integer value of TypeOfVAlignment; Bottom is treated as the default
			/// and is never written.
			/// </summary>
			static readonly string[] VerticalAlignments = { "top", "center", "bottom", "justify", "distributed" };

			/// <summary>
			/// An xf element; a cell format also names the Normal style and says which of its parts
			/// apply.
			/// </summary>
			void WriteXf(XmlWriter writer, XF xf, int fontId, int fillId, int borderId, bool cellFormat)
			{
				// The alignment element is needed only when some setting differs from the defaults
				// tested here.
				bool alignment = xf.HorizontalAlignment != 0 || xf.VerticalAlignment != TypeOfVAlignment.Bottom
					|| xf.WrapText || xf.Rotation != 0 || xf.Indent != 0 || xf.ShrinkToFit;
				// Cells are locked and not hidden by default, so protection is written only when a
				// format departs from that.
				bool protection = !xf.Locked || xf.Hidden;
				writer.WriteStartElement("xf", MainNamespace);
				writer.WriteAttributeString("numFmtId", xf.FormatIndex.ToString(invariant));
				writer.WriteAttributeString("fontId", fontId.ToString(invariant));
				writer.WriteAttributeString("fillId", fillId.ToString(invariant));
				writer.WriteAttributeString("borderId", borderId.ToString(invariant));
				// The entry in cellStyleXfs is written with cellFormat false, so it gets neither
				// xfId nor the apply flags.
				if (cellFormat)
				{
					writer.WriteAttributeString("xfId", "0");
					if (xf.FormatIndex != 0)
						writer.WriteAttributeString("applyNumberFormat", "1");
					if (fontId != 0)
						writer.WriteAttributeString("applyFont", "1");
					if (fillId != 0)
						writer.WriteAttributeString("applyFill", "1");
					if (borderId != 0)
						writer.WriteAttributeString("applyBorder", "1");
					if (alignment)
						writer.WriteAttributeString("applyAlignment", "1");
					if (protection)
						writer.WriteAttributeString("applyProtection", "1");
				}
				if (alignment)
				{
					writer.WriteStartElement("alignment", MainNamespace);
					// A horizontal value beyond the table is skipped, though the alignment element
					// is still written.
					if (xf.HorizontalAlignment != 0 && xf.HorizontalAlignment < HorizontalAlignments.Length)
						writer.WriteAttributeString("horizontal", HorizontalAlignments[xf.HorizontalAlignment]);
					if (xf.VerticalAlignment != TypeOfVAlignment.Bottom && (int)xf.VerticalAlignment < VerticalAlignments.Length)
						writer.WriteAttributeString("vertical", VerticalAlignments[(int)xf.VerticalAlignment]);
					if (xf.Rotation != 0)
						writer.WriteAttributeString("textRotation", xf.Rotation.ToString(invariant));
					if (xf.WrapText)
						writer.WriteAttributeString("wrapText", "1");
					if (xf.Indent != 0)
						writer.WriteAttributeString("indent", xf.Indent.ToString(invariant));
					if (xf.ShrinkToFit)
						writer.WriteAttributeString("shrinkToFit", "1");
					writer.WriteEndElement();
				}
				if (protection)
				{
					writer.WriteStartElement("protection", MainNamespace);
					if (!xf.Locked)
						writer.WriteAttributeString("locked", "0");
					if (xf.Hidden)
						writer.WriteAttributeString("hidden", "1");
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}

			void WriteFont(XmlWriter writer, ExcelCellFont font)
			{
				writer.WriteStartElement("font", MainNamespace);
				if (font.Bold)
					writer.WriteElementString("b", MainNamespace, string.Empty);
				if (font.Italic)
					writer.WriteElementString("i", MainNamespace, string.Empty);
				if (font.Strikeout)
					writer.WriteElementString("strike", MainNamespace, string.Empty);
				// Double, SingleAccounting and DoubleAccounting have their own names, and every
				// other non-None underline is written as single.
				if (font._Underline != TypeOfUnderline.None)
					WriteValue(writer, "u", font._Underline == TypeOfUnderline.Double ? "double"
						: font._Underline == TypeOfUnderline.SingleAccounting ? "singleAccounting"
						: font._Underline == TypeOfUnderline.DoubleAccounting ? "doubleAccounting" : "single");
				if (font.Script != TypeOfScript.None)
					WriteValue(writer, "vertAlign", font.Script == TypeOfScript.Superscript ? "superscript" : "subscript");
				// Height is in twentieths of a point; for example, 220 becomes sz 11.
				WriteValue(writer, "sz", (font.Height / 20.0).ToString(invariant));
				if (!font._Color.IsEmpty)
					WriteColor(writer, "color", font._Color);
				WriteValue(writer, "name", font.Name);
				if (font.Family != 0)
					WriteValue(writer, "family", font.Family.ToString(invariant));
				if (font.CharSet != 0)
					WriteValue(writer, "charset", font.CharSet.ToString(invariant));
				writer.WriteEndElement();
			}

			static void WriteValue(XmlWriter writer, string name, string value)
			{
				writer.WriteStartElement(name, MainNamespace);
				writer.WriteAttributeString("val", value);
				writer.WriteEndElement();
			}

			static void WriteColor(XmlWriter writer, string name, Color color)
			{
				writer.WriteStartElement(name, MainNamespace);
				// The colour is written as eight hexadecimal digits of ARGB; for example, opaque
				// red gives FFFF0000.
				writer.WriteAttributeString("rgb", color.ToArgb().ToString("X8", CultureInfo.InvariantCulture));
				writer.WriteEndElement();
			}

			/// <summary>
			/// A fill element: a pattern fill with its foreground and background colours, or a
			/// gradient fill.
			/// </summary>
			void WriteFill(XmlWriter writer, XF xf)
			{
				writer.WriteStartElement("fill", MainNamespace);
				// Every pattern value from GradientVertical upward is written as a gradient fill.
				if (xf.FillPattern >= TypeOfFillPattern.GradientVertical)
					CreateGradientFill(xf).WriteTo(writer);
				else
				{
					int pattern = (int)xf.FillPattern;
					writer.WriteStartElement("patternFill", MainNamespace);
					// A pattern number beyond the Patterns table falls back to solid.
					writer.WriteAttributeString("patternType", pattern < XmlFillCollection.Patterns.Length ? XmlFillCollection.Patterns[pattern] : "solid");
					// Pattern 0 gets no colours, matching FillKey, which ignores the colours of an
					// empty fill.
					if (pattern != 0)
					{
						if (!xf.FillForegroundColor.IsEmpty)
							WriteColor(writer, "fgColor", xf.FillForegroundColor);
						if (!xf.FillBackgroundColor.IsEmpty)
							WriteColor(writer, "bgColor", xf.FillBackgroundColor);
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}

			/// <summary>
			/// The angles of the linear gradients, in the order of TypeOfFillPattern from
			/// GradientVertical; every third from the second one has its foreground colour in the
			/// middle.
			/// </summary>
			static readonly int[] GradientDegrees = { 0, 0, 180, 90, 90, 270, 45, 45, 225, 135, 135, 315 };

			/// <summary>
			/// The top, right, bottom and left of the path gradients, from GradientFromCornerTopLeft.
			/// </summary>
			static readonly string[][] GradientPaths = {
				new[] { "0", "0", "0", "0" }, new[] { "0", "1", "0", "1" }, new[] { "1", "0", "1", "0" },
				new[] { "1", "1", "1", "1" }, new[] { "0.5", "0.5", "0.5", "0.5" } };

			/// <summary>
			/// The gradientFill element of a gradient fill pattern: its angle or path, and stops
			/// going from the background colour to the foreground colour (and back for a centred
			/// gradient).
			/// </summary>
			XmlElement CreateGradientFill(XF xf)
			{
				XmlDocument document = new XmlDocument();
				XmlElement gradient = new XmlGradientFill(document.CreateElement("fill", MainNamespace))
					.CreateGradientFillTag(document);
				// kind counts from 0 at GradientVertical. The first twelve values index
				// GradientDegrees, and the rest index GradientPaths.
				int kind = xf.FillPattern - TypeOfFillPattern.GradientVertical;
				bool centred = false;
				if (kind < GradientDegrees.Length)
				{
					gradient.SetAttribute("degree", GradientDegrees[kind].ToString(invariant));
					// Every third angle, starting with kind 1, is centred. For example, kind 1
					// gives degree 0 with stops from background, to foreground at 0.5, and back to
					// background.
					centred = kind % 3 == 1;
				}
				else
				{
					// Path kinds past the end of the table are clamped to the last path. For
					// example, kind 13 uses path 1, and any kind from 16 up uses path 4.
					string[] path = GradientPaths[Math.Min(kind - GradientDegrees.Length, GradientPaths.Length - 1)];
					gradient.SetAttribute("type", "path");
					gradient.SetAttribute("top", path[0]);
					gradient.SetAttribute("right", path[1]);
					gradient.SetAttribute("bottom", path[2]);
					gradient.SetAttribute("left", path[3]);
				}
				// Stop 0 is always the background colour, and the foreground colour sits at the
				// end, or in the middle for a centred gradient.
				AddGradientStop(gradient, "0", xf.FillBackgroundColor);
				if (centred)
				{
					AddGradientStop(gradient, "0.5", xf.FillForegroundColor);
					AddGradientStop(gradient, "1", xf.FillBackgroundColor);
				}
				else
					AddGradientStop(gradient, "1", xf.FillForegroundColor);
				return gradient;
			}

			static void AddGradientStop(XmlElement gradient, string position, Color color)
			{
				XmlElement stop = gradient.OwnerDocument.CreateElement("stop", MainNamespace);
				stop.SetAttribute("position", position);
				XmlElement colorTag = gradient.OwnerDocument.CreateElement("color", MainNamespace);
				// Stops always carry an rgb colour, unlike WriteColor's callers, which skip empty
				// colours.
				colorTag.SetAttribute("rgb", color.ToArgb().ToString("X8", CultureInfo.InvariantCulture));
				stop.AppendChild(colorTag);
				gradient.AppendChild(stop);
			}

			void WriteBorder(XmlWriter writer, XF xf)
			{
				writer.WriteStartElement("border", MainNamespace);
				// The diagonal flags are bits of the Diagonal byte, so both up and down can be set
				// at once.
				if ((xf.Diagonal & (byte)TypeOfDiagonal.Up) != 0)
					writer.WriteAttributeString("diagonalUp", "1");
				if ((xf.Diagonal & (byte)TypeOfDiagonal.Down) != 0)
					writer.WriteAttributeString("diagonalDown", "1");
				// The lines are written in the schema's order, and each one always appears, empty
				// if it is not drawn.
				WriteBorderLine(writer, "left", xf.LeftLineStyle, xf.LeftLineColor);
				WriteBorderLine(writer, "right", xf.RightLineStyle, xf.RightLineColor);
				WriteBorderLine(writer, "top", xf.TopLineStyle, xf.TopLineColor);
				WriteBorderLine(writer, "bottom", xf.BottomLineStyle, xf.BottomLineColor);
				WriteBorderLine(writer, "diagonal", xf.DiagonalLineStyle, xf.DiagonalLineColor);
				writer.WriteEndElement();
			}

			static void WriteBorderLine(XmlWriter writer, string name, byte style, Color color)
			{
				writer.WriteStartElement(name, MainNamespace);
				// A style of 0, or one beyond LineStyles, gives an empty element with no colour.
				if (style != 0 && style < XmlBorderCollection.LineStyles.Length)
				{
					writer.WriteAttributeString("style", XmlBorderCollection.LineStyles[style]);
					if (!color.IsEmpty)
						WriteColor(writer, "color", color);
				}
				writer.WriteEndElement();
			}

			#endregion
		}

		#endregion
	}
}
