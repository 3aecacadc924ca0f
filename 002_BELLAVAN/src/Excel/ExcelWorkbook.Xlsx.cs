using System;
using System.IO;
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
			throw new NotImplementedException();
		}

		#endregion
	}
}
