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
	/// One BIFF record: its number, its length and its body.
	/// </summary>
	internal class GenericBiff
	{
		/// <summary>
		/// Reads one record (2-byte number, 2-byte length, body) from the stream.
		/// </summary>
		internal GenericBiff(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);
			Id = reader.ReadInt16();
			Length = reader.ReadUInt16();
			Data = reader.ReadBytes(Length);
			if (Data.Length != Length)
				throw new ExcelDataFormatException("The record 0x" + Id.ToString("X4") + " ends before its length.");
		}

		internal short Id;

		internal byte[] Data;

		internal int Length;

		/// <summary>
		/// The decrypter that decrypted this record; the records read along with it (the CONTINUE
		/// records of an SST, the STRING record after a FORMULA) are decrypted with it too.
		/// </summary>
		internal BiffDecrypter Decrypter;
	}

	/// <summary>
	/// Reads and writes the strings of BIFF8 records.
	/// </summary>
	internal static class StringFactory
	{
		/// <summary>
		/// Reads an XLUnicodeString: a 2-byte character count, an option byte (bit 0: two bytes a
		/// character; bit 2: an extended string with a 4-byte size; bit 3: rich text with a 2-byte
		/// run count), then the characters; the runs and the extended data are skipped.
		/// </summary>
		internal static string ReadComplexString(BinaryReader reader)
		{
			int count = reader.ReadUInt16();
			byte options = reader.ReadByte();
			int runs = (options & 0x08) != 0 ? reader.ReadUInt16() : 0;
			int extSize = (options & 0x04) != 0 ? reader.ReadInt32() : 0;
			string result = (options & 0x01) != 0
				? Encoding.Unicode.GetString(reader.ReadBytes(count * 2))
				: Encoding.GetEncoding(1252).GetString(reader.ReadBytes(count));
			if (runs > 0)
				reader.ReadBytes(runs * 4);
			if (extSize > 0)
				reader.ReadBytes(extSize);
			return result;
		}

		/// <summary>
		/// Gives a string's bytes as a record holds them: for a link, a description and a
		/// null-terminated string its 4-byte character count (the terminator included) and the
		/// UTF-16 characters with a 2-byte terminator; for a formula or SST string its 2-byte
		/// character count, the option byte 1 and the UTF-16 characters.
		/// </summary>
		internal static byte[] GetUnicodeBytes(string text, TypeOfInputString type)
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			if (type == TypeOfInputString.FormulaOrSST)
			{
				writer.Write((ushort)text.Length);
				writer.Write((byte)1);
				writer.Write(Encoding.Unicode.GetBytes(text));
			}
			else
			{
				writer.Write(text.Length + 1);
				writer.Write(Encoding.Unicode.GetBytes(text));
				writer.Write((short)0);
			}
			return stream.ToArray();
		}
	}

	/// <summary>
	/// Reads a record's body and the CONTINUE records that follow it as one run of bytes. Where a
	/// string's characters go on in a CONTINUE record, that record begins with a fresh option byte.
	/// </summary>
	internal class ContinuedRecordReader
	{
		readonly List<byte[]> parts = new List<byte[]>();
		int part;
		int position;

		/// <summary>
		/// Takes the record and reads the CONTINUE records after it from the stream, decrypting them
		/// with the record's decrypter when the stream is encrypted.
		/// </summary>
		internal ContinuedRecordReader(GenericBiff biff, Stream stream)
		{
			parts.Add(biff.Data);
			while (stream.Length - stream.Position >= 4 && PeekId(stream) == (short)RecordID.CONTINUE)
			{
				GenericBiff next = new GenericBiff(stream);
				if (biff.Decrypter != null)
					next = biff.Decrypter.Decrypt(next);
				parts.Add(next.Data);
			}
		}

		/// <summary>
		/// The number of the next record in the stream, which stays where it is.
		/// </summary>
		internal static short PeekId(Stream stream)
		{
			int low = stream.ReadByte();
			int high = stream.ReadByte();
			stream.Position -= 2;
			return (short)(low | (high << 8));
		}

		bool AtPartEnd
		{
			get { return position >= parts[part].Length; }
		}

		void NextPart()
		{
			if (part + 1 >= parts.Count)
				throw new ExcelDataFormatException("A record ends before its data.");
			part++;
			position = 0;
		}

		internal byte ReadByte()
		{
			while (AtPartEnd)
				NextPart();
			return parts[part][position++];
		}

		internal int ReadUInt16()
		{
			return ReadByte() | (ReadByte() << 8);
		}

		internal int ReadInt32()
		{
			return ReadUInt16() | (ReadUInt16() << 16);
		}

		internal void Skip(int count)
		{
			for (int i = 0; i < count; i++)
				ReadByte();
		}

		/// <summary>
		/// Reads the characters of a string, one or two bytes each; a CONTINUE record on the way
		/// begins with the option byte of the characters in it.
		/// </summary>
		internal string ReadChars(int count, bool twoBytes)
		{
			StringBuilder builder = new StringBuilder(count);
			for (int i = 0; i < count; i++)
			{
				if (AtPartEnd)
				{
					NextPart();
					twoBytes = (ReadByte() & 0x01) != 0;
				}
				builder.Append(twoBytes ? (char)ReadUInt16() : Encoding1252.GetChars(new byte[] { ReadByte() })[0]);
			}
			return builder.ToString();
		}

		static readonly Encoding Encoding1252 = Encoding.GetEncoding(1252);
	}

	/// <summary>
	/// The shared string table: the strings that LABELSST cells refer to by index.
	/// </summary>
	internal partial class SST
	{
		internal List<SstEntry> RichStringList = new List<SstEntry>();

		/// <summary>
		/// Reads the SST record and its CONTINUE records: the total and unique counts, then each
		/// string with its options, its rich-text runs (character index and font index) and its
		/// extended data, which is skipped.
		/// </summary>
		internal SST(GenericBiff biff, MemoryStream workbookStream, ExcelCellFontCollection fonts, ExcelWorkbook workbook)
		{
			ContinuedRecordReader reader = new ContinuedRecordReader(biff, workbookStream);
			reader.ReadInt32();
			int unique = reader.ReadInt32();
			for (int i = 0; i < unique; i++)
			{
				int count = reader.ReadUInt16();
				byte options = reader.ReadByte();
				int runs = (options & 0x08) != 0 ? reader.ReadUInt16() : 0;
				int extSize = (options & 0x04) != 0 ? reader.ReadInt32() : 0;
				string text = reader.ReadChars(count, (options & 0x01) != 0);
				if (runs == 0)
				{
					reader.Skip(extSize);
					RichStringList.Add(new SstEntry(text));
					continue;
				}
				int[] starts = new int[runs];
				int[] fontIndexes = new int[runs];
				for (int r = 0; r < runs; r++)
				{
					starts[r] = reader.ReadUInt16();
					fontIndexes[r] = reader.ReadUInt16();
				}
				reader.Skip(extSize);
				List<RichTextStruct> richString = new List<RichTextStruct>();
				if (starts[0] > 0)
					richString.Add(NewRun(text.Substring(0, Math.Min(starts[0], text.Length)), 0, fonts));
				for (int r = 0; r < runs; r++)
				{
					int from = Math.Min(starts[r], text.Length);
					int to = r + 1 < runs ? Math.Min(starts[r + 1], text.Length) : text.Length;
					if (to > from)
						richString.Add(NewRun(text.Substring(from, to - from), fontIndexes[r], fonts));
				}
				RichStringList.Add(new SstEntry(richString));
			}
		}

		/// <summary>
		/// A run of rich text with the font of a BIFF font index (the records skip index 4).
		/// </summary>
		static RichTextStruct NewRun(string text, int fontIndex, ExcelCellFontCollection fonts)
		{
			int index = fontIndex > 4 ? fontIndex - 1 : fontIndex;
			RichTextStruct run = new RichTextStruct(text, index < fonts.Count ? fonts[index] : null);
			run.IndFont = index;
			return run;
		}
	}

	/// <summary>
	/// One string of the shared string table: plain text, or rich text as runs of text each with its font.
	/// </summary>
	internal class SstEntry
	{
		internal string Text;

		/// <summary>
		/// The runs of a rich string; null for a plain one.
		/// </summary>
		internal List<RichTextStruct> RichString;

		internal SstEntry(string text)
		{
			Text = text;
		}

		internal SstEntry(List<RichTextStruct> richString)
		{
			RichString = richString;
		}

		internal bool IsRichString
		{
			get { return RichString != null; }
		}

		/// <summary>
		/// The whole text (of a rich string, its runs joined).
		/// </summary>
		public override string ToString()
		{
			if (RichString == null)
				return Text;
			StringBuilder builder = new StringBuilder();
			foreach (RichTextStruct run in RichString)
				builder.Append(run._RichString);
			return builder.ToString();
		}
	}

	#region Workbook globals

	/// <summary>
	/// The BOF record that opens a substream: its BIFF version and the kind of substream.
	/// </summary>
	internal class BeginOfFile
	{
		internal int Version;

		internal TypeBOF Type;

		internal BeginOfFile(GenericBiff biff)
		{
			Version = BitConverter.ToUInt16(biff.Data, 0);
			Type = (TypeBOF)BitConverter.ToUInt16(biff.Data, 2);
		}
	}

	/// <summary>
	/// A BOUNDSHEET record: a sheet's name and whether it is hidden.
	/// </summary>
	internal class BoundSheet
	{
		internal string Name;

		/// <summary>
		/// The sheet's state: 0 visible, 1 hidden, 2 very hidden.
		/// </summary>
		internal int State;

		/// <summary>
		/// Reads the stream position of the sheet's BOF (4 bytes, not needed here), the state byte,
		/// the sheet type byte and the name (1-byte character count, option byte, characters).
		/// </summary>
		internal BoundSheet(GenericBiff biff)
		{
			State = biff.Data[4] & 0x03;
			Name = ReadShortString(biff.Data, 6);
		}

		/// <summary>
		/// Reads a ShortXLUnicodeString: a 1-byte character count, the option byte and the characters.
		/// </summary>
		internal static string ReadShortString(byte[] data, int offset)
		{
			int count = data[offset];
			return (data[offset + 1] & 0x01) != 0
				? Encoding.Unicode.GetString(data, offset + 2, count * 2)
				: Encoding.GetEncoding(1252).GetString(data, offset + 2, count);
		}
	}

	/// <summary>
	/// The workbook's BOUNDSHEET records in the order of the sheets.
	/// </summary>
	internal class BoundSheetCollection
	{
		readonly List<BoundSheet> sheets = new List<BoundSheet>();

		internal BoundSheetCollection()
		{
		}

		internal void AddBoundSheet(BoundSheet sheet)
		{
			sheets.Add(sheet);
		}

		internal BoundSheet this[int index]
		{
			get { return sheets[index]; }
		}
	}

	/// <summary>
	/// The WINDOW1 record: the workbook window's position and size, its options, the active and
	/// first visible tab, the number of selected tabs and the tab bar's width ratio.
	/// </summary>
	internal class Window1
	{
		internal short Left = 0x0168;
		internal short Top = 0x010E;
		internal short Width = 0x3A5C;
		internal short Height = 0x23BE;
		internal short Options = 0x0038;
		internal short FirstVisibleSheet;
		internal short TabRatio = 0x0258;

		/// <summary>
		/// The window of a new workbook.
		/// </summary>
		internal Window1()
		{
		}

		internal Window1(GenericBiff biff)
		{
			BinaryReader reader = new BinaryReader(new MemoryStream(biff.Data));
			Left = reader.ReadInt16();
			Top = reader.ReadInt16();
			Width = reader.ReadInt16();
			Height = reader.ReadInt16();
			Options = reader.ReadInt16();
			reader.ReadInt16();		// the active sheet, which the sheets' WINDOW2 records tell
			FirstVisibleSheet = reader.ReadInt16();
			reader.ReadInt16();		// the number of selected sheets
			TabRatio = reader.ReadInt16();
		}
	}

	/// <summary>
	/// The WINDOW2 record of a sheet: its view options (bit 9: the sheet is the active one).
	/// </summary>
	internal class Window2
	{
		internal int option;

		internal Window2(GenericBiff biff)
		{
			option = BitConverter.ToUInt16(biff.Data, 0);
		}
	}

	/// <summary>
	/// The DATEMODE record: whether dates count from 1904 instead of 1900.
	/// </summary>
	internal class DateMode
	{
		internal bool Is1904;

		/// <summary>
		/// The 1900 date system of a new workbook.
		/// </summary>
		internal DateMode()
		{
		}

		internal DateMode(GenericBiff biff)
		{
			Is1904 = BitConverter.ToUInt16(biff.Data, 0) != 0;
		}
	}

	#endregion

	#region References to sheets and defined names

	/// <summary>
	/// A SUPBOOK record: a workbook that 3-D references point to, this one (internal) or another.
	/// </summary>
	internal class Supbook
	{
		internal Supbook(GenericBiff biff)
		{
		}

		/// <summary>
		/// The workbook itself with its number of sheets.
		/// </summary>
		internal Supbook(int sheetCount)
		{
		}
	}

	/// <summary>
	/// An EXTERNSHEET record: the list of sheet ranges (each of a SUPBOOK) that 3-D references
	/// name by their index in it.
	/// </summary>
	internal class ExternSheet
	{
		internal List<RefStructures> Refs = new List<RefStructures>();

		internal ExternSheet(GenericBiff biff)
		{
			int count = BitConverter.ToUInt16(biff.Data, 0);
			for (int i = 0; i < count && 2 + i * 6 + 6 <= biff.Length; i++)
			{
				int offset = 2 + i * 6;
				Refs.Add(new RefStructures(BitConverter.ToInt16(biff.Data, offset),
					BitConverter.ToInt16(biff.Data, offset + 2), BitConverter.ToInt16(biff.Data, offset + 4)));
			}
		}
	}

	/// <summary>
	/// One entry of EXTERNSHEET: a SUPBOOK index and the first and last sheet it spans (-2 for a
	/// deleted sheet).
	/// </summary>
	internal class RefStructures
	{
		internal short IndSupbook;

		internal short IndFirstSheet;

		internal short IndLastSheet;

		internal RefStructures(short indSupbook, short indFirstSheet, short indLastSheet)
		{
			IndSupbook = indSupbook;
			IndFirstSheet = indFirstSheet;
			IndLastSheet = indLastSheet;
		}
	}

	/// <summary>
	/// The workbook's SUPBOOK records and EXTERNSHEET entries, which 3-D references and names use.
	/// </summary>
	internal class _3DRefCollection
	{
		internal List<Supbook> Supbooks = new List<Supbook>();

		internal List<RefStructures> Refs = new List<RefStructures>();

		internal _3DRefCollection()
		{
		}

		/// <summary>
		/// Adds a SUPBOOK and gives its index.
		/// </summary>
		internal int Add(Supbook supbook)
		{
			Supbooks.Add(supbook);
			return Supbooks.Count - 1;
		}

		/// <summary>
		/// Adds the entries of an EXTERNSHEET record and gives the number of entries.
		/// </summary>
		internal int Add(ExternSheet externSheet)
		{
			Refs.AddRange(externSheet.Refs);
			return Refs.Count;
		}

		/// <summary>
		/// Adds an EXTERNSHEET entry and gives its index.
		/// </summary>
		internal int Add(RefStructures reference)
		{
			Refs.Add(reference);
			return Refs.Count - 1;
		}

		internal RefStructures GetExternSheet(int index)
		{
			if (index < 0 || index >= Refs.Count)
				throw new ExcelIndexException("There is no external sheet reference " + index + ".");
			return Refs[index];
		}
	}

	/// <summary>
	/// A defined name and the cell range it stands for.
	/// </summary>
	internal partial class CellName
	{
		/// <summary>
		/// The names of the built-in names by their one-byte code.
		/// </summary>
		internal static readonly string[] BuiltInNames = {
			"_xlnm.Consolidate_Area", "_xlnm.Auto_Open", "_xlnm.Auto_Close", "_xlnm.Extract", "_xlnm.Database",
			"_xlnm.Criteria", "Print_Area", "_xlnm.Print_Titles", "_xlnm.Recorder", "_xlnm.Data_Form",
			"_xlnm.Auto_Activate", "_xlnm.Auto_Deactivate", "_xlnm.Sheet_Title", "_xlnm._FilterDatabase" };

		/// <summary>
		/// The worksheet the name's range lies on; -1 when the name is no cell range.
		/// </summary>
		internal int worksheetInd = -1;

		/// <summary>
		/// The name; a built-in name by its _xlnm. name, the print area as Print_Area without the prefix.
		/// </summary>
		internal string name;

		internal ExcelCellAddress topLeft;

		internal ExcelCellAddress bottomRight;

		/// <summary>
		/// Reads a NAME record: options (0x20: built-in), the name's length, the formula's length,
		/// the name and the formula, whose first 3-D reference or area gives the range; its sheet is
		/// the first sheet of its EXTERNSHEET entry.
		/// </summary>
		internal CellName(GenericBiff biff, _3DRefCollection refs)
		{
			byte[] data = biff.Data;
			bool builtIn = (data[0] & 0x20) != 0;
			int nameLength = data[3];
			int formulaLength = BitConverter.ToUInt16(data, 4);
			bool twoBytes = (data[14] & 0x01) != 0;
			int nameBytes = twoBytes ? nameLength * 2 : nameLength;
			name = twoBytes ? Encoding.Unicode.GetString(data, 15, nameBytes) : Encoding.GetEncoding(1252).GetString(data, 15, nameBytes);
			if (builtIn && name.Length > 0)
				name = name[0] < BuiltInNames.Length ? BuiltInNames[name[0]] : "_xlnm." + (int)name[0];
			ReadRange(data, 15 + nameBytes, formulaLength, refs);
		}

		void ReadRange(byte[] data, int offset, int length, _3DRefCollection refs)
		{
			int end = offset + length;
			// A list of areas starts with a mem token; the first area follows it.
			if (offset < end && (data[offset] & 0x1F) == 0x09)
				offset += 3;
			else if (offset < end && (data[offset] & 0x1F) == 0x06)
				offset += 7;
			if (offset >= end)
				return;
			int token = data[offset] & 0x1F;
			if (token != 0x1A && token != 0x1B)
				return;
			int sheet = refs.GetExternSheet(BitConverter.ToUInt16(data, offset + 1)).IndFirstSheet;
			if (token == 0x1A)
			{
				int row = BitConverter.ToUInt16(data, offset + 3);
				int column = BitConverter.ToUInt16(data, offset + 5) & 0x3FFF;
				topLeft = new ExcelCellAddress(row, column, sheet);
				bottomRight = new ExcelCellAddress(row, column, sheet);
			}
			else
			{
				topLeft = new ExcelCellAddress(BitConverter.ToUInt16(data, offset + 3),
					BitConverter.ToUInt16(data, offset + 7) & 0x3FFF, sheet);
				bottomRight = new ExcelCellAddress(BitConverter.ToUInt16(data, offset + 5),
					BitConverter.ToUInt16(data, offset + 9) & 0x3FFF, sheet);
			}
			worksheetInd = sheet;
		}

		/// <summary>
		/// True when the name spans more than one cell.
		/// </summary>
		internal bool IsRange()
		{
			return topLeft != null && bottomRight != null &&
				(topLeft.RowIndex != bottomRight.RowIndex || topLeft.ColumnIndex != bottomRight.ColumnIndex);
		}
	}

	/// <summary>
	/// The workbook's defined names, numbered from 1 as formulas refer to them.
	/// </summary>
	internal class DefineCellNameCollection
	{
		readonly List<CellName> names = new List<CellName>();

		internal DefineCellNameCollection(ExcelWorkbook workbook)
		{
		}

		internal void Add(CellName cellName)
		{
			names.Add(cellName);
		}

		internal int Count
		{
			get { return names.Count; }
		}

		/// <summary>
		/// The name of a 1-based index.
		/// </summary>
		internal CellName GetCellName(int index)
		{
			if (index < 1 || index > names.Count)
				throw new ExcelIndexException("There is no defined name " + index + ".");
			return names[index - 1];
		}

		internal CellName GetCellName(string name)
		{
			int index = GetIndex(name);
			if (index == 0)
				throw new ExcelIndexException("There is no defined name \"" + name + "\".");
			return names[index - 1];
		}

		/// <summary>
		/// Drops the print areas, which the sheets keep.
		/// </summary>
		internal void RemovePrintArea()
		{
			for (int i = names.Count - 1; i >= 0; i--)
				if (names[i].name == "Print_Area")
					names.RemoveAt(i);
		}

		internal bool HasCellName(string name)
		{
			return GetIndex(name) > 0;
		}

		/// <summary>
		/// The 1-based index of a name (case does not matter), 0 when there is none.
		/// </summary>
		internal int GetIndex(string name)
		{
			for (int i = 0; i < names.Count; i++)
				if (string.Equals(names[i].name, name, StringComparison.OrdinalIgnoreCase))
					return i + 1;
			return 0;
		}
	}

	#endregion

	#region Worksheet settings

	/// <summary>
	/// The DEFCOLWIDTH record: the default column width in characters.
	/// </summary>
	internal class DefColWidth
	{
		internal short Width;

		internal DefColWidth(GenericBiff biff)
		{
			Width = BitConverter.ToInt16(biff.Data, 0);
		}
	}

	/// <summary>
	/// A COLINFO record: a range of columns with its width (1/256 of a character), format and
	/// hidden flag.
	/// </summary>
	internal class ColInfo
	{
		internal int FirstColumn;

		internal int LastColumn;

		internal int Width;

		internal byte Hidden;

		internal int XFIndex;

		internal ColInfo(GenericBiff biff)
		{
			FirstColumn = BitConverter.ToUInt16(biff.Data, 0);
			LastColumn = BitConverter.ToUInt16(biff.Data, 2);
			Width = BitConverter.ToUInt16(biff.Data, 4);
			XFIndex = BitConverter.ToUInt16(biff.Data, 6);
			Hidden = (byte)(biff.Data[8] & 0x01);
		}
	}

	/// <summary>
	/// The INDEX record of a sheet; the reader needs none of its row positions.
	/// </summary>
	internal class Index
	{
		internal Index(GenericBiff biff)
		{
		}
	}

	/// <summary>
	/// The PROTECT record: whether the sheet is protected.
	/// </summary>
	internal class Protect
	{
		internal bool protect;

		internal Protect(GenericBiff biff)
		{
			protect = BitConverter.ToUInt16(biff.Data, 0) != 0;
		}
	}

	/// <summary>
	/// The PASSWORD record: the hash of the sheet's protection password.
	/// </summary>
	internal class Password
	{
		/// <summary>
		/// The hash as 4 hexadecimal digits, as the XLSX sheetProtection element writes it; empty
		/// without a password.
		/// </summary>
		internal string hash;

		internal Password(GenericBiff biff)
		{
			int value = BitConverter.ToUInt16(biff.Data, 0);
			hash = value == 0 ? string.Empty : value.ToString("X4");
		}
	}

	/// <summary>
	/// The SETUP record: the page orientation (bit 1 of the options: portrait; bit 2: the printer
	/// settings are not set, which leaves portrait).
	/// </summary>
	internal class Setup
	{
		internal WorksheetOrientation Orientation;

		internal Setup(GenericBiff biff)
		{
			int options = BitConverter.ToUInt16(biff.Data, 10);
			Orientation = (options & 0x04) != 0 || (options & 0x02) != 0
				? WorksheetOrientation.Portrait : WorksheetOrientation.Landscape;
		}
	}

	/// <summary>
	/// The HORIZONTALPAGEBREAKS record: the rows below page breaks.
	/// </summary>
	internal partial class HorizontalPageBreakCollection
	{
		/// <summary>
		/// The page breaks' rows: each the index of the first row below a break.
		/// </summary>
		internal List<int> Breaks = new List<int>();

		internal HorizontalPageBreakCollection(GenericBiff biff)
		{
			Breaks = ReadBreaks(biff);
		}

		/// <summary>
		/// Reads the count and, of each break (6 bytes), its first 2-byte row or column.
		/// </summary>
		internal static List<int> ReadBreaks(GenericBiff biff)
		{
			List<int> breaks = new List<int>();
			int count = BitConverter.ToUInt16(biff.Data, 0);
			for (int i = 0; i < count; i++)
				breaks.Add(BitConverter.ToUInt16(biff.Data, 2 + i * 6));
			return breaks;
		}
	}

	/// <summary>
	/// The VERTICALPAGEBREAKS record: the columns right of page breaks.
	/// </summary>
	internal partial class VerticalPageBreakCollection
	{
		/// <summary>
		/// The page breaks' columns: each the index of the first column right of a break.
		/// </summary>
		internal List<int> Breaks = new List<int>();

		internal VerticalPageBreakCollection(GenericBiff biff)
		{
			Breaks = HorizontalPageBreakCollection.ReadBreaks(biff);
		}
	}

	#endregion

	#region Cell records

	/// <summary>
	/// The row, column and format index that begin a cell record.
	/// </summary>
	internal class CellRecordProperties
	{
		internal int XfIndex;

		internal int RowIndex;

		internal int ColumnIndex;

		internal CellRecordProperties(byte[] data)
		{
			RowIndex = BitConverter.ToUInt16(data, 0);
			ColumnIndex = BitConverter.ToUInt16(data, 2);
			XfIndex = BitConverter.ToUInt16(data, 4);
		}
	}

	/// <summary>
	/// An RK number: a double of which only the high 30 bits are kept, or a 30-bit integer,
	/// either of them possibly multiplied by 100.
	/// </summary>
	internal class RkValue
	{
		/// <summary>
		/// The number as a double.
		/// </summary>
		internal object value;

		/// <summary>
		/// Decodes the RK: bit 0 set means divide by 100, bit 1 set means the upper 30 bits are a
		/// signed integer, otherwise they are the upper 30 bits of a double.
		/// </summary>
		internal RkValue(int rk)
		{
			double number = (rk & 0x02) != 0
				? rk >> 2
				: BitConverter.Int64BitsToDouble((long)(rk & unchecked((int)0xFFFFFFFC)) << 32);
			value = (rk & 0x01) != 0 ? number / 100 : number;
		}
	}

	/// <summary>
	/// One cell of a MULRK record: its format index and its RK number.
	/// </summary>
	internal class RkRecord
	{
		internal short xfIndex;

		internal RkValue rk;
	}

	/// <summary>
	/// An RK record: a number cell in the RK encoding.
	/// </summary>
	internal class RK
	{
		internal CellRecordProperties BasicProperts;

		internal RkValue Rk;

		internal RK(GenericBiff biff)
		{
			BasicProperts = new CellRecordProperties(biff.Data);
			Rk = new RkValue(BitConverter.ToInt32(biff.Data, 6));
		}
	}

	/// <summary>
	/// A BLANK record: a cell with a format and no value.
	/// </summary>
	internal class BLANK
	{
		internal CellRecordProperties BasicProperts;

		internal BLANK(GenericBiff biff)
		{
			BasicProperts = new CellRecordProperties(biff.Data);
		}
	}

	/// <summary>
	/// A MULBLANK record: blank cells of one row from a first to a last column, each with its format.
	/// </summary>
	internal class MULBLANK
	{
		internal short[] XfIndex;

		internal int FirstCol;

		internal int LastCol;

		internal int RowIndex;

		internal MULBLANK(GenericBiff biff)
		{
			RowIndex = BitConverter.ToUInt16(biff.Data, 0);
			FirstCol = BitConverter.ToUInt16(biff.Data, 2);
			LastCol = BitConverter.ToUInt16(biff.Data, biff.Length - 2);
			XfIndex = new short[LastCol - FirstCol + 1];
			for (int i = 0; i < XfIndex.Length; i++)
				XfIndex[i] = BitConverter.ToInt16(biff.Data, 4 + i * 2);
		}
	}

	/// <summary>
	/// A MULRK record: RK number cells of one row from a first to a last column.
	/// </summary>
	internal class MULRK
	{
		internal int RowIndex;

		internal int FirstCol;

		internal int LastCol;

		internal RkRecord[] RkRec;

		internal MULRK(GenericBiff biff)
		{
			RowIndex = BitConverter.ToUInt16(biff.Data, 0);
			FirstCol = BitConverter.ToUInt16(biff.Data, 2);
			LastCol = BitConverter.ToUInt16(biff.Data, biff.Length - 2);
			RkRec = new RkRecord[LastCol - FirstCol + 1];
			for (int i = 0; i < RkRec.Length; i++)
			{
				RkRec[i] = new RkRecord();
				RkRec[i].xfIndex = BitConverter.ToInt16(biff.Data, 4 + i * 6);
				RkRec[i].rk = new RkValue(BitConverter.ToInt32(biff.Data, 6 + i * 6));
			}
		}
	}

	/// <summary>
	/// A NUMBER record: a cell with a double.
	/// </summary>
	internal class NUMBER
	{
		internal CellRecordProperties BasicProperts;

		internal double Num;

		internal NUMBER(GenericBiff biff)
		{
			BasicProperts = new CellRecordProperties(biff.Data);
			Num = BitConverter.ToDouble(biff.Data, 6);
		}
	}

	/// <summary>
	/// A FORMULA record: a cell's formula tokens and its cached result.
	/// </summary>
	internal class FORMULA
	{
		internal CellRecordProperties BasicProperts;

		/// <summary>
		/// The cached result: a double, a string, a bool or an error text.
		/// </summary>
		internal object Num;

		/// <summary>
		/// The formula's tokens (rgce) in reverse Polish order.
		/// </summary>
		internal byte[] FormulaData;

		/// <summary>
		/// Reads the cell, the 8-byte result (a double, or when its last two bytes are 0xFFFF a
		/// type byte: 0 string, 1 bool, 2 error, 3 empty string), the options and the tokens. A
		/// string result is in the STRING record that follows, which this reads from the stream.
		/// </summary>
		internal FORMULA(GenericBiff biff, MemoryStream workbookStream)
		{
			byte[] data = biff.Data;
			BasicProperts = new CellRecordProperties(data);
			int length = BitConverter.ToUInt16(data, 20);
			FormulaData = new byte[length];
			Array.Copy(data, 22, FormulaData, 0, length);
			if (data[12] != 0xFF || data[13] != 0xFF)
			{
				Num = BitConverter.ToDouble(data, 6);
				return;
			}
			switch (data[6])
			{
				case 0:
					Num = string.Empty;
					if (workbookStream.Length - workbookStream.Position >= 4 &&
						ContinuedRecordReader.PeekId(workbookStream) == (short)RecordID.STRING)
					{
						GenericBiff stringBiff = new GenericBiff(workbookStream);
						if (biff.Decrypter != null)
							stringBiff = biff.Decrypter.Decrypt(stringBiff);
						Num = StringFactory.ReadComplexString(new BinaryReader(new MemoryStream(stringBiff.Data)));
					}
					break;
				case 1:
					Num = data[8] != 0;
					break;
				case 2:
					Num = BOOLERR.ErrorText(data[8]);
					break;
				default:
					Num = string.Empty;
					break;
			}
		}
	}

	/// <summary>
	/// A LABELSST record: a string cell by its index in the shared string table.
	/// </summary>
	internal class LABELSST
	{
		internal CellRecordProperties BasicProperts;

		internal int IndSST;

		internal LABELSST(GenericBiff biff, SST sst)
		{
			BasicProperts = new CellRecordProperties(biff.Data);
			IndSST = BitConverter.ToInt32(biff.Data, 6);
		}
	}

	/// <summary>
	/// A BOOLERR record: a cell with a bool or an error.
	/// </summary>
	internal class BOOLERR
	{
		internal CellRecordProperties BasicPropers;

		/// <summary>
		/// A bool, or an error's text such as "#DIV/0!".
		/// </summary>
		internal object BoolError;

		internal BOOLERR(GenericBiff biff)
		{
			BasicPropers = new CellRecordProperties(biff.Data);
			if (biff.Data[7] == 0)
				BoolError = biff.Data[6] != 0;
			else
				BoolError = ErrorText(biff.Data[6]);
		}

		/// <summary>The error texts and, at the same positions, their BIFF8 codes.</summary>
		static readonly string[] ErrorTexts = { "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A" };
		static readonly byte[] ErrorCodes = { 0x00, 0x07, 0x0F, 0x17, 0x1D, 0x24, 0x2A };

		/// <summary>
		/// The text of an error code; #N/A for an unknown code.
		/// </summary>
		internal static string ErrorText(byte code)
		{
			int index = Array.IndexOf(ErrorCodes, code);
			return index < 0 ? "#N/A" : ErrorTexts[index];
		}

		/// <summary>
		/// The BIFF8 code of an error text, or -1 for a text that is no error value.
		/// </summary>
		internal static int ErrorCode(string text)
		{
			int index = Array.IndexOf(ErrorTexts, text);
			return index < 0 ? -1 : ErrorCodes[index];
		}
	}

	/// <summary>
	/// A MERGEDCELLS record: merged ranges, each first row, last row, first column, last column.
	/// </summary>
	internal class MergeredExcelCellsCollection
	{
		readonly List<MergedCellRange> ranges = new List<MergedCellRange>();

		internal MergeredExcelCellsCollection(GenericBiff biff)
		{
			int count = BitConverter.ToUInt16(biff.Data, 0);
			for (int i = 0; i < count; i++)
			{
				int offset = 2 + i * 8;
				MergedCellRange range = new MergedCellRange();
				range.FirstRow = BitConverter.ToUInt16(biff.Data, offset);
				range.LastRow = BitConverter.ToUInt16(biff.Data, offset + 2);
				range.FirstColumn = BitConverter.ToUInt16(biff.Data, offset + 4);
				range.LastColumn = BitConverter.ToUInt16(biff.Data, offset + 6);
				ranges.Add(range);
			}
		}

		internal int Count
		{
			get { return ranges.Count; }
		}

		internal MergedCellRange this[int index]
		{
			get { return ranges[index]; }
		}
	}

	#endregion

	#region Hyperlinks

	/// <summary>
	/// An HLINK record: a hyperlink of a cell range, to a URL or a file (a moniker), to a place in
	/// the workbook (a text mark), or both, with the text shown.
	/// </summary>
	internal class HyperlinkRecord
	{
		static readonly Guid UrlMoniker = new Guid("79EAC9E0-BAF9-11CE-8C82-00AA004BA90B");
		static readonly Guid FileMoniker = new Guid("00000303-0000-0000-C000-000000000046");

		internal HyperlinkOptions Options;

		internal int FirstRow;

		internal int FirstCol;

		internal string TextMark;

		internal string Link;

		internal string Description;

		/// <summary>
		/// Reads the range (8 bytes), the hyperlink class id (16), the stream version (4), the
		/// option flags (4), then as the flags say: the display text, the target frame, the
		/// moniker (or its string), the text mark, a GUID and a creation time.
		/// </summary>
		internal HyperlinkRecord(GenericBiff biff)
		{
			BinaryReader reader = new BinaryReader(new MemoryStream(biff.Data));
			FirstRow = reader.ReadUInt16();
			reader.ReadUInt16();
			FirstCol = reader.ReadUInt16();
			reader.ReadBytes(22);
			Options = new HyperlinkOptions(reader.ReadInt32());
			if (Options.HasDisplayName)
				Description = ReadString(reader);
			if (Options.HasFrameName)
				ReadString(reader);
			if (!Options.HasNoLink)
				Link = Options.MonikerSavedAsString ? ReadString(reader) : ReadMoniker(reader);
			if (Options.HasTextMark && (Options.HasNoLink || Link != null))
				TextMark = ReadString(reader);
		}

		/// <summary>
		/// Reads a string as a 4-byte character count (the terminating zero included) and UTF-16
		/// characters.
		/// </summary>
		static string ReadString(BinaryReader reader)
		{
			return CutAtZero(Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32() * 2)));
		}

		internal static string CutAtZero(string text)
		{
			int end = text.IndexOf('\0');
			return end < 0 ? text : text.Substring(0, end);
		}

		/// <summary>
		/// Reads a URL moniker (a byte count and the URL) or a file moniker (the number of parent
		/// folders, the 8-bit path, then a Unicode path where the path is not plain 8-bit), as a
		/// relative path with "../" for each parent folder; another moniker gives null.
		/// </summary>
		static string ReadMoniker(BinaryReader reader)
		{
			Guid id = new Guid(reader.ReadBytes(16));
			if (id == UrlMoniker)
				return CutAtZero(Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32())));
			if (id != FileMoniker)
				return null;
			int parents = reader.ReadUInt16();
			string path = CutAtZero(Encoding.GetEncoding(1252).GetString(reader.ReadBytes(reader.ReadInt32())));
			reader.ReadBytes(24);
			int unicodeSize = reader.ReadInt32();
			if (unicodeSize > 0)
			{
				int unicodeBytes = reader.ReadInt32();
				reader.ReadUInt16();
				path = Encoding.Unicode.GetString(reader.ReadBytes(unicodeBytes));
			}
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < parents; i++)
				builder.Append("../");
			return builder.Append(path).ToString();
		}
	}

	/// <summary>
	/// The option flags of a hyperlink.
	/// </summary>
	internal class HyperlinkOptions
	{
		internal bool HasNoLink;

		internal bool HasTextMark;

		internal bool HasDisplayName;

		internal bool HasFrameName;

		internal bool MonikerSavedAsString;

		/// <summary>
		/// Bit 0: has a moniker; 3: a text mark; 4: a display text; 7: a frame name; 8: the moniker
		/// is saved as a string.
		/// </summary>
		internal HyperlinkOptions(int flags)
		{
			HasNoLink = (flags & 0x01) == 0;
			HasTextMark = (flags & 0x08) != 0;
			HasDisplayName = (flags & 0x10) != 0;
			HasFrameName = (flags & 0x80) != 0;
			MonikerSavedAsString = (flags & 0x100) != 0;
		}
	}

	/// <summary>
	/// An HLINKTOOLTIP record: the tooltip of a cell range's hyperlink.
	/// </summary>
	internal class HyperlinkToolTip
	{
		internal int FirstRow;

		internal int FirstCol;

		internal string ToolTip;

		/// <summary>
		/// Reads the repeated record number (2 bytes), the range (first row, last row, first column,
		/// last column) and the zero-terminated UTF-16 text.
		/// </summary>
		internal HyperlinkToolTip(GenericBiff biff)
		{
			FirstRow = BitConverter.ToUInt16(biff.Data, 2);
			FirstCol = BitConverter.ToUInt16(biff.Data, 6);
			ToolTip = HyperlinkRecord.CutAtZero(Encoding.Unicode.GetString(biff.Data, 10, biff.Length - 10));
		}
	}

	#endregion

	/// <summary>
	/// BIFF8 record numbers.
	/// </summary>
	internal enum RecordID : short
	{
		FORMULA = 0x0006,
		EOF = 0x000A,
		CALCCOUNT = 0x000C,
		CALCMODE = 0x000D,
		REFMODE = 0x000F,
		DELTA = 0x0010,
		ITERATION = 0x0011,
		PROTECT = 0x0012,
		PASSWORD = 0x0013,
		HEADER = 0x0014,
		FOOTER = 0x0015,
		EXTERNSHEET = 0x0017,
		NAME = 0x0018,
		VERTICALBREAK = 0x001A,
		HORIZONTALBREAK = 0x001B,
		DATEMODE = 0x0022,
		PRINTHEADERS = 0x002A,
		PRINTGRIDLINES = 0x002B,
		CONTINUE = 0x003C,
		CODEPAGE = 0x0042,
		FILEPASS = 0x002F,
		FONT = 0x0031,
		WINDOW1 = 0x003D,
		PANE = 0x0041,
		DEFCOLWIDT = 0x0055,
		SAVERECALC = 0x005F,
		OBJPROTECT = 0x0063,
		COLINFO = 0x007D,
		GUTS = 0x0080,
		WSBOOL = 0x0081,
		GRIDSET = 0x0082,
		BOUNDSHEET = 0x0085,
		SETUP = 0x00A1,
		MULRK = 0x00BD,
		MULBLANK = 0x00BE,
		SCENPROTECT = 0x00DD,
		XF = 0x00E0,
		MERGEDCELLS = 0x00E5,
		SST = 0x00FC,
		LABELSST = 0x00FD,
		EXTSST = 0x00FF,
		HLINK = 0x01B8,
		SUPBOOK = 0x01AE,
		DIMENSIONS = 0x0200,
		BLANK = 0x0201,
		NUMBER = 0x0203,
		BOOLERR = 0x0205,
		STRING = 0x0207,
		ROW = 0x0208,
		INDEX = 0x020B,
		DEFAULTROWHEIGHT = 0x0225,
		WINDOW_2 = 0x023E,
		RK = 0x027E,
		STYLE = 0x0293,
		FORMAT = 0x041E,
		SHRFMLA = 0x04BC,
		HLINKTOOLTIP = 0x0800,
		BOF = 0x0809,
		FEATHEADR = 0x0867
	}

	/// <summary>
	/// The kind of substream a BOF record opens.
	/// </summary>
	internal enum TypeBOF
	{
		WorkbookGlobals = 0x0005,
		Worksheet = 0x0010
	}

	/// <summary>
	/// A worksheet's header or footer: the text of every page, or of the first and the even pages
	/// where they differ.
	/// </summary>
	internal class ExcelHeaderFooter
	{
		internal ExcelWorksheet ParentWorksheet;
		internal bool IsFooter;
		internal string DefaultString;
		internal string FirstPageString;
		internal string EvenPageString;
		internal bool IsDifferentFirst;
		internal bool IsDifferentOddEven;

		/// <summary>
		/// An empty header or footer of the worksheet.
		/// </summary>
		internal ExcelHeaderFooter(ExcelWorksheet worksheet, bool isFooter)
		{
			ParentWorksheet = worksheet;
			IsFooter = isFooter;
		}

		/// <summary>
		/// Reads a HEADER or FOOTER record through ExcelHeader or ExcelFooter.
		/// </summary>
		internal ExcelHeaderFooter(ExcelWorksheet worksheet, GenericBiff biff)
		{
			ParentWorksheet = worksheet;
			IsFooter = biff.Id == (short)RecordID.FOOTER;
			DefaultString = IsFooter ? new ExcelFooter(biff).FooterString : new ExcelHeader(biff).HeaderString;
		}

		/// <summary>
		/// True when there is text to write.
		/// </summary>
		internal bool HasText
		{
			get { return !string.IsNullOrEmpty(DefaultString); }
		}

		/// <summary>
		/// The HEADER or FOOTER record of the default text.
		/// </summary>
		internal MemoryStream GetStream()
		{
			return IsFooter ? new ExcelFooter(DefaultString).GetStream() : new ExcelHeader(DefaultString).GetStream();
		}
	}
}
