using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using BELLAVAN.Packaging;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// WorkbookWriter
	/// </summary>
	internal partial class WorkbookWriter
	{
		internal WorkbookWriter(ExcelWorkbook workbook)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Writes the workbook stream and saves it in a compound file.
		/// </summary>
		internal MemoryStream Save()
		{
			throw new NotImplementedException();
		}
	}

}
