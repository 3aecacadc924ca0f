using System.IO;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// <para>
	/// Represents the footer of the worksheet in the Excel. 
	/// Excel provides six footer positions: center footer, 
	/// left footer, right footer, first-page left footer, 
	/// first-page center footer and first-page right footer. 
	/// ExcelFooter can wrap only one footer at a time. 
	/// User will need to use 6 instances of this class.
	/// </para>
	/// <para>
	///		The text of the footer can be formatted
	///		using a few control codes
	///		<list type="table">
	///			<listheader>
	///			<term>Footer formatting control codes</term>
	///			<description>action performed by control code</description>
	///			</listheader>
	///			<item>
	///			<term>.&amp;[date]</term>
	///			<description>Prints the date.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;[time]</term>
	///			<description>Prints the time.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;[page]</term>
	///			<description>Prints the page number.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;[pages]</term>
	///			<description>Prints the page count.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;[file]</term>
	///			<description>Prints the file name without layers.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;[path]</term>
	///			<description>Prints fully qualified path including file name.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;[tab]</term>
	///			<description>Prints the sheet name.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;&amp;</term>
	///			<description>prints an ampersand "&amp;".</description>
	///			</item>
	///			<item>
	///			<term>.&amp;K</term>
	///			<description>Start formatting for "footer" text.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;B</term>
	///			<description>Toggle bold on/off.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;X</term>
	///			<description>Toggle superscript on/off.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;I</term>
	///			<description>Toggle italics on/off.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;Y</term>
	///			<description>Toggle subscipt on/off.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;U</term>
	///			<description>Toggle underline on/off.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;S</term>
	///			<description>Toggle strikethrough on/off.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;"FontName"</term>
	///			<description>Specifies the font name.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;nn</term>
	///			<description>Specifies the font size as a two-digit number</description>
	///			</item>
	///			<item>
	///			<term>.&amp;color</term>
	///			<description>set the RGB color (a six-digit number)</description>
	///			</item>
	///		</list>
	/// <para>
	///		Control codes for the left, center, and right section of the page header or footer
	///</para>
	///	<list type="table">
	///			<listheader>
	///			<term>Left, center, and right section formatting codes</term>
	///			<description>action performed by control code</description>
	///			</listheader>
	///			<item>
	///			<term>.&amp;L</term>
	///			<description>start formatting for "left section" text.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;C</term>
	///			<description>start formatting for "center section" text.</description>
	///			</item>
	///			<item>
	///			<term>.&amp;R</term>
	///			<description>start formatting for "right section" text.</description>
	///			</item>
	///		</list>
	/// <para>
	///		Note that all formatting tags like .&amp;B etc. can be used 
	///		out of order as in .&amp;"Arial Black,Bold"&amp;16Hello.
	/// </para>
	/// <para>
	///		Tags and file names ARE case sensitive. "report.xls" != "Report.xls". Also 
	///		"hello" != "Hello".
	/// </para>
	/// <para>
	///		Note that the total footer size is limited to 256 characters. The size 
	///		is computed _after_ the formatting tags have been resolved. For example, 
	///		the string ".&amp;Cabdefg" has only 7 characters and the entire string 
	///		".&amp;BThis is a demo of huge.&amp;Itext" has only 37 characters. You 
	///		can specify very lengthy file names in the Excel footer if you use the 
	///		file tag ".&amp;file" or absolute path tag ".&amp;path". Note that the 
	///		full path including file name can be fairly lengthy.
	/// </para>
	///	</summary>
	public class ExcelFooter
	{
		/// <summary>
		/// Holds the raw text, formatting tags included; the tags are resolved only when the sheet
		/// is rendered, not here.
		/// </summary>
		private string FooterStr;
		/// <summary>
		/// Parameterized constructor of the ExcelFooter class.
		/// </summary>
		/// <param name="FooterString">
		///		The string with which the footer is to be initialized.
		///	</param>
		public ExcelFooter(string FooterString)
		{
			FooterStr = FooterString;
		}

		/// <summary>
		/// Constructor to create an instance of ExcelFooter class
		/// with inital data from a biff object.
		/// </summary>
		/// <param name="Biff">
		///		Contains the Footer data.
		///	</param>
		/// <exception cref="BELLAVAN.Spreadsheet.ExcelDataFormatException">
		///		If the input footer data is invalid.
		///	</exception>
		internal ExcelFooter( GenericBiff Biff )
		{
			try
			{
				// The stream wraps the record body only, so position 0 is the first byte after the
				// record ID and length.
				MemoryStream Strm = new MemoryStream( Biff.Data );
				BinaryReader Reader = new BinaryReader( Strm );

				// An empty record body means there is no footer text, so the string stays unset
				// instead of being read.
				if ( Strm.Length > 0 )
				{
					FooterStr = StringFactory.ReadComplexString(Reader);
				}
			}
			catch (System.Exception exc)
			{
				// Any failure while reading becomes ExcelDataFormatException, so callers handle a
				// bad footer record through one exception type.
				throw new ExcelDataFormatException("Invalid data of Footer.",exc);
			}
		}
		
		/// <summary>
		/// Gets or sets the footer string, including any
		/// embedded formatting tags.
		/// </summary>
		/// <value>
		///	Footer string.
		/// </value>
		public string FooterString
		{
			get
			{
				return FooterStr;
			}
			set
			{
				FooterStr = value;
			}
		}

		/// <summary>
		/// Null and an exactly empty string count as no footer; text made of spaces still counts
		/// as a footer.
		/// </summary>
		internal bool IsFooter
		{
			get
			{
				if ( string.IsNullOrEmpty(FooterStr) )
				{
					return false;
				}
				else
				{
					return true;
				}
			}
		}

		internal System.IO.MemoryStream GetStream()
		{
			MemoryStream Strm = new MemoryStream();
			BinaryWriter Writer = new BinaryWriter( Strm );
			// The record starts with its ID and then its body length, each written as a 16-bit
			// value.
			Writer.Write((short)RecordID.FOOTER);

			// write the record length
			Writer.Write((short)(FooterStr.Length * 2 + 3));
			// Write the data
			Writer.Write( StringFactory.GetUnicodeBytes(FooterStr, TypeOfInputString.FormulaOrSST));
			// The stream is rewound so the caller reads the record from its first byte.
			Strm.Position = 0;
			return Strm;
		}
		
		/// <summary>
		/// This must match the byte count GetStream writes: the 4-byte ID and length plus the body.
		/// For "Page" the body is 4 * 2 + 3 = 11 bytes, so the total is 15.
		/// </summary>
		internal long StreamLength
		{
			get
			{
				//6 is length of basic record plus 1 for goption.
				return FooterStr.Length * 2 + 7;
			}
		}
	}
}
