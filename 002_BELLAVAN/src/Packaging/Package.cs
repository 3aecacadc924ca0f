using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using BELLAVAN.Spreadsheet;

namespace BELLAVAN.Packaging
{
	/// <summary>
	/// Package
	/// </summary>
	internal partial class Package
	{
		internal Package(Stream p0)
		{
			throw new NotImplementedException();
		}

		internal void Extract()
		{
			throw new NotImplementedException();
		}

		internal bool HasPackagePart(Uri p0)
		{
			throw new NotImplementedException();
		}

		internal PackagePart GetPart(Uri p0)
		{
			throw new NotImplementedException();
		}

		internal PackagePart CreatePart(Uri p0, string p1)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// PackagePart
	/// </summary>
	internal partial class PackagePart
	{
		internal byte[] PartData;

		internal Package Package;

		internal Relationship GetRelationship(string p0)
		{
			throw new NotImplementedException();
		}

		internal List<Relationship> GetRelationshipList()
		{
			throw new NotImplementedException();
		}

		internal Relationship CreateRelationship(Uri p0, TargetMode p1, string p2)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// Relationship
	/// </summary>
	internal partial class Relationship
	{
		internal Uri TargetUri;

		internal Uri SourceUri;

		internal string RelationshipType;

		internal Package Package;

		internal string Id;

	}


	/// <summary>
	/// How strongly a part is compressed in the zip.
	/// </summary>
	internal enum CompressionOption
	{
		NotCompressed,
		Normal
	}

	/// <summary>
	/// Whether a relationship's target is inside the package.
	/// </summary>
	internal enum TargetMode
	{
		Internal,
		External
	}
}
