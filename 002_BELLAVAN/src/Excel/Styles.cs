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
	/// ExcelCellStyle
	/// </summary>
	internal partial class ExcelCellStyle
	{
		internal BasicExcelCellStyle BasicStyle;

		internal ExcelCellBorders Borders;

		internal ExcelCellFont Font;

		internal bool WrapText;

	}

	/// <summary>
	/// BasicExcelCellStyle
	/// </summary>
	internal partial class BasicExcelCellStyle
	{
		internal BasicExcelCellStyle(XF p0, BasicExcelCell p1)
		{
			throw new NotImplementedException();
		}

		internal BasicExcelCellStyle(BasicExcelCellStyle p0, BasicExcelCell p1)
		{
			throw new NotImplementedException();
		}

		internal short indXF;

	}

	/// <summary>
	/// ExcelCellFont
	/// </summary>
	public partial class ExcelCellFont
	{
		internal ExcelCellFont()
		{
			throw new NotImplementedException();
		}

		internal ExcelCellFont(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal ExcelCellFont(XmlNode p0)
		{
			throw new NotImplementedException();
		}

		internal Color _Color;

		internal TypeOfUnderline _Underline;

	}

	/// <summary>
	/// ExcelCellFontCollection
	/// </summary>
	internal partial class ExcelCellFontCollection
	{
		internal ExcelCellFontCollection()
		{
			throw new NotImplementedException();
		}

		internal void AddFont(ExcelCellFont p0, bool p1)
		{
			throw new NotImplementedException();
		}

		internal void AddXmlFonts(XmlNode p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// Format
	/// </summary>
	internal partial class Format
	{
		internal Format(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// FormatCollection
	/// </summary>
	internal partial class FormatCollection
	{
		internal FormatCollection()
		{
			throw new NotImplementedException();
		}

		internal void InitStandartFormatTable()
		{
			throw new NotImplementedException();
		}

		internal void AddFormat(Format p0)
		{
			throw new NotImplementedException();
		}

		internal void AddXmlFormats(XmlNode p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// XF
	/// </summary>
	internal partial class XF
	{
		internal XF(GenericBiff p0, ExcelCellFontCollection p1, FormatCollection p2)
		{
			throw new NotImplementedException();
		}

		internal Color LeftLineColor;

		internal byte LeftLineStyle;

		internal Color RightLineColor;

		internal byte RightLineStyle;

		internal Color TopLineColor;

		internal byte TopLineStyle;

		internal Color BottomLineColor;

		internal byte BottomLineStyle;

		internal byte Diagonal;

		internal Color DiagonalLineColor;

		internal byte DiagonalLineStyle;

	}

	/// <summary>
	/// XFCollection
	/// </summary>
	internal partial class XFCollection
	{
		internal XFCollection()
		{
			throw new NotImplementedException();
		}

		internal void AddXF(XF p0)
		{
			throw new NotImplementedException();
		}

		internal XF this[int p0]
		{
			get { throw new NotImplementedException(); } set { throw new NotImplementedException(); }
		}

		internal void AddXmlCellXfs(XmlNode p0, ExcelCellFontCollection p1, FormatCollection p2, XmlBorderCollection p3, XmlFillCollection p4, ExcelWorkbook p5)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// StandartXFCollection
	/// </summary>
	internal partial class StandartXFCollection
	{
		internal StandartXFCollection()
		{
			throw new NotImplementedException();
		}

		internal Stream GetData()
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// StandartFonts
	/// </summary>
	internal partial class StandartFonts
	{
		internal StandartFonts()
		{
			throw new NotImplementedException();
		}

		internal Stream GetData()
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// StandartDefinedStyle
	/// </summary>
	internal partial class StandartDefinedStyle
	{
		internal StandartDefinedStyle()
		{
			throw new NotImplementedException();
		}

		internal Stream GetData()
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// DefinedStyle
	/// </summary>
	internal partial class DefinedStyle
	{
		internal DefinedStyle(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal void WriteTo(WorkbookWriter p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// ColorPalette
	/// </summary>
	internal static partial class ColorPalette
	{
		internal static bool IsInitialized;

		internal static void InitPalette()
		{
			throw new NotImplementedException();
		}

		internal static Color GetColor(int p0)
		{
			throw new NotImplementedException();
		}

		internal static void ReplaceThemeColor(int p0, Color p1)
		{
			throw new NotImplementedException();
		}

	}


	/// <summary>
	/// The line style of a cell border.
	/// </summary>
	public enum TypeOfBorderLine : byte
	{
		None = 0,
		Thin = 1,
		Medium = 2,
		Dashed = 3,
		Dotted = 4,
		Thick = 5,
		Double = 6,
		Hair = 7,
		MediumDashed = 8,
		DashDot = 9,
		MediumDashDot = 10,
		DashDotDot = 11,
		MediumDashDotDot = 12,
		SlantedDashDot = 13
	}

	/// <summary>
	/// Which diagonal lines a cell shows.
	/// </summary>
	public enum TypeOfDiagonal : byte
	{
		None = 0,
		Down = 1,
		Up = 2,
		Both = 3
	}

	/// <summary>
	/// The fill pattern of a cell.
	/// </summary>
	internal enum TypeOfFillPattern : byte
	{
		None = 0,
		Solid = 1,
		GradientVertical = 0x20,
		GradientVarticalCenter,
		GradientVerticalRevers,
		GradientHorizontal,
		GradientHorizontalCenter,
		GradientHorizontalRevers,
		GradientDiagonalUp,
		GradientDiagonalUpCenter,
		GradientDiagonalUpRevers,
		GradientDiagonalDown,
		GradientDiagonalDownCenter,
		GradientDiagonalDownRevers,
		GradientFromCornerTopLeft,
		GradientFromCornerTopRight,
		GradientFromCornerBottomLeft,
		GradientFromCornerBottomRigth,
		GradientFromCenter
	}
}
