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

			const string MainNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
			const string RelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
			const string ContentTypeBase = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

			readonly ExcelWorkbook workbook;
			readonly Package package = new Package();
			readonly CultureInfo invariant = CultureInfo.InvariantCulture;

			/// <summary>The shared strings in the order of their index.</summary>
			readonly List<string> sharedStrings = new List<string>();
			readonly Dictionary<string, int> sharedStringIndex = new Dictionary<string, int>(StringComparer.Ordinal);
			int sharedStringCount;

			/// <summary>The cell formats written to cellXfs; the first is the workbook's default format.</summary>
			readonly List<XF> cellFormats = new List<XF>();

			int drawingCount;

			#endregion

			internal XlsxWriter(ExcelWorkbook workbook)
			{
				this.workbook = workbook;
			}

			/// <summary>
			/// Writes every part and returns the saved package, positioned at its start.
			/// </summary>
			internal MemoryStream Save()
			{
				cellFormats.Add(workbook.XfTable[15]);

				PackagePart workbookPart = package.CreatePart(new Uri("/xl/workbook.xml", UriKind.Relative),
					ContentTypeBase + "sheet.main+xml");
				package.CreateRelationship(new Uri("xl/workbook.xml", UriKind.Relative), TargetMode.Internal,
					RelationshipNamespace + "/officeDocument");

				string[] sheetIds = new string[workbook._Worksheets.Count];
				for (int i = 0; i < sheetIds.Length; i++)
				{
					string target = "worksheets/sheet" + (i + 1) + ".xml";
					PackagePart sheetPart = package.CreatePart(new Uri("/xl/" + target, UriKind.Relative),
						ContentTypeBase + "worksheet+xml");
					sheetPart.PartData = WriteWorksheet(workbook._Worksheets[i], sheetPart);
					sheetIds[i] = workbookPart.CreateRelationship(new Uri(target, UriKind.Relative),
						TargetMode.Internal, RelationshipNamespace + "/worksheet").Id;
				}

				PackagePart stylesPart = package.CreatePart(new Uri("/xl/styles.xml", UriKind.Relative),
					ContentTypeBase + "styles+xml");
				stylesPart.PartData = WriteStyles();
				workbookPart.CreateRelationship(new Uri("styles.xml", UriKind.Relative), TargetMode.Internal,
					RelationshipNamespace + "/styles");

				PackagePart stringsPart = package.CreatePart(new Uri("/xl/sharedStrings.xml", UriKind.Relative),
					ContentTypeBase + "sharedStrings+xml");
				stringsPart.PartData = WriteSharedStrings();
				workbookPart.CreateRelationship(new Uri("sharedStrings.xml", UriKind.Relative), TargetMode.Internal,
					RelationshipNamespace + "/sharedStrings");

				workbookPart.PartData = WriteWorkbook(sheetIds);

				MemoryStream stream = new MemoryStream();
				package.Save(stream);
				stream.Position = 0;
				return stream;
			}

			#region Workbook part

			byte[] WriteWorkbook(string[] sheetIds)
			{
				return WriteXml(writer =>
				{
					writer.WriteStartElement("workbook", MainNamespace);
					writer.WriteAttributeString("xmlns", "r", null, RelationshipNamespace);
					writer.WriteStartElement("sheets", MainNamespace);
					for (int i = 0; i < sheetIds.Length; i++)
					{
						ExcelWorksheet sheet = workbook._Worksheets[i];
						writer.WriteStartElement("sheet", MainNamespace);
						writer.WriteAttributeString("name", sheet.Name);
						writer.WriteAttributeString("sheetId", (i + 1).ToString(invariant));
						if (sheet._ViewOptions.isHidden)
							writer.WriteAttributeString("state", "hidden");
						writer.WriteAttributeString("id", RelationshipNamespace, sheetIds[i]);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();

					if (workbook.defineCellNameList.Count > 0)
					{
						writer.WriteStartElement("definedNames", MainNamespace);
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
				});
			}

			/// <summary>
			/// The absolute reference of a defined name, such as 'My sheet'!$A$1:$B$2.
			/// </summary>
			string RangeReference(CellName name)
			{
				string sheetName = workbook._Worksheets[name.worksheetInd].Name;
				string reference = "'" + sheetName.Replace("'", "''") + "'!"
					+ AbsoluteReference(name.topLeft.RowIndex, name.topLeft.ColumnIndex);
				if (name.bottomRight.RowIndex != name.topLeft.RowIndex
					|| name.bottomRight.ColumnIndex != name.topLeft.ColumnIndex)
					reference += ":" + AbsoluteReference(name.bottomRight.RowIndex, name.bottomRight.ColumnIndex);
				return reference;
			}

			static string AbsoluteReference(int row, int column)
			{
				return "$" + ColumnName(column) + "$" + (row + 1).ToString(CultureInfo.InvariantCulture);
			}

			#endregion

			#region Sheet parts

			byte[] WriteWorksheet(ExcelWorksheet sheet, PackagePart sheetPart)
			{
				return WriteXml(writer =>
				{
					writer.WriteStartElement("worksheet", MainNamespace);
					writer.WriteAttributeString("xmlns", "r", null, RelationshipNamespace);
					WriteColumns(writer, sheet);
					List<MergedCellRange> merged = WriteSheetData(writer, sheet);
					if (sheet._ProtectedSheet.IsProtected)
						sheet._ProtectedSheet.CreateTagProtection(new XmlDocument()).WriteTo(writer);
					if (merged.Count > 0)
					{
						writer.WriteStartElement("mergeCells", MainNamespace);
						writer.WriteAttributeString("count", merged.Count.ToString(invariant));
						foreach (MergedCellRange range in merged)
						{
							writer.WriteStartElement("mergeCell", MainNamespace);
							writer.WriteAttributeString("ref", CellReference(range.FirstRow, range.FirstColumn)
								+ ":" + CellReference(range.LastRow, range.LastColumn));
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
					if (sheet._ExcelPictureList != null && sheet._ExcelPictureList.Count > 0)
					{
						Uri drawingUri = new Uri("../drawings/drawing" + (++drawingCount) + ".xml", UriKind.Relative);
						sheet._ExcelPictureList.CreateXmlDrawing(package, drawingUri, CompressionOption.Normal);
						Relationship relationship = sheetPart.CreateRelationship(drawingUri, TargetMode.Internal,
							RelationshipNamespace + "/drawing");
						writer.WriteStartElement("drawing", MainNamespace);
						writer.WriteAttributeString("id", RelationshipNamespace, relationship.Id);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				});
			}

			/// <summary>
			/// The cols element from the sheet's column widths (1/256 of a character), each column
			/// with its format.
			/// </summary>
			void WriteColumns(XmlWriter writer, ExcelWorksheet sheet)
			{
				ColumnDescriptor[] columns = sheet.ColumnWidths.Values;
				if (columns.Length == 0)
					return;
				writer.WriteStartElement("cols", MainNamespace);
				foreach (ColumnDescriptor column in columns)
				{
					string index = (column.ColumnIndex + 1).ToString(invariant);
					writer.WriteStartElement("col", MainNamespace);
					writer.WriteAttributeString("min", index);
					writer.WriteAttributeString("max", index);
					writer.WriteAttributeString("width", (column.ColumnWidth / 256.0).ToString(invariant));
					// TODO column style index
					writer.WriteAttributeString("customWidth", "1");
					if (column.Hidden != 0)
						writer.WriteAttributeString("hidden", "1");
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}

			/// <summary>
			/// The sheetData element; returns the merged ranges met on the way, each once.
			/// </summary>
			List<MergedCellRange> WriteSheetData(XmlWriter writer, ExcelWorksheet sheet)
			{
				List<MergedCellRange> merged = new List<MergedCellRange>();
				Dictionary<string, bool> mergedSeen = new Dictionary<string, bool>();
				writer.WriteStartElement("sheetData", MainNamespace);
				// TODO rows and cells
				writer.WriteEndElement();
				return merged;
			}

			int SharedString(string text)
			{
				sharedStringCount++;
				int index;
				if (!sharedStringIndex.TryGetValue(text, out index))
				{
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
				return ColumnName(column) + (row + 1).ToString(CultureInfo.InvariantCulture);
			}

			/// <summary>
			/// The column letters of a zero-based column index: 0 is A, 26 is AA.
			/// </summary>
			static string ColumnName(int column)
			{
				string name = string.Empty;
				for (column++; column > 0; column = (column - 1) / 26)
					name = (char)('A' + (column - 1) % 26) + name;
				return name;
			}

			#endregion

			#region Shared strings part

			byte[] WriteSharedStrings()
			{
				return WriteXml(writer =>
				{
					writer.WriteStartElement("sst", MainNamespace);
					writer.WriteAttributeString("count", sharedStringCount.ToString(invariant));
					writer.WriteAttributeString("uniqueCount", sharedStrings.Count.ToString(invariant));
					foreach (string text in sharedStrings)
					{
						writer.WriteStartElement("si", MainNamespace);
						writer.WriteStartElement("t", MainNamespace);
						if (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[text.Length - 1])))
							writer.WriteAttributeString("xml", "space", null, "preserve");
						writer.WriteString(text);
						writer.WriteEndElement();
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				});
			}

			#endregion

			#region Styles part

			byte[] WriteStyles()
			{
				return WriteXml(writer =>
				{
					writer.WriteStartElement("styleSheet", MainNamespace);
					// TODO
					writer.WriteEndElement();
				});
			}

			#endregion

			/// <summary>
			/// The bytes of an XML part written as UTF-8 without a byte order mark.
			/// </summary>
			static byte[] WriteXml(Action<XmlWriter> write)
			{
				MemoryStream stream = new MemoryStream();
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.Encoding = new UTF8Encoding(false);
				using (XmlWriter writer = XmlWriter.Create(stream, settings))
				{
					writer.WriteStartDocument(true);
					write(writer);
					writer.WriteEndDocument();
				}
				return stream.ToArray();
			}
		}

		#endregion
	}
}
