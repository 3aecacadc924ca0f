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
