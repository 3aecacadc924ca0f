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
	/// XlsHeader
	/// </summary>
	internal partial class XlsHeader
	{
		internal XlsHeader()
		{
			throw new NotImplementedException();
		}

		internal XlsHeader(Sector p0)
		{
			throw new NotImplementedException();
		}

		internal int sectDifStart;

		internal int sectDif;

		internal int numSectMiniFat;

		internal int sectDirStart;

		internal int numSectFat;

		internal int[] sectFat;

		internal MemoryStream GetStream()
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// FatTable
	/// </summary>
	internal partial class FatTable
	{
		internal FatTable()
		{
			throw new NotImplementedException();
		}

		internal FatTable(CompoundFile p0)
		{
			throw new NotImplementedException();
		}

		internal ArrayList FindChain(int p0)
		{
			throw new NotImplementedException();
		}

		internal void Add(int p0)
		{
			throw new NotImplementedException();
		}

		internal int Count;

		internal int this[int p0]
		{
			get { throw new NotImplementedException(); } set { throw new NotImplementedException(); }
		}

		internal MemoryStream GetStream()
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// MiniFatTable
	/// </summary>
	internal partial class MiniFatTable
	{
		internal MiniFatTable()
		{
			throw new NotImplementedException();
		}

		internal MiniFatTable(CompoundFile p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// SectorCollection
	/// </summary>
	internal partial class SectorCollection
	{
		internal SectorCollection()
		{
			throw new NotImplementedException();
		}

		internal void Add(Sector p0)
		{
			throw new NotImplementedException();
		}

		internal int Count;

		internal Sector this[int p0]
		{
			get { throw new NotImplementedException(); }
		}

		internal MemoryStream GetStream()
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// Directory
	/// </summary>
	internal partial class Directory
	{
		internal Directory()
		{
			throw new NotImplementedException();
		}

		internal Directory(CompoundFile p0)
		{
			throw new NotImplementedException();
		}

		internal DirectoryEntry RootStorage;

		internal void ReadStreamData()
		{
			throw new NotImplementedException();
		}

		internal DirectoryEntry AddDirectoryEntry(string p0)
		{
			throw new NotImplementedException();
		}

		internal MemoryStream SaveStreamData()
		{
			throw new NotImplementedException();
		}

		internal DirectoryEntry FindDirectoryEntry(DirectoryEntry p0, string p1)
		{
			throw new NotImplementedException();
		}

		internal static string[] GetLogicalDrives()
		{
			throw new NotImplementedException();
		}

		internal static string GetCurrentDirectory()
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// DirectoryEntry
	/// </summary>
	internal partial class DirectoryEntry
	{
		internal int ID;

		internal byte EntryType;

		internal int FirstSectorID;

		internal int StreamLength;

		internal byte[] Data;

		internal SortedList<string, DirectoryEntry> Members;

		internal int MembersTreeNodeDID;

		internal byte NodeColor;

		internal int LeftChildDID;

		internal int RightChildDID;

	}

	/// <summary>
	/// RedBlackTree{T}
	/// </summary>
	internal partial class RedBlackTree<T>
	{
		internal RedBlackTree()
		{
			throw new NotImplementedException();
		}

		internal void Add(T p0)
		{
			throw new NotImplementedException();
		}

		internal RedBlackTreeNode<T> Root;

		internal IEnumerable<RedBlackTreeNode<T>> InorderTreeWalk(RedBlackTreeNode<T> p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// RedBlackTreeNode{T}
	/// </summary>
	internal partial class RedBlackTreeNode<T>
	{
		internal static RedBlackTreeNode<T> Nil;

		internal T Data;

		internal NodeColor Color;

		internal RedBlackTreeNode<T> Left;

		internal RedBlackTreeNode<T> Right;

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
