using System.Data;
using BELLAVAN.Spreadsheet;
using Xunit;

namespace BELLAVAN.Tests
{
	/// <summary>
	/// The tests begin behind the licence check: the test assembly itself marks the licence as
	/// verified, as nothing in the library does.
	/// </summary>
	public static class Licence
	{
		static Licence()
		{
			Serial.Verified = true;
		}

		/// <summary>
		/// Called first by every test class that makes a workbook.
		/// </summary>
		public static void Verified()
		{
		}

		/// <summary>
		/// The table the page (Default.aspx.cs) builds on its first load.
		/// </summary>
		public static DataTable PageTable()
		{
			DataTable table = new DataTable();
			foreach (string column in new[] { "N", "First Name", "Last Name", "Sex", "Birth Date", "Occupation" })
				table.Columns.Add(column);
			table.Rows.Add("1", "Rodney", "Johnson", "M", "06.07.1964", "Adult literacy teacher");
			table.Rows.Add("2", "Connie", "King", "F", "07.19.1989", "Occupational health and safety technician");
			table.Rows.Add("3", "Steven", "Gray", "M", "12.24.1977", "Telephone repairer");
			table.Rows.Add("4", "Cynthia", "Manigault", "F", "03.19.1969", "Employee assistance plan manager");
			table.Rows.Add("5", "Gracie", "Salas", "F", "07.26.1967", "Heavy vehicle service technician");
			return table;
		}
	}

	/// <summary>
	/// Tests that change the licence flag run alone.
	/// </summary>
	[CollectionDefinition("Licence", DisableParallelization = true)]
	public class LicenceCollection
	{
	}

	[Collection("Licence")]
	public class LicenceTests
	{
		[Fact]
		public void NewWorkbookIsRefusedWithoutVerifiedLicence()
		{
			Licence.Verified();
			Serial.Verified = false;
			try
			{
				ExcelWorkbook.SetLicenseCode("ANY-CODE");
				ExcelException error = Assert.Throws<ExcelException>(() => new ExcelWorkbook());
				Assert.Contains("licence", error.Message);
			}
			finally
			{
				Serial.Verified = true;
			}
		}
	}
}
