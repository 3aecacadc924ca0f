using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// The 512-byte header of a compound file (MS-CFB version 3, 512-byte sectors).
	/// </summary>
	internal class XlsHeader
	{
		static readonly byte[] Signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

		/// <summary>Streams shorter than this live in the mini stream.</summary>
		internal const int MiniStreamCutoff = 4096;

		/// <summary>
		/// A header for a new file: no FAT, DIF or mini FAT sectors yet.
		/// </summary>
		internal XlsHeader()
		{
			sectFat = new int[109];
			for (int i = 0; i < sectFat.Length; i++)
				sectFat[i] = Sector.FREESECT;
			sectDifStart = Sector.ENDOFCHAIN;
			sectMiniFatStart = Sector.ENDOFCHAIN;
		}

		/// <summary>
		/// Reads the header from the first sector of a file.
		/// </summary>
		internal XlsHeader(Sector headerSector)
		{
			byte[] data = headerSector.data;
			for (int i = 0; i < Signature.Length; i++)
				if (data[i] != Signature[i])
					throw new ExcelDataFormatException("The stream is not an OLE2 compound file.");
			if (BitConverter.ToUInt16(data, 30) != 9)
				throw new ExcelDataFormatException("Only compound files with 512-byte sectors are supported.");
			numSectFat = BitConverter.ToInt32(data, 44);
			sectDirStart = BitConverter.ToInt32(data, 48);
			sectMiniFatStart = BitConverter.ToInt32(data, 60);
			numSectMiniFat = BitConverter.ToInt32(data, 64);
			sectDifStart = BitConverter.ToInt32(data, 68);
			numSectDif = BitConverter.ToInt32(data, 72);
			sectFat = new int[109];
			for (int i = 0; i < 109; i++)
				sectFat[i] = BitConverter.ToInt32(data, 76 + 4 * i);
		}

		/// <summary>First sector of the DIF chain.</summary>
		internal int sectDifStart;

		/// <summary>Number of DIF sectors.</summary>
		internal int numSectDif;

		/// <summary>First sector of the mini FAT chain.</summary>
		internal int sectMiniFatStart;

		internal int numSectMiniFat;

		/// <summary>First sector of the directory chain.</summary>
		internal int sectDirStart;

		internal int numSectFat;

		/// <summary>The first 109 FAT sector numbers.</summary>
		internal int[] sectFat;

		/// <summary>
		/// Writes the header sector.
		/// </summary>
		internal MemoryStream GetStream()
		{
			MemoryStream stream = new MemoryStream(Sector.SECTOR_SIZE);
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(Signature);
			writer.Write(new byte[16]);			// CLSID
			writer.Write((ushort)0x003E);		// minor version
			writer.Write((ushort)3);			// major version
			writer.Write((ushort)0xFFFE);		// byte order
			writer.Write((ushort)9);			// sector shift
			writer.Write((ushort)6);			// mini sector shift
			writer.Write(new byte[6]);
			writer.Write(0);					// directory sectors (0 in version 3)
			writer.Write(numSectFat);
			writer.Write(sectDirStart);
			writer.Write(0);					// transaction signature
			writer.Write(MiniStreamCutoff);
			writer.Write(sectMiniFatStart);
			writer.Write(numSectMiniFat);
			writer.Write(sectDifStart);
			writer.Write(numSectDif);
			foreach (int sector in sectFat)
				writer.Write(sector);
			writer.Flush();
			stream.Position = 0;
			return stream;
		}
	}

	/// <summary>
	/// The file allocation table: for each sector, the next sector of its chain.
	/// </summary>
	internal class FatTable
	{
		/// <summary>The table's entries.</summary>
		protected List<int> entries = new List<int>();

		/// <summary>
		/// An empty table for a new file.
		/// </summary>
		internal FatTable()
		{
		}

		/// <summary>
		/// Reads the FAT of a file from the sectors the header lists, and from the DIF sectors when
		/// there are more than 109.
		/// </summary>
		internal FatTable(CompoundFile compoundFile)
		{
			XlsHeader header = compoundFile.Header;
			DifTable dif = header.numSectDif > 0 ? new DifTable(compoundFile) : null;
			for (int i = 0; i < header.numSectFat; i++)
			{
				int sectorID = i < 109 ? header.sectFat[i] : dif[i - 109];
				ReadEntries(compoundFile.Sectors[sectorID]);
			}
		}

		/// <summary>
		/// Appends the 128 entries a table sector holds.
		/// </summary>
		protected void ReadEntries(Sector sector)
		{
			for (int offset = 0; offset < sector.data.Length; offset += 4)
				entries.Add(BitConverter.ToInt32(sector.data, offset));
		}

		/// <summary>
		/// The sector numbers of the chain that starts at the given sector.
		/// </summary>
		internal ArrayList FindChain(int startSector)
		{
			ArrayList chain = new ArrayList();
			int sector = startSector;
			while (sector >= 0)
			{
				// A chain longer than the table has a loop.
				if (sector >= entries.Count || chain.Count >= entries.Count)
					throw new ExcelDataFormatException("Invalid sector chain in the compound file.");
				chain.Add(sector);
				sector = entries[sector];
			}
			return chain;
		}

		internal void Add(int nextSector)
		{
			entries.Add(nextSector);
		}

		internal int Count
		{
			get { return entries.Count; }
		}

		internal int this[int sector]
		{
			get { return entries[sector]; }
			set { entries[sector] = value; }
		}

		/// <summary>
		/// The table as whole sectors, the unused entries free.
		/// </summary>
		internal MemoryStream GetStream()
		{
			int count = (entries.Count + 127) / 128 * 128;
			MemoryStream stream = new MemoryStream(count * 4);
			BinaryWriter writer = new BinaryWriter(stream);
			for (int i = 0; i < count; i++)
				writer.Write(i < entries.Count ? entries[i] : Sector.FREESECT);
			writer.Flush();
			stream.Position = 0;
			return stream;
		}
	}

	/// <summary>
	/// The mini FAT: the chains of the 64-byte sectors of the mini stream.
	/// </summary>
	internal class MiniFatTable : FatTable
	{
		/// <summary>
		/// An empty table (files written here keep every stream out of the mini stream).
		/// </summary>
		internal MiniFatTable()
		{
		}

		/// <summary>
		/// Reads the mini FAT through its chain in the FAT.
		/// </summary>
		internal MiniFatTable(CompoundFile compoundFile)
		{
			foreach (int sectorID in compoundFile.FAT.FindChain(compoundFile.Header.sectMiniFatStart))
				ReadEntries(compoundFile.Sectors[sectorID]);
		}
	}

	/// <summary>
	/// The sectors of a file (or of its mini stream) in order.
	/// </summary>
	internal class SectorCollection
	{
		List<Sector> sectors = new List<Sector>();

		internal SectorCollection()
		{
		}

		internal void Add(Sector sector)
		{
			sectors.Add(sector);
		}

		internal int Count
		{
			get { return sectors.Count; }
		}

		internal Sector this[int index]
		{
			get
			{
				if (index < 0 || index >= sectors.Count)
					throw new ExcelDataFormatException("Sector " + index + " is not in the compound file.");
				return sectors[index];
			}
		}

		/// <summary>
		/// The sectors one after another.
		/// </summary>
		internal MemoryStream GetStream()
		{
			MemoryStream stream = new MemoryStream();
			foreach (Sector sector in sectors)
				stream.Write(sector.data, 0, sector.data.Length);
			stream.Position = 0;
			return stream;
		}
	}

	/// <summary>
	/// The directory of a compound file: its storages and streams below the root storage.
	/// </summary>
	internal class Directory
	{
		const int EntrySize = 128;

		/// <summary>The entries by their ID, the root storage first.</summary>
		List<DirectoryEntry> entries = new List<DirectoryEntry>();

		CompoundFile compoundFile;

		/// <summary>
		/// A directory holding only the root storage.
		/// </summary>
		internal Directory()
		{
			RootStorage = new DirectoryEntry("Root Entry", 5);
			RootStorage.FirstSectorID = Sector.ENDOFCHAIN;
			entries.Add(RootStorage);
		}

		/// <summary>
		/// Reads the directory entries of a file and links each to its parent storage.
		/// </summary>
		internal Directory(CompoundFile compoundFile)
		{
			this.compoundFile = compoundFile;
			foreach (int sectorID in compoundFile.FAT.FindChain(compoundFile.Header.sectDirStart))
			{
				byte[] data = compoundFile.Sectors[sectorID].data;
				for (int offset = 0; offset < data.Length; offset += EntrySize)
				{
					DirectoryEntry entry = new DirectoryEntry(data, offset);
					entry.ID = entries.Count;
					entries.Add(entry);
				}
			}
			if (entries.Count == 0 || entries[0].EntryType != 5)
				throw new ExcelDataFormatException("The compound file has no root storage.");
			RootStorage = entries[0];
			AddMembers(RootStorage, RootStorage.MembersTreeNodeDID, new HashSet<int>());
		}

		/// <summary>
		/// Adds the entries of a storage's tree, from the node given, to the storage's members.
		/// </summary>
		void AddMembers(DirectoryEntry storage, int nodeID, HashSet<int> visited)
		{
			if (nodeID < 0 || nodeID >= entries.Count)
				return;
			if (!visited.Add(nodeID))
				throw new ExcelDataFormatException("The directory of the compound file contains a loop.");
			DirectoryEntry entry = entries[nodeID];
			if (entry.EntryType != 0)
			{
				storage.Members[entry.Name] = entry;
				if (entry.EntryType == 1)
					AddMembers(entry, entry.MembersTreeNodeDID, visited);
			}
			AddMembers(storage, entry.LeftChildDID, visited);
			AddMembers(storage, entry.RightChildDID, visited);
		}

		internal DirectoryEntry RootStorage;

		/// <summary>
		/// Reads the data of every stream, from the mini stream when it is shorter than the cutoff.
		/// </summary>
		internal void ReadStreamData()
		{
			foreach (DirectoryEntry entry in entries)
			{
				if (entry.EntryType != 2)
					continue;
				bool mini = entry.StreamLength < XlsHeader.MiniStreamCutoff;
				if (entry.StreamLength <= 0 || mini && compoundFile.MiniFAT == null)
				{
					entry.Data = new byte[0];
					continue;
				}
				FatTable fat = mini ? compoundFile.MiniFAT : compoundFile.FAT;
				SectorCollection sectors = mini ? compoundFile.MiniSectors : compoundFile.Sectors;
				MemoryStream stream = new MemoryStream();
				foreach (int sectorID in fat.FindChain(entry.FirstSectorID))
				{
					byte[] data = sectors[sectorID].data;
					stream.Write(data, 0, data.Length);
					if (stream.Length >= entry.StreamLength)
						break;
				}
				if (stream.Length < entry.StreamLength)
					throw new ExcelDataFormatException("The stream [" + entry.Name + "] is shorter than its directory entry says.");
				stream.SetLength(entry.StreamLength);
				entry.Data = stream.ToArray();
			}
		}

		/// <summary>
		/// Adds a stream to the root storage.
		/// </summary>
		internal DirectoryEntry AddDirectoryEntry(string name)
		{
			DirectoryEntry entry = new DirectoryEntry(name, 2);
			entry.ID = entries.Count;
			entries.Add(entry);
			RootStorage.Members[name] = entry;
			return entry;
		}

		/// <summary>
		/// Builds the red-black trees of the storages and writes the entries in ID order, the last
		/// sector filled with unused entries.
		/// </summary>
		internal MemoryStream SaveStreamData()
		{
			DirectoryTree.Build(RootStorage);
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			foreach (DirectoryEntry entry in entries)
				entry.Write(writer);
			while (stream.Length % Sector.SECTOR_SIZE != 0)
				new DirectoryEntry("", 0).Write(writer);
			writer.Flush();
			stream.Position = 0;
			return stream;
		}

		/// <summary>
		/// Finds a stream or storage by name (ignoring case) below the given storage.
		/// </summary>
		internal DirectoryEntry FindDirectoryEntry(DirectoryEntry storage, string name)
		{
			DirectoryEntry found;
			if (storage.Members.TryGetValue(name, out found))
				return found;
			foreach (DirectoryEntry member in storage.Members.Values)
			{
				if (member.Members.Count > 0 && (found = FindDirectoryEntry(member, name)) != null)
					return found;
			}
			return null;
		}
	}

	/// <summary>
	/// One 128-byte directory entry: a storage, a stream or the root storage. Entries compare as
	/// MS-CFB orders siblings: the shorter name first, then by upper-case name.
	/// </summary>
	internal class DirectoryEntry : IComparable<DirectoryEntry>
	{
		/// <summary>
		/// A new entry of the given type (1 storage, 2 stream, 5 root, 0 unused).
		/// </summary>
		internal DirectoryEntry(string name, byte entryType)
		{
			Name = name;
			EntryType = entryType;
			NodeColor = 1;
			LeftChildDID = RightChildDID = MembersTreeNodeDID = -1;
			Members = new SortedList<string, DirectoryEntry>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Reads an entry from a directory sector.
		/// </summary>
		internal DirectoryEntry(byte[] data, int offset)
			: this("", data[offset + 66])
		{
			int nameLength = BitConverter.ToUInt16(data, offset + 64);
			if (nameLength >= 2 && nameLength <= 64)
				Name = Encoding.Unicode.GetString(data, offset, nameLength - 2);
			NodeColor = data[offset + 67];
			LeftChildDID = BitConverter.ToInt32(data, offset + 68);
			RightChildDID = BitConverter.ToInt32(data, offset + 72);
			MembersTreeNodeDID = BitConverter.ToInt32(data, offset + 76);
			FirstSectorID = BitConverter.ToInt32(data, offset + 116);
			StreamLength = BitConverter.ToInt32(data, offset + 120);
		}

		internal string Name;

		/// <summary>The entry's position in the directory.</summary>
		internal int ID;

		internal byte EntryType;

		internal int FirstSectorID;

		internal int StreamLength;

		internal byte[] Data;

		/// <summary>A storage's streams and storages by name.</summary>
		internal SortedList<string, DirectoryEntry> Members;

		/// <summary>The root node of a storage's tree of members.</summary>
		internal int MembersTreeNodeDID;

		/// <summary>0 red, 1 black.</summary>
		internal byte NodeColor;

		internal int LeftChildDID;

		internal int RightChildDID;

		/// <summary>
		/// Writes the entry's 128 bytes.
		/// </summary>
		internal void Write(BinaryWriter writer)
		{
			byte[] name = new byte[64];
			int nameLength = 0;
			if (EntryType != 0)
			{
				nameLength = Encoding.Unicode.GetBytes(Name, 0, Math.Min(Name.Length, 31), name, 0) + 2;
			}
			writer.Write(name);
			writer.Write((ushort)nameLength);
			writer.Write(EntryType);
			writer.Write(EntryType == 0 ? (byte)0 : NodeColor);
			writer.Write(LeftChildDID);
			writer.Write(RightChildDID);
			writer.Write(MembersTreeNodeDID);
			writer.Write(new byte[16 + 4 + 16]);	// CLSID, state bits, times
			writer.Write(EntryType == 0 ? 0 : FirstSectorID);
			writer.Write(StreamLength);
			writer.Write(0);
		}

		public int CompareTo(DirectoryEntry other)
		{
			if (Name.Length != other.Name.Length)
				return Name.Length.CompareTo(other.Name.Length);
			return String.CompareOrdinal(Name.ToUpperInvariant(), other.Name.ToUpperInvariant());
		}
	}

	/// <summary>
	/// A red-black tree (insertion only) ordered by the items' default comparer.
	/// </summary>
	internal class RedBlackTree<T>
	{
		readonly IComparer<T> comparer = Comparer<T>.Default;

		internal RedBlackTree()
		{
			Root = RedBlackTreeNode<T>.Nil;
		}

		/// <summary>
		/// Inserts an item and restores the red-black properties.
		/// </summary>
		internal void Add(T item)
		{
			RedBlackTreeNode<T> nil = RedBlackTreeNode<T>.Nil;
			RedBlackTreeNode<T> node = new RedBlackTreeNode<T>(item, NodeColor.Red);
			RedBlackTreeNode<T> parent = nil;
			RedBlackTreeNode<T> current = Root;
			while (current != nil)
			{
				parent = current;
				current = comparer.Compare(item, current.Data) < 0 ? current.Left : current.Right;
			}
			node.Parent = parent;
			if (parent == nil)
				Root = node;
			else if (comparer.Compare(item, parent.Data) < 0)
				parent.Left = node;
			else
				parent.Right = node;

			while (node.Parent.Color == NodeColor.Red)
			{
				RedBlackTreeNode<T> grandParent = node.Parent.Parent;
				bool parentIsLeft = node.Parent == grandParent.Left;
				RedBlackTreeNode<T> uncle = parentIsLeft ? grandParent.Right : grandParent.Left;
				if (uncle.Color == NodeColor.Red)
				{
					node.Parent.Color = NodeColor.Black;
					uncle.Color = NodeColor.Black;
					grandParent.Color = NodeColor.Red;
					node = grandParent;
					continue;
				}
				if (node == (parentIsLeft ? node.Parent.Right : node.Parent.Left))
				{
					node = node.Parent;
					Rotate(node, parentIsLeft);
				}
				node.Parent.Color = NodeColor.Black;
				grandParent.Color = NodeColor.Red;
				Rotate(grandParent, !parentIsLeft);
			}
			Root.Color = NodeColor.Black;
		}

		/// <summary>
		/// Rotates left (the right child rises) or right (the left child rises).
		/// </summary>
		void Rotate(RedBlackTreeNode<T> node, bool left)
		{
			RedBlackTreeNode<T> nil = RedBlackTreeNode<T>.Nil;
			RedBlackTreeNode<T> child = left ? node.Right : node.Left;
			RedBlackTreeNode<T> inner = left ? child.Left : child.Right;
			if (left)
				node.Right = inner;
			else
				node.Left = inner;
			if (inner != nil)
				inner.Parent = node;
			child.Parent = node.Parent;
			if (node.Parent == nil)
				Root = child;
			else if (node == node.Parent.Left)
				node.Parent.Left = child;
			else
				node.Parent.Right = child;
			if (left)
				child.Left = node;
			else
				child.Right = node;
			node.Parent = child;
		}

		internal RedBlackTreeNode<T> Root;

		/// <summary>
		/// The nodes below the given one in order.
		/// </summary>
		internal IEnumerable<RedBlackTreeNode<T>> InorderTreeWalk(RedBlackTreeNode<T> node)
		{
			if (node == RedBlackTreeNode<T>.Nil)
				yield break;
			foreach (RedBlackTreeNode<T> left in InorderTreeWalk(node.Left))
				yield return left;
			yield return node;
			foreach (RedBlackTreeNode<T> right in InorderTreeWalk(node.Right))
				yield return right;
		}
	}

	/// <summary>
	/// A node of a red-black tree; Nil is the black sentinel that stands for every leaf.
	/// </summary>
	internal class RedBlackTreeNode<T>
	{
		internal static readonly RedBlackTreeNode<T> Nil = new RedBlackTreeNode<T>(default(T), NodeColor.Black);

		internal RedBlackTreeNode(T data, NodeColor color)
		{
			Data = data;
			Color = color;
			Left = Right = Parent = Nil ?? this;
		}

		internal T Data;

		internal NodeColor Color;

		internal RedBlackTreeNode<T> Left;

		internal RedBlackTreeNode<T> Right;

		internal RedBlackTreeNode<T> Parent;
	}

	/// <summary>
	/// The colour of a red-black tree node.
	/// </summary>
	internal enum NodeColor
	{
		Red,
		Black
	}
}
