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
	/// The style of one cell: an XF entry of the workbook with the cell's borders, font and wrap flag.
	/// A cell's own style owns its XF entry, so a change reaches no other cell.
	/// </summary>
	public class ExcelCellStyle
	{
		internal BasicExcelCellStyle BasicStyle;

		/// <summary>
		/// The cell's borders; a line set on a cell of a merged range is set on the range's edge.
		/// </summary>
		public readonly ExcelCellBorders Borders;

		internal ExcelCellFont Font;

		/// <summary>
		/// A style over the XF entry. When the style owns the entry, the entry's border members read
		/// and write this style's Borders.
		/// </summary>
		internal ExcelCellStyle(XF xf, BasicExcelCell cell, bool ownsXF)
		{
			BasicStyle = new BasicExcelCellStyle(xf, cell);
			Borders = new ExcelCellBorders(xf, cell);
			Font = xf.Font;
			if (ownsXF)
				xf.Borders = Borders;
		}

		/// <summary>
		/// The XF entry of the style.
		/// </summary>
		internal XF Xf
		{
			get { return BasicStyle.Xf; }
		}

		internal bool WrapText
		{
			get { return Xf.WrapText; }
			set { Xf.WrapText = value; }
		}
	}

	/// <summary>
	/// An XF entry with its index in the workbook's XF table (the index COLINFO and cell records
	/// write).
	/// </summary>
	internal class BasicExcelCellStyle
	{
		internal XF Xf;

		internal short indXF;

		internal BasicExcelCell ParentCell;

		internal BasicExcelCellStyle(XF xf, BasicExcelCell cell)
		{
			Xf = xf;
			indXF = (short)Math.Max(xf.Index, 0);
			ParentCell = cell;
		}

		internal BasicExcelCellStyle(BasicExcelCellStyle prototype, BasicExcelCell cell)
			: this(prototype.Xf, cell)
		{
		}
	}

	/// <summary>
	/// A font of the workbook (a BIFF8 FONT record or an XLSX font).
	/// </summary>
	public partial class ExcelCellFont
	{
		internal string Name = "Arial";

		/// <summary>
		/// Height in twips (1/20 point).
		/// </summary>
		internal short Height = 200;

		/// <summary>
		/// Boldness, 100..1000: 400 normal, 700 bold.
		/// </summary>
		internal short Weight = 400;

		internal bool Italic;

		internal bool Strikeout;

		internal TypeOfUnderline _Underline;

		internal TypeOfScript Script;

		/// <summary>
		/// The font colour; Color.Empty is the automatic (system) colour, index 0x7FFF.
		/// </summary>
		internal Color _Color = Color.Empty;

		internal byte Family;

		internal byte CharSet;

		internal ExcelCellFont()
		{
		}

		/// <summary>
		/// Reads a FONT record: height, option bits (1 italic, 3 strikeout), colour index, weight,
		/// script, underline, family, character set and the name (a ShortXLUnicodeString).
		/// </summary>
		internal ExcelCellFont(GenericBiff biff)
		{
			byte[] data = biff.Data;
			Height = BitConverter.ToInt16(data, 0);
			short options = BitConverter.ToInt16(data, 2);
			Italic = (options & 0x02) != 0;
			Strikeout = (options & 0x08) != 0;
			ColorIndex = BitConverter.ToInt16(data, 4);
			Weight = BitConverter.ToInt16(data, 6);
			Script = (TypeOfScript)data[8];
			_Underline = (TypeOfUnderline)data[10];
			Family = data[11];
			CharSet = data[12];
			int count = data[14];
			Name = (data[15] & 1) != 0
				? Encoding.Unicode.GetString(data, 16, count * 2)
				: Encoding.GetEncoding(1252).GetString(data, 16, count);
		}

		internal bool Bold
		{
			get { return Weight >= 700; }
			set { Weight = (short)(value ? 700 : 400); }
		}

		/// <summary>
		/// The palette index of the colour (0x7FFF for the automatic colour).
		/// </summary>
		internal short ColorIndex
		{
			get { return _Color.IsEmpty ? (short)0x7FFF : (short)ColorPalette.GetIndex(_Color); }
			set { _Color = ColorPalette.GetColor(value); }
		}

		internal ExcelCellFont Clone()
		{
			return (ExcelCellFont)MemberwiseClone();
		}

		/// <summary>
		/// True when the two fonts look the same.
		/// </summary>
		internal bool SameAs(ExcelCellFont other)
		{
			return Name == other.Name && Height == other.Height && Weight == other.Weight &&
				Italic == other.Italic && Strikeout == other.Strikeout && _Underline == other._Underline &&
				Script == other.Script && _Color == other._Color && Family == other.Family && CharSet == other.CharSet;
		}
	}

	/// <summary>
	/// The workbook's fonts in their order. An XF's FontIndex is a position in this list (a BIFF
	/// font index above 3 is one more, as BIFF has no font 4).
	/// </summary>
	internal partial class ExcelCellFontCollection
	{
		internal List<ExcelCellFont> Fonts;

		internal ExcelCellFontCollection()
		{
			Fonts = new List<ExcelCellFont>();
		}

		/// <summary>
		/// Adds the font; with reuseEqual, not when an equal font is already held.
		/// </summary>
		internal void AddFont(ExcelCellFont font, bool reuseEqual)
		{
			if (!reuseEqual || IndexOf(font) < 0)
				Fonts.Add(font);
		}

		/// <summary>
		/// The position of a font equal to the given one, or -1.
		/// </summary>
		internal int IndexOf(ExcelCellFont font)
		{
			return IndexOf(Fonts, font);
		}

		/// <summary>
		/// The position in the list of a font equal to the given one, or -1.
		/// </summary>
		internal static int IndexOf(List<ExcelCellFont> fonts, ExcelCellFont font)
		{
			for (int i = 0; i < fonts.Count; i++)
				if (fonts[i].SameAs(font))
					return i;
			return -1;
		}

		internal int Count
		{
			get { return Fonts.Count; }
		}

		internal ExcelCellFont this[int index]
		{
			get { return Fonts[index]; }
		}
	}

	/// <summary>
	/// A number format: its index and format string.
	/// </summary>
	internal class Format
	{
		internal int Index;

		internal string FormatString;

		internal Format(int index, string formatString)
		{
			Index = index;
			FormatString = formatString;
		}

		/// <summary>
		/// Reads a FORMAT record: the 2-byte index and an XLUnicodeString.
		/// </summary>
		internal Format(GenericBiff biff)
		{
			BinaryReader reader = new BinaryReader(new MemoryStream(biff.Data));
			Index = reader.ReadUInt16();
			FormatString = StringFactory.ReadComplexString(reader);
		}
	}

	/// <summary>
	/// The number formats by index, built-in ones included.
	/// </summary>
	internal partial class FormatCollection
	{
		internal SortedList<int, Format> Items;

		/// <summary>
		/// Indices below this are built-in formats; a workbook's own formats start here.
		/// </summary>
		internal const int FirstCustomIndex = 164;

		internal FormatCollection()
		{
			Items = new SortedList<int, Format>();
		}

		/// <summary>
		/// Adds the built-in formats that have a format string (MS-XLS 2.4.126).
		/// </summary>
		internal void InitStandartFormatTable()
		{
			string[] table = {
				"General", "0", "0.00", "#,##0", "#,##0.00",
				"\"$\"#,##0_);\\(\"$\"#,##0\\)", "\"$\"#,##0_);[Red]\\(\"$\"#,##0\\)",
				"\"$\"#,##0.00_);\\(\"$\"#,##0.00\\)", "\"$\"#,##0.00_);[Red]\\(\"$\"#,##0.00\\)",
				"0%", "0.00%", "0.00E+00", "# ?/?", "# ??/??", "m/d/yyyy", "d-mmm-yy", "d-mmm", "mmm-yy",
				"h:mm AM/PM", "h:mm:ss AM/PM", "h:mm", "h:mm:ss", "m/d/yyyy h:mm" };
			for (int i = 0; i < table.Length; i++)
				AddFormat(new Format(i, table[i]));
			string[] table37 = {
				"#,##0_);(#,##0)", "#,##0_);[Red](#,##0)", "#,##0.00_);(#,##0.00)", "#,##0.00_);[Red](#,##0.00)",
				"_(* #,##0_);_(* \\(#,##0\\);_(* \"-\"_);_(@_)",
				"_(\"$\"* #,##0_);_(\"$\"* \\(#,##0\\);_(\"$\"* \"-\"_);_(@_)",
				"_(* #,##0.00_);_(* \\(#,##0.00\\);_(* \"-\"??_);_(@_)",
				"_(\"$\"* #,##0.00_);_(\"$\"* \\(#,##0.00\\);_(\"$\"* \"-\"??_);_(@_)",
				"mm:ss", "[h]:mm:ss", "mm:ss.0", "##0.0E+0", "@" };
			for (int i = 0; i < table37.Length; i++)
				AddFormat(new Format(37 + i, table37[i]));
		}

		/// <summary>
		/// Adds the format, replacing one with the same index.
		/// </summary>
		internal void AddFormat(Format format)
		{
			Items[format.Index] = format;
		}

		/// <summary>
		/// The format with the index, or null.
		/// </summary>
		internal Format this[int index]
		{
			get { Format format; return Items.TryGetValue(index, out format) ? format : null; }
		}
	}

	/// <summary>
	/// An extended format (XF): font, number format, alignment, protection, borders and fill of a
	/// cell or of a cell style.
	/// </summary>
	internal class XF
	{
		/// <summary>
		/// Position in the workbook's XF table; -1 until the entry is added.
		/// </summary>
		internal int Index = -1;

		internal int FontIndex;
		internal ExcelCellFont Font;
		internal int FormatIndex;

		/// <summary>
		/// True for a cell-style XF; false for a cell XF.
		/// </summary>
		internal bool IsStyle;

		/// <summary>
		/// The style XF a cell XF inherits from (0xFFF for a style XF).
		/// </summary>
		internal int ParentIndex;

		internal bool Locked = true;
		internal bool Hidden;

		/// <summary>
		/// Horizontal alignment: 0 general, 1 left, 2 centre, 3 right, 4 fill, 5 justify, 6 centre
		/// across selection, 7 distributed.
		/// </summary>
		internal byte HorizontalAlignment;
		internal TypeOfVAlignment VerticalAlignment = TypeOfVAlignment.Bottom;
		internal bool WrapText;

		/// <summary>
		/// Text rotation: 0..90 degrees up, 91..180 down (90 + degrees), 255 vertical text.
		/// </summary>
		internal byte Rotation;
		internal byte Indent;
		internal bool ShrinkToFit;

		/// <summary>
		/// The attribute groups this XF sets rather than inherits (BIFF8 byte 9 bits 2..7).
		/// </summary>
		internal byte UsedAttributes;

		/// <summary>
		/// The fill pattern (BIFF8 fls 0..18; the gradient values come from XLSX).
		/// </summary>
		internal TypeOfFillPattern FillPattern;
		internal Color FillForegroundColor = Color.Empty;
		internal Color FillBackgroundColor = Color.Empty;

		/// <summary>
		/// The borders of the cell whose own style owns this entry; the border members then read and
		/// write them.
		/// </summary>
		internal ExcelCellBorders Borders;

		#region Borders

		byte leftLineStyle, rightLineStyle, topLineStyle, bottomLineStyle, diagonal, diagonalLineStyle;
		Color leftLineColor = Color.Empty, rightLineColor = Color.Empty, topLineColor = Color.Empty,
			bottomLineColor = Color.Empty, diagonalLineColor = Color.Empty;

		internal byte LeftLineStyle
		{
			get { return (object)Borders == null ? leftLineStyle : (byte)Borders.leftLineStyle; }
			set { leftLineStyle = value; if ((object)Borders != null) Borders.leftLineStyle = (TypeOfBorderLine)value; }
		}

		internal byte RightLineStyle
		{
			get { return (object)Borders == null ? rightLineStyle : (byte)Borders.rightLineStyle; }
			set { rightLineStyle = value; if ((object)Borders != null) Borders.rightLineStyle = (TypeOfBorderLine)value; }
		}

		internal byte TopLineStyle
		{
			get { return (object)Borders == null ? topLineStyle : (byte)Borders.topLineStyle; }
			set { topLineStyle = value; if ((object)Borders != null) Borders.topLineStyle = (TypeOfBorderLine)value; }
		}

		internal byte BottomLineStyle
		{
			get { return (object)Borders == null ? bottomLineStyle : (byte)Borders.bottomLineStyle; }
			set { bottomLineStyle = value; if ((object)Borders != null) Borders.bottomLineStyle = (TypeOfBorderLine)value; }
		}

		/// <summary>
		/// Which diagonals show (TypeOfDiagonal).
		/// </summary>
		internal byte Diagonal
		{
			get { return (object)Borders == null ? diagonal : (byte)Borders.diagonal; }
			set { diagonal = value; if ((object)Borders != null) Borders.diagonal = (TypeOfDiagonal)value; }
		}

		internal byte DiagonalLineStyle
		{
			get { return (object)Borders == null ? diagonalLineStyle : (byte)Borders.diagonalLineStyle; }
			set { diagonalLineStyle = value; if ((object)Borders != null) Borders.diagonalLineStyle = (TypeOfBorderLine)value; }
		}

		internal Color LeftLineColor
		{
			get { return (object)Borders == null ? leftLineColor : Borders.leftLineColor; }
			set { leftLineColor = value; if ((object)Borders != null) Borders.leftLineColor = value; }
		}

		internal Color RightLineColor
		{
			get { return (object)Borders == null ? rightLineColor : Borders.rightLineColor; }
			set { rightLineColor = value; if ((object)Borders != null) Borders.rightLineColor = value; }
		}

		internal Color TopLineColor
		{
			get { return (object)Borders == null ? topLineColor : Borders.topLineColor; }
			set { topLineColor = value; if ((object)Borders != null) Borders.topLineColor = value; }
		}

		internal Color BottomLineColor
		{
			get { return (object)Borders == null ? bottomLineColor : Borders.bottomLineColor; }
			set { bottomLineColor = value; if ((object)Borders != null) Borders.bottomLineColor = value; }
		}

		internal Color DiagonalLineColor
		{
			get { return (object)Borders == null ? diagonalLineColor : Borders.diagonalLineColor; }
			set { diagonalLineColor = value; if ((object)Borders != null) Borders.diagonalLineColor = value; }
		}

		#endregion

		internal XF()
		{
		}

		/// <summary>
		/// Reads a BIFF8 XF record (MS-XLS 2.4.353).
		/// </summary>
		internal XF(GenericBiff biff, ExcelCellFontCollection fonts, FormatCollection formats)
		{
			byte[] data = biff.Data;
			int fontIndex = BitConverter.ToUInt16(data, 0);
			FontIndex = fontIndex > 4 ? fontIndex - 1 : fontIndex;
			if (FontIndex < fonts.Count)
				Font = fonts[FontIndex];
			FormatIndex = BitConverter.ToUInt16(data, 2);
			int flags = BitConverter.ToUInt16(data, 4);
			Locked = (flags & 0x01) != 0;
			Hidden = (flags & 0x02) != 0;
			IsStyle = (flags & 0x04) != 0;
			ParentIndex = flags >> 4;
			HorizontalAlignment = (byte)(data[6] & 0x07);
			WrapText = (data[6] & 0x08) != 0;
			VerticalAlignment = (TypeOfVAlignment)((data[6] >> 4) & 0x07);
			Rotation = data[7];
			Indent = (byte)(data[8] & 0x0F);
			ShrinkToFit = (data[8] & 0x10) != 0;
			UsedAttributes = (byte)(data[9] & 0xFC);
			uint border1 = BitConverter.ToUInt32(data, 10);
			uint border2 = BitConverter.ToUInt32(data, 14);
			int fill = BitConverter.ToUInt16(data, 18);
			leftLineStyle = (byte)(border1 & 0x0F);
			rightLineStyle = (byte)((border1 >> 4) & 0x0F);
			topLineStyle = (byte)((border1 >> 8) & 0x0F);
			bottomLineStyle = (byte)((border1 >> 12) & 0x0F);
			leftLineColor = ColorPalette.GetColor((int)(border1 >> 16) & 0x7F);
			rightLineColor = ColorPalette.GetColor((int)(border1 >> 23) & 0x7F);
			diagonal = (byte)(border1 >> 30);
			topLineColor = ColorPalette.GetColor((int)border2 & 0x7F);
			bottomLineColor = ColorPalette.GetColor((int)(border2 >> 7) & 0x7F);
			diagonalLineColor = ColorPalette.GetColor((int)(border2 >> 14) & 0x7F);
			diagonalLineStyle = (byte)((border2 >> 21) & 0x0F);
			FillPattern = (TypeOfFillPattern)((border2 >> 26) & 0x3F);
			FillForegroundColor = ColorPalette.GetColor(fill & 0x7F);
			FillBackgroundColor = ColorPalette.GetColor((fill >> 7) & 0x7F);
		}

		/// <summary>
		/// A copy that is in no table and bound to no borders.
		/// </summary>
		internal XF Clone()
		{
			XF copy = (XF)MemberwiseClone();
			copy.leftLineStyle = LeftLineStyle;
			copy.rightLineStyle = RightLineStyle;
			copy.topLineStyle = TopLineStyle;
			copy.bottomLineStyle = BottomLineStyle;
			copy.diagonal = Diagonal;
			copy.diagonalLineStyle = DiagonalLineStyle;
			copy.leftLineColor = LeftLineColor;
			copy.rightLineColor = RightLineColor;
			copy.topLineColor = TopLineColor;
			copy.bottomLineColor = BottomLineColor;
			copy.diagonalLineColor = DiagonalLineColor;
			copy.Borders = null;
			copy.Index = -1;
			return copy;
		}
	}

	/// <summary>
	/// The workbook's XF table. Each entry knows its position (XF.Index).
	/// </summary>
	internal partial class XFCollection
	{
		internal List<XF> Items;

		internal XFCollection()
		{
			Items = new List<XF>();
		}

		/// <summary>
		/// Appends the entry; an entry that is already in the table is appended as a copy.
		/// </summary>
		internal void AddXF(XF xf)
		{
			if (xf.Index >= 0)
				xf = xf.Clone();
			xf.Index = Items.Count;
			Items.Add(xf);
		}

		internal int Count
		{
			get { return Items.Count; }
		}

		internal XF this[int index]
		{
			get { return Items[index]; }
			set { value.Index = index; Items[index] = value; }
		}
	}

	/// <summary>
	/// Builds a stream of BIFF records from their number and bodies.
	/// </summary>
	internal static class StandartRecords
	{
		internal static Stream Build(RecordID id, params byte[][] bodies)
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			foreach (byte[] body in bodies)
			{
				writer.Write((short)id);
				writer.Write((short)body.Length);
				writer.Write(body);
			}
			stream.Position = 0;
			return stream;
		}
	}

	/// <summary>
	/// The 16 XF records of a new BIFF8 workbook: 15 style XFs (Normal with font 0, then two with
	/// font 1, two with font 2 and ten with font 0) and the default cell XF 15.
	/// </summary>
	internal class StandartXFCollection
	{
		internal StandartXFCollection()
		{
		}

		internal Stream GetData()
		{
			byte[][] records = new byte[16][];
			for (int i = 0; i < 16; i++)
			{
				byte font = (byte)(i == 1 || i == 2 ? 1 : i == 3 || i == 4 ? 2 : 0);
				bool style = i < 15;
				records[i] = new byte[] {
					font, 0, 0, 0, (byte)(style ? 0xF5 : 0x01), (byte)(style ? 0xFF : 0x00), 0x20, 0, 0,
					(byte)(i == 0 || !style ? 0x00 : 0xF4), 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0x20 };
			}
			return StandartRecords.Build(RecordID.XF, records);
		}
	}

	/// <summary>
	/// The 5 FONT records of a new BIFF8 workbook: Arial, 10 points, automatic colour.
	/// </summary>
	internal class StandartFonts
	{
		internal StandartFonts()
		{
		}

		internal Stream GetData()
		{
			byte[] arial = { 0xC8, 0, 0, 0, 0xFF, 0x7F, 0x90, 0x01, 0, 0, 0, 0, 0, 0, 5, 0,
				(byte)'A', (byte)'r', (byte)'i', (byte)'a', (byte)'l' };
			return StandartRecords.Build(RecordID.FONT, arial, arial, arial, arial, arial);
		}
	}

	/// <summary>
	/// The 6 STYLE records of a new BIFF8 workbook: the built-in Comma (XF 16), Comma [0] (17),
	/// Currency (18), Currency [0] (19), Normal (0) and Percent (20) styles.
	/// </summary>
	internal class StandartDefinedStyle
	{
		internal StandartDefinedStyle()
		{
		}

		internal Stream GetData()
		{
			return StandartRecords.Build(RecordID.STYLE,
				new byte[] { 0x10, 0x80, 3, 0xFF }, new byte[] { 0x11, 0x80, 6, 0xFF },
				new byte[] { 0x12, 0x80, 4, 0xFF }, new byte[] { 0x13, 0x80, 7, 0xFF },
				new byte[] { 0x00, 0x80, 0, 0xFF }, new byte[] { 0x14, 0x80, 5, 0xFF });
		}
	}

	/// <summary>
	/// A named cell style (a STYLE record) and its style XF.
	/// </summary>
	internal partial class DefinedStyle
	{
		/// <summary>
		/// The STYLE record's body as read, for writing it back.
		/// </summary>
		internal byte[] Data;

		internal int XFIndex;

		internal DefinedStyle(GenericBiff biff)
		{
			Data = biff.Data;
			XFIndex = BitConverter.ToUInt16(Data, 0) & 0x0FFF;
		}

	}

	/// <summary>
	/// The BIFF8 colour palette and the workbook theme colours.
	/// </summary>
	internal static class ColorPalette
	{
		internal static bool IsInitialized;

		/// <summary>
		/// Indices 0..63: 0..7 the fixed colours, 8..63 the default palette.
		/// </summary>
		static Color[] palette;

		/// <summary>
		/// Theme colours: 0 lt1, 1 dk1, 2 lt2, 3 dk2, 4..9 accent1..accent6.
		/// </summary>
		static Color[] theme;

		static readonly int[] DefaultPalette = {
			0x000000, 0xFFFFFF, 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0xFF00FF, 0x00FFFF,
			0x000000, 0xFFFFFF, 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0xFF00FF, 0x00FFFF,
			0x800000, 0x008000, 0x000080, 0x808000, 0x800080, 0x008080, 0xC0C0C0, 0x808080,
			0x9999FF, 0x993366, 0xFFFFCC, 0xCCFFFF, 0x660066, 0xFF8080, 0x0066CC, 0xCCCCFF,
			0x000080, 0xFF00FF, 0xFFFF00, 0x00FFFF, 0x800080, 0x800000, 0x008080, 0x0000FF,
			0x00CCFF, 0xCCFFFF, 0xCCFFCC, 0xFFFF99, 0x99CCFF, 0xFF99CC, 0xCC99FF, 0xFFCC99,
			0x3366FF, 0x33CCCC, 0x99CC00, 0xFFCC00, 0xFF9900, 0xFF6600, 0x666699, 0x969696,
			0x003366, 0x339966, 0x003300, 0x333300, 0x993300, 0x993366, 0x333399, 0x333333 };

		static readonly int[] DefaultTheme = {
			0xFFFFFF, 0x000000, 0xEEECE1, 0x1F497D, 0x4F81BD, 0xC0504D, 0x9BBB59, 0x8064A2, 0x4BACC6, 0xF79646 };

		internal static void InitPalette()
		{
			palette = new Color[DefaultPalette.Length];
			for (int i = 0; i < palette.Length; i++)
				palette[i] = Color.FromArgb(255, Color.FromArgb(DefaultPalette[i]));
			theme = new Color[DefaultTheme.Length];
			for (int i = 0; i < theme.Length; i++)
				theme[i] = Color.FromArgb(255, Color.FromArgb(DefaultTheme[i]));
			IsInitialized = true;
		}

		/// <summary>
		/// The colour of a palette index; Color.Empty for the system colours (64 and above, 0x7FFF).
		/// </summary>
		internal static Color GetColor(int index)
		{
			if (!IsInitialized)
				InitPalette();
			return index >= 0 && index < palette.Length ? palette[index] : Color.Empty;
		}

		/// <summary>
		/// The palette index of the colour: an equal entry (8..63 first), else the nearest one; 64
		/// (the system colour) for Color.Empty.
		/// </summary>
		internal static int GetIndex(Color color)
		{
			if (color.IsEmpty)
				return 64;
			if (!IsInitialized)
				InitPalette();
			int best = 8, bestDistance = int.MaxValue;
			for (int i = 8; i < palette.Length; i++)
			{
				int r = palette[i].R - color.R, g = palette[i].G - color.G, b = palette[i].B - color.B;
				int distance = r * r + g * g + b * b;
				if (distance < bestDistance)
				{
					best = i;
					bestDistance = distance;
				}
			}
			return best;
		}

		internal static void ReplaceThemeColor(int index, Color color)
		{
			if (!IsInitialized)
				InitPalette();
			theme[index] = Color.FromArgb(255, color);
		}

		internal static Color GetThemeColor(int index)
		{
			if (!IsInitialized)
				InitPalette();
			return theme[index];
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
