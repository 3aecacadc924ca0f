using System;
using System.Xml;
using BELLAVAN.Packaging;

namespace BELLAVAN.Spreadsheet
{
	// TEMPORARY (h-xlswrite): the XML constructors that h-xlsread dropped for h-xlsxread to write,
	// so that this branch builds meanwhile. Delete this file when h-xlsxread's versions are merged.
	internal partial class SST
	{
		internal SST(PackagePart part, ExcelWorkbook workbook) { throw new NotImplementedException(); }
		internal SST(ExcelWorkbook workbook) { throw new NotImplementedException(); }
	}

	internal partial class CellName
	{
		internal CellName(string name, ExcelCellAddress topLeft, ExcelCellAddress bottomRight) { throw new NotImplementedException(); }
	}

	internal partial class HorizontalPageBreakCollection
	{
		internal HorizontalPageBreakCollection(XmlNode node) { throw new NotImplementedException(); }
	}

	internal partial class VerticalPageBreakCollection
	{
		internal VerticalPageBreakCollection(XmlNode node) { throw new NotImplementedException(); }
	}
}
