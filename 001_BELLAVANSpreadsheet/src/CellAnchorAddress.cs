using System;
using FormatException = BELLAVAN.Spreadsheet.ExcelDataFormatException;
using Xml = System.Xml;

namespace BELLAVAN.Spreadsheet
{
	struct CellAnchorAddress
	{
		private int Row;
		private int RowOffset;
		private int Column;
		private int ColumnOffset;

		internal CellAnchorAddress( Xml.XmlNode XmlAnchorAddress )
		{
			// A struct constructor must assign every field before it returns, so all four fields
			// start at zero.
			Row = 0;
			RowOffset = 0;
			Column = 0;
			ColumnOffset = 0;

			Xml.XmlNodeList XmlAnchorAddressChildren = XmlAnchorAddress.ChildNodes;

			foreach( Xml.XmlNode node in XmlAnchorAddressChildren )
			{
				// Child nodes are matched by their prefixed name, so "xdr:col" only matches when
				// that exact prefix is used.
				switch( node.Name )
				{
					case "xdr:col":
						break;
				}
			}
		}
	}
}
