using System;
using Xml = System.Xml;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// One end of a picture's anchor: the cell (zero-based row and column) and the offset into it.
	/// </summary>
	public class ExcelCellAnchorAddress
	{
		internal int Row;
		internal int RowOffset;
		internal int Column;
		internal int ColumnOffset;

		internal ExcelCellAnchorAddress()
		{
		}

		internal ExcelCellAnchorAddress( Xml.XmlNode XmlAnchorAddress )
		{
			// All four values start at zero; a missing child leaves its value there.
			Row = 0;
			RowOffset = 0;
			Column = 0;
			ColumnOffset = 0;

			foreach( Xml.XmlNode node in XmlAnchorAddress.ChildNodes )
			{
				// Child nodes are matched by their prefixed name, so "xdr:col" only matches when
				// that exact prefix is used.
				switch( node.Name )
				{
					case "xdr:col":
						Column = int.Parse(node.InnerText);
						break;
					case "xdr:colOff":
						ColumnOffset = int.Parse(node.InnerText);
						break;
					case "xdr:row":
						Row = int.Parse(node.InnerText);
						break;
					case "xdr:rowOff":
						RowOffset = int.Parse(node.InnerText);
						break;
				}
			}
		}

		/// <summary>
		/// The values in the order of the drawing's tags: col, colOff, row, rowOff.
		/// </summary>
		internal int this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return Column;
					case 1: return ColumnOffset;
					case 2: return Row;
					default: return RowOffset;
				}
			}
		}
	}
}
