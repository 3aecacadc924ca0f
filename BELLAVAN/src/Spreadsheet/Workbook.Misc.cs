using System;

namespace BELLAVAN.Spreadsheet
{
	#region Exceptions

	/// <summary>
	/// An error of the spreadsheet library.
	/// </summary>
	public class ExcelException : Exception
	{
		public ExcelException(string message) : base(message) { }

		public ExcelException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>
	/// A workbook's data does not have the format the reader expects.
	/// </summary>
	public class ExcelDataFormatException : ExcelException
	{
		public ExcelDataFormatException(string message) : base(message) { }

		public ExcelDataFormatException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>
	/// An index into one of the workbook's tables is out of range.
	/// </summary>
	public class ExcelIndexException : ExcelException
	{
		public ExcelIndexException(string message) : base(message) { }
	}

	#endregion

	#region Progress

	/// <summary>
	/// Handles the progress of reading a workbook.
	/// </summary>
	public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

	/// <summary>
	/// The share of the reading done since the last event.
	/// </summary>
	public class ProgressEventArgs : EventArgs
	{
		private readonly float percent;

		internal ProgressEventArgs(float percent)
		{
			this.percent = percent;
		}

		/// <summary>
		/// Percent of the whole read that this step adds; the steps of one read add up to 100.
		/// </summary>
		public float Percent
		{
			get { return percent; }
		}
	}

	#endregion

	#region Licence

	/// <summary>
	/// The licence check that every new workbook passes first.
	/// </summary>
	internal static class Serial
	{
		/// <summary>
		/// The licence code given to ExcelWorkbook.SetLicenseCode.
		/// </summary>
		internal static string SerialKey;

		/// <summary>
		/// Set once a licence code has been verified. This source holds no way to verify a code,
		/// so nothing in the library sets it.
		/// </summary>
		internal static bool Verified;

		/// <summary>
		/// Throws unless the licence has been verified.
		/// </summary>
		internal static void Check()
		{
			if (!Verified)
				throw new ExcelException("A valid licence code is needed to use the spreadsheet library.");
		}
	}

	#endregion
}
