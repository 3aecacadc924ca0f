using System;
using System.IO;
using BELLAVAN.Spreadsheet;
using Xunit;
using Directory = BELLAVAN.Spreadsheet.Directory;

namespace BELLAVAN.Tests
{
	/// <summary>
	/// The compound file (read and written) and ExcelWorkbook.WriteXLS.
	/// </summary>
	public class XlsWriteTests
	{
		public XlsWriteTests()
		{
			Licence.Verified();
		}

		static string DataPath(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
		}

		static MemoryStream Bytes(int length, int seed)
		{
			byte[] data = new byte[length];
			new Random(seed).NextBytes(data);
			return new MemoryStream(data);
		}

		#region Compound file

		[Fact]
		public void CompoundFileFromLibreOfficeGivesItsStreamsFromTheMiniStream()
		{
			CompoundFile file = new CompoundFile(File.OpenRead(DataPath("CfbLibreOffice.xls")));
			Assert.NotNull(file.MiniFAT);
			MemoryStream workbook = file.FindStream("Workbook");
			Assert.True(workbook.Length < 4096);
			BinaryReader reader = new BinaryReader(workbook);
			Assert.Equal(0x0809, reader.ReadUInt16());      // BOF
			Assert.Equal(16, reader.ReadUInt16());
			Assert.Equal(0x0600, reader.ReadUInt16());      // BIFF8
			Assert.NotNull(file.FindStream("\u0005SummaryInformation"));
			Assert.Throws<IOException>(() => file.FindStream("Book"));
		}

		[Fact]
		public void StreamsAndDirectoryTreeRoundTripThroughCompoundFile()
		{
			string[] names = { "Workbook", "B", "Ab", "aa", "Zeta", "Long stream name", "C" };
			MemoryStream[] streams = new MemoryStream[names.Length];
			for (int i = 0; i < names.Length; i++)
				streams[i] = Bytes(i == 0 ? 70000 : 100 * i, i);
			byte[][] expected = Array.ConvertAll(streams, s => s.ToArray());

			MemoryStream saved = new CompoundFile().Save(streams, names);
			Assert.Equal(0, saved.Length % 512);
			CompoundFile file = new CompoundFile(new MemoryStream(saved.ToArray()));

			for (int i = 0; i < names.Length; i++)
			{
				byte[] data = file.FindStream(names[i]).ToArray();
				// Short streams are padded to 4096 bytes to keep them out of the mini stream.
				Assert.Equal(Math.Max(4096, expected[i].Length), data.Length);
				Assert.Equal(expected[i], new ArraySegment<byte>(data, 0, expected[i].Length));
			}
			Assert.Equal(names.Length, file.Directory.RootStorage.Members.Count);
		}

		[Fact]
		public void DirectoryTreeIsARedBlackTreeInNameOrder()
		{
			string[] names = { "Workbook", "B", "Ab", "aa", "Zeta", "Long stream name", "C", "d" };
			Directory directory = new Directory();
			foreach (string name in names)
				directory.AddDirectoryEntry(name);
			directory.SaveStreamData();

			DirectoryEntry[] byId = new DirectoryEntry[names.Length + 1];
			foreach (DirectoryEntry entry in directory.RootStorage.Members.Values)
				byId[entry.ID] = entry;
			System.Collections.Generic.List<string> order = new System.Collections.Generic.List<string>();
			int blackHeight = -1;
			Walk(byId, directory.RootStorage.MembersTreeNodeDID, 0, order, ref blackHeight);
			// Shorter names first, then by upper-case name; aa and Ab compare as AA < AB.
			Assert.Equal(new[] { "B", "C", "d", "aa", "Ab", "Zeta", "Workbook", "Long stream name" }, order);
			Assert.Equal(1, byId[directory.RootStorage.MembersTreeNodeDID].NodeColor);
		}

		/// <summary>
		/// In-order walk that checks no red node has a red child and every path has as many black nodes.
		/// </summary>
		static void Walk(DirectoryEntry[] byId, int id, int blacks, System.Collections.Generic.List<string> order, ref int blackHeight)
		{
			if (id < 0)
			{
				if (blackHeight < 0)
					blackHeight = blacks;
				Assert.Equal(blackHeight, blacks);
				return;
			}
			DirectoryEntry node = byId[id];
			foreach (int child in new[] { node.LeftChildDID, node.RightChildDID })
				Assert.False(node.NodeColor == 0 && child >= 0 && byId[child].NodeColor == 0);
			Walk(byId, node.LeftChildDID, blacks + node.NodeColor, order, ref blackHeight);
			order.Add(node.Name);
			Walk(byId, node.RightChildDID, blacks + node.NodeColor, order, ref blackHeight);
		}

		[Fact]
		public void FatBeyond109SectorsIsReadThroughTheDifTable()
		{
			// Sectors 0-108 and 110 hold the FAT, 109 the DIF, 111 the directory, 112-119 a stream.
			int[] fat = new int[110 * 128];
			for (int i = 0; i < fat.Length; i++)
				fat[i] = i < 109 || i == 110 ? Sector.FATSECT : i == 109 ? Sector.DIFSECT : i > 112 && i < 120 ? i : Sector.FREETEXT;
			fat[111] = fat[119] = Sector.ENDOFCHAIN;
			for (int i = 112; i < 119; i++)
				fat[i] = i + 1;
			XlsHeader header = new XlsHeader();
			header.numSectFat = 110;
			header.sectDirStart = 111;
			header.sectDifStart = 109;
			header.sectDif = 1;
			for (int i = 0; i < 109; i++)
				header.sectFat[i] = i;

			MemoryStream file = header.GetStream();
			file.Position = file.Length;
			BinaryWriter writer = new BinaryWriter(file);
			for (int i = 0; i < 109 * 128; i++)
				writer.Write(fat[i]);
			writer.Write(110);
			for (int i = 1; i < 127; i++)
				writer.Write(Sector.FREETEXT);
			writer.Write(Sector.ENDOFCHAIN);
			for (int i = 109 * 128; i < fat.Length; i++)
				writer.Write(fat[i]);
			Directory directory = new Directory();
			DirectoryEntry entry = directory.AddDirectoryEntry("Workbook");
			entry.FirstSectorID = 112;
			entry.StreamLength = 4096;
			directory.SaveStreamData().WriteTo(file);
			byte[] stream = Bytes(4096, 7).ToArray();
			writer.Write(stream);
			writer.Flush();

			file.Position = 0;
			Assert.Equal(stream, new CompoundFile(file).FindStream("Workbook").ToArray());
		}

		[Fact]
		public void NonCompoundFileIsRefused()
		{
			Assert.Throws<ExcelDataFormatException>(() => new CompoundFile(Bytes(2048, 3)));
		}

		#endregion
	}
}
