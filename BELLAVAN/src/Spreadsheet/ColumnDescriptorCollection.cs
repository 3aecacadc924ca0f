/*
 * Keeps each column's width, hidden flag and style for one worksheet in a SortedList keyed by
 * zero-based column index. Entries come from spreadsheet XML col elements or from binary ColInfo
 * records, and GetStream writes them back as a DEFCOLWIDT record followed by COLINFO records.
 * Widths are stored in 1/256 units, and the public width members convert to and from a scale where
 * 256 stored units equal 7. DefColumnWidth should be set before the XML AddColumnInfo, because
 * columns without a custom width take defColWidth at that moment. The indexer and
 * GetColumnDescriptor add a default entry for a missing column, which changes Count, Values and
 * what GetStream writes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.IO;

namespace BELLAVAN.Spreadsheet
{
	internal class ColumnDescriptorCollection
	{
		ExcelWorksheet parentSheet;
		/// <summary>
		/// Keyed by zero-based column index. It holds only columns that were loaded, set or looked
		/// up; a column without an entry reads as the default width.
		/// </summary>
		SortedList<int, ColumnDescriptor> columnDescriptorList;
		/// <summary>
		/// Default width in 1/256 units; it stays 0 until DefColumnWidth is set.
		/// </summary>
		short defColWidth;

		public ColumnDescriptorCollection(ExcelWorksheet parentSheet)
		{
			this.parentSheet = parentSheet;
			columnDescriptorList = new SortedList<int, ColumnDescriptor>();
		}

		#region Helper methods

		/// <summary>
		/// Reads each child col element of xmlColumnInfo. Attributes are reset for every element,
		/// so an absent one counts as 0, and a later element overwrites entries an earlier one made
		/// for the same column.
		/// </summary>
		public void AddColumnInfo(XmlNode xmlColumnInfo)
		{
			NumberStyles numberStyle = NumberStyles.Any;
			CultureInfo culture = new CultureInfo("en-US", false);

			int min = 0;
			int max = 0;
			double width = 0;
			byte customWidth = 0;
			int style = 0;
			byte hidden = 0;

			foreach (XmlNode xmlItem in xmlColumnInfo.ChildNodes)
			{
				min = 0;
				max = 0;
				width = 0;
				customWidth = 0;
				style = 0;
				hidden = 0;

				foreach (XmlAttribute attr in xmlItem.Attributes)
				{
					switch (attr.Name)
					{
						case "min":
							if (!Int32.TryParse(attr.Value, out min))
							{
								throw new ExcelDataFormatException("Incorrect value of min - attribute. Value of min - attribute = " + attr.Value + ".");
							}
							break;
						case "max":
							if (!Int32.TryParse(attr.Value, out max))
							{
								throw new ExcelDataFormatException("Incorrect value of max - attribute. Value of max - attribute = " + attr.Value + ".");
							}
							break;
						case "width":
							// Parsed with the en-US culture, so a width such as "9.140625" reads
							// the same whatever the current culture is.
							if (!double.TryParse(attr.Value, numberStyle, culture, out width))
							{
								throw new ExcelDataFormatException("Incorrect value of width - attribute. Value of width - attribute = " + attr.Value + ".");
							}
							break;
						case "style":
							if (!int.TryParse(attr.Value, out style))
							{
								throw new ExcelDataFormatException("Incorrect value of width - attribute. Value of width - attribute = " + attr.Value + ".");
							}
							break;
						case "customWidth":
							// Accepts "true" or "false" as well as a numeric byte; any other text,
							// or a number above 255, throws.
							if (!byte.TryParse(attr.Value == "true" ? "1" : attr.Value == "false" ? "0" : attr.Value, out customWidth))
							{
								throw new ExcelDataFormatException("Incorrect value of width - attribute. Value of width - attribute = " + attr.Value + ".");
							}
							break;
						case "hidden":
							if (!byte.TryParse(attr.Value == "true" ? "1" : attr.Value == "false" ? "0" : attr.Value, out hidden))
							{
								throw new ExcelDataFormatException("Incorrect value of hidden - attribute. Value of hidden - attribute = " + attr.Value + ".");
							}
							break;
						// These attributes are accepted but not kept; any attribute not listed
						// here throws in the default case.
						case "outlineLevel":
							break;
						case "phonetic":
							break;
						case "bestFit":
							break;
						case "collapsed":
							break;
						default:
							throw new ExcelDataFormatException("Unknown attribute of col tag. Name of unknown attribute - " + attr.Name + ".");
					}
				}
				const int maxColumnNumber = 16384;
				if (min < 0 || max > maxColumnNumber)
				{
					throw new ExcelDataFormatException("Incorrect range of col tag. Value of min - attribute = " + min + ", value of max - attribute = " + max + ".");
				}
				if (style < 0)
				{
					throw new ExcelDataFormatException("Incorrect value of style - attribute. Value of style - attribute = " + style + ".");
				}
				// A custom width is in characters and becomes 1/256 units, e.g. 9.140625 * 256 =
				// 2340. Without customWidth="1" the given width is dropped and the current
				// defColWidth is used instead.
				if (customWidth == 1)
				{
					width *= 256;
				}
				else
				{
					width = defColWidth;
				}
				// min and max are one-based while keys are zero-based: min=2, max=4 fills keys 1,
				// 2 and 3, each with its own style object.
				for (int i = min; i <= max; i++)
				{
					// The style attribute counts from FirstXmlCellXF in the workbook's XF table,
					// hence the offset.
					BasicExcelCellStyle cellStyle = new BasicExcelCellStyle(parentSheet.parentWbook.XfTable[style + XFCollection.FirstXmlCellXF], new BasicExcelCell(parentSheet));
					ColumnDescriptor columnDescriptor = new ColumnDescriptor(i - 1, (int)width, hidden, cellStyle);
					columnDescriptorList[i - 1] = columnDescriptor;
				}
			}
		}

		/// <summary>
		/// Binary record path: FirstColumn and LastColumn are already zero-based, Width is stored
		/// as given, and XFIndex indexes the XF table with no offset.
		/// </summary>
		public void AddColumnInfo(ColInfo colInfo)
		{
			ColumnDescriptor columnDescriptor;
			for (int i = colInfo.FirstColumn; i <= colInfo.LastColumn; i++)
			{
				BasicExcelCellStyle cellStyle = new BasicExcelCellStyle(parentSheet.parentWbook.XfTable[colInfo.XFIndex], new BasicExcelCell(parentSheet));
				columnDescriptor = new ColumnDescriptor(i, colInfo.Width, colInfo.Hidden, cellStyle);
				columnDescriptorList[i] = columnDescriptor;
			}
		}

		/// <summary>
		/// Converts 1/256 units to the caller's scale and rounds any fraction up: 2600 gives
		/// 2600/256*7 = 71.09, returned as 72. A column without an entry gets DefColumnWidth
		/// instead, which truncates.
		/// </summary>
		public int GetColumnWidth(int colIndex)
		{
			if (columnDescriptorList.ContainsKey(colIndex))
			{
				double doubleWidth = ((double)columnDescriptorList[colIndex].ColumnWidth) / 256;
				double floatWidth = doubleWidth * 7;
				double integerPart = Math.Truncate(floatWidth);
				if (floatWidth - integerPart != 0) integerPart++;
				return (int)integerPart;
			}
			else
			{
				return DefColumnWidth;
			}
		}

		public void SetColumnWidth(int colIndex, int colWidth)
		{
			// A width equal to DefColumnWidth only resets an existing entry and never creates one.
			if (colWidth == DefColumnWidth)
			{
				SetDefColumnWidth(colIndex);
				return;
			}
			// Inverse of GetColumnWidth, rounded to the nearest unit: 70 gives 2560. A colWidth of
			// 896 or more yields at least 32768, and Convert.ToInt16 throws OverflowException.
			short width = Convert.ToInt16(colWidth / 7.0 * 256);
			if (columnDescriptorList.ContainsKey(colIndex))
			{
				ColumnDescriptor column = columnDescriptorList[colIndex];
				column.ColumnWidth = width;
				columnDescriptorList[colIndex] = column;
			}
			else
			{
				BasicExcelCellStyle style = new BasicExcelCellStyle(this.parentSheet.defaultStyle.BasicStyle, new BasicExcelCell(this.parentSheet));
				ColumnDescriptor column = new ColumnDescriptor(colIndex, width, 0, style);
				columnDescriptorList[colIndex] = column;
			}
		}

		/// <summary>
		/// Does nothing for a column without an entry, since such a column already reads as the
		/// default.
		/// </summary>
		public void SetDefColumnWidth(int colIndex)
		{
			if (columnDescriptorList.ContainsKey(colIndex))
			{
				ColumnDescriptor column = columnDescriptorList[colIndex];
				column.ColumnWidth = defColWidth;
				columnDescriptorList[colIndex] = column;
			}
		}

		/// <summary>
		/// Unlike GetColumnWidth, this adds a new default entry for a missing column, so the call
		/// can raise Count.
		/// </summary>
		public ColumnDescriptor GetColumnDescriptor(int index)
		{
			if (!columnDescriptorList.ContainsKey(index))
			{
				BasicExcelCellStyle style = new BasicExcelCellStyle(this.parentSheet.defaultStyle.BasicStyle, new BasicExcelCell(this.parentSheet));
				ColumnDescriptor column = new ColumnDescriptor(index, defColWidth, 0, style);
				columnDescriptorList[index] = column;
			}

			return columnDescriptorList[index];
		}

		internal void RemoveColumnInfo(int index)
		{
			// Keys is a live view, so keys[i] reflects each removal and insertion below. Example:
			// keys 1, 3, 4 with index 1 become 2, 3. If index has no entry, the keys above it
			// still move down.
			IList<int> keys = columnDescriptorList.Keys;
			ColumnDescriptor tempColumn;
			// The removed column's entry goes first, so each move below keeps the count and the
			// positions of the keys not yet visited.
			columnDescriptorList.Remove(index);
			for (int i = 0; i < keys.Count; i++)
			{
				// Works upward, so each entry above index moves onto the key one lower than it
				// had.
				if (keys[i] > index)
				{
					tempColumn = columnDescriptorList[keys[i]];
					tempColumn.ColumnIndex--;
					columnDescriptorList.Remove(keys[i]);
					columnDescriptorList[tempColumn.ColumnIndex] = tempColumn;
				}
			}
		}

		internal void InsertColumnDescriptor(int index, ColumnDescriptor descriptor)
		{
			// Moves each key from index up one higher, the highest first, so none is overwritten
			// before it is moved.
			IList<int> keys = columnDescriptorList.Keys;
			for (int i = keys.Count - 1; i >= 0 && keys[i] >= index; i--)
			{
				columnDescriptorList[keys[i]].ColumnIndex++;
				columnDescriptorList[keys[i] + 1] = columnDescriptorList[keys[i]];
				columnDescriptorList.Remove(keys[i]);
			}
			// The descriptor is stored as given; its ColumnIndex is not set here.
			columnDescriptorList[index] = descriptor;
		}

		public MemoryStream GetStream()
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write((short)RecordID.DEFCOLWIDT);
			writer.Write((short)2);
			// Integer steps throughout: a defColWidth of 2560 gives 70, then 8.
			writer.Write((short)((defColWidth * 7) / 256 / 8));
			int[] col;
			// Only the 255 lowest keys are written; any entries above them are left out of the
			// stream.
			if (columnDescriptorList.Keys.Count < 255)
			{
				col = new int[columnDescriptorList.Count];
				columnDescriptorList.Keys.CopyTo(col, 0);
			}
			else
			{
				col = new int[255];
				for (int i = 0; i < 255; i++)
				{
					col[i] = columnDescriptorList.Keys[i];
				}
			}
			for (int i = 0; i < col.Length; i++)
			{
				// Each entry gets its own record covering one column, with first and last index
				// both set to its key.
				writer.Write((short)RecordID.COLINFO);//indentifier of record
				writer.Write((short)(12));//length of record
				writer.Write((short)(col[i]));//index of first column
				writer.Write((short)(col[i]));//index of last column
				writer.Write((short)columnDescriptorList[col[i]].ColumnWidth);//width of column
				writer.Write(columnDescriptorList[col[i]].ColumnStyle.indXF);//index of style of column
				writer.Write((short)(columnDescriptorList[col[i]].Hidden));//hidden column or not
				writer.Write((short)(0));//outline level
			}
			// Rewound so the caller reads from the start.
			stream.Seek(0, SeekOrigin.Begin);
			return stream;
		}

		#endregion

		public ColumnDescriptor this[int index]
		{
			get
			{
				if (columnDescriptorList.ContainsKey(index))
				{
					return columnDescriptorList[index];
				}
				else
				{
					// Unlike GetColumnDescriptor, the new entry gets the sheet's default
					// BasicStyle object itself rather than a new BasicExcelCellStyle built from
					// it.
					BasicExcelCellStyle style = this.parentSheet.defaultStyle.BasicStyle;
					columnDescriptorList[index] = new ColumnDescriptor(index, defColWidth, 0, style);
					return columnDescriptorList[index];
				}
			}
		}

		public ColumnDescriptor[] Values
		{
			get
			{
				ColumnDescriptor[] descriptorsArray = new ColumnDescriptor[columnDescriptorList.Count];
				columnDescriptorList.Values.CopyTo(descriptorsArray, 0);
				return descriptorsArray;
			}
		}

		public int Count
		{
			get
			{
				return columnDescriptorList.Count;
			}
		}

		public short DefColumnWidth
		{
			get
			{
				// Integer division drops the fraction before scaling: 2600 gives 10, returned as
				// 70.
				short intWidth = (short)(defColWidth / 256);
				return (short)(intWidth * 7);
			}
			set
			{
				if (value < 0 || value > 32767)
				{
					throw new ExcelException("Incorrect width of column.");
				}
				// 70 is stored as 2560. Values above 895 overflow Int16, and Convert.ToInt16
				// throws OverflowException.
				defColWidth = Convert.ToInt16(value / 7.0 * 256);
			}
		}

		public long StreamLength
		{
			get
			{
				if (columnDescriptorList.Count < 255)
				{
					// Matches GetStream's 255-record limit: 255 or more entries give 6 + 255*16 =
					// 4086.
					return 6 + columnDescriptorList.Count * (12 + 4);//6 - header, 16 - each record size
				}
				else
				{
					return 6 + 255 * (12 + 4);
				}
			}
		}
	}
}
