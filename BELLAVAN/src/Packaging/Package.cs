using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

namespace BELLAVAN.Packaging
{
	/// <summary>
	/// An Open Packaging Conventions package (ECMA-376 part 2) held in memory: its parts by URI, their
	/// content types from [Content_Types].xml and the relationships from the _rels parts, read from and
	/// saved to a zip through SharpZipLib.
	/// </summary>
	internal class Package
	{
		#region Fields

		internal const string RelationshipsContentType = "application/vnd.openxmlformats-package.relationships+xml";
		const string ContentTypesNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";
		const string RelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
		const string ContentTypesName = "[Content_Types].xml";

		/// <summary>The zip the package is read from; null for a package made to be written.</summary>
		Stream source;

		/// <summary>The parts by part name, in the order they were read or created.</summary>
		readonly Dictionary<string, PackagePart> parts = new Dictionary<string, PackagePart>(StringComparer.OrdinalIgnoreCase);
		readonly List<PackagePart> partList = new List<PackagePart>();

		/// <summary>The package-level relationships (_rels/.rels), whose source is the package root.</summary>
		readonly PackagePart root;

		#endregion

		#region Constructors

		/// <summary>
		/// A package read from a zip stream; Extract reads its parts.
		/// </summary>
		internal Package(Stream stream)
			: this()
		{
			source = stream;
		}

		/// <summary>
		/// An empty package to be filled with CreatePart and written with Save.
		/// </summary>
		internal Package()
		{
			root = new PackagePart(this, "/", null);
		}

		#endregion

		#region Reading

		/// <summary>
		/// Reads every part of the zip with its content type and relationships.
		/// </summary>
		internal void Extract()
		{
			Stream stream = source;
			if (!stream.CanSeek)
			{
				MemoryStream copy = new MemoryStream();
				stream.CopyTo(copy);
				stream = copy;
			}
			stream.Position = 0;

			Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
			List<string> names = new List<string>();
			using (ZipFile zip = new ZipFile(stream, true))
			{
				foreach (ZipEntry entry in zip)
				{
					if (!entry.IsFile)
						continue;
					MemoryStream data = new MemoryStream();
					using (Stream input = zip.GetInputStream(entry))
						input.CopyTo(data);
					string name = NormalizeName(entry.Name);
					entries[name] = data.ToArray();
					names.Add(name);
				}
			}

			byte[] contentTypesData;
			if (!entries.TryGetValue("/" + ContentTypesName, out contentTypesData))
				throw new InvalidDataException("The package has no " + ContentTypesName + " part.");
			Dictionary<string, string> defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			Dictionary<string, string> overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (XmlNode node in LoadXml(contentTypesData).DocumentElement.ChildNodes)
			{
				if (node.NodeType != XmlNodeType.Element)
					continue;
				if (node.LocalName == "Default")
					defaults[node.Attributes["Extension"].Value] = node.Attributes["ContentType"].Value;
				else if (node.LocalName == "Override")
					overrides[NormalizeName(node.Attributes["PartName"].Value)] = node.Attributes["ContentType"].Value;
			}

			foreach (string name in names)
			{
				if (name == "/" + ContentTypesName || IsRelationshipPart(name))
					continue;
				string contentType;
				if (!overrides.TryGetValue(name, out contentType))
					defaults.TryGetValue(Path.GetExtension(name).TrimStart('.'), out contentType);
				AddPart(new PackagePart(this, name, contentType) { PartData = entries[name] });
			}

			ReadRelationships(root, entries);
			foreach (PackagePart part in partList)
				ReadRelationships(part, entries);
		}

		/// <summary>
		/// Reads the relationships of a part from its _rels/&lt;name&gt;.rels part, when there is one.
		/// </summary>
		void ReadRelationships(PackagePart part, Dictionary<string, byte[]> entries)
		{
			byte[] data;
			if (!entries.TryGetValue(RelationshipPartName(part.Name), out data))
				return;
			foreach (XmlNode node in LoadXml(data).DocumentElement.ChildNodes)
			{
				if (node.NodeType != XmlNodeType.Element || node.LocalName != "Relationship")
					continue;
				XmlAttribute mode = node.Attributes["TargetMode"];
				TargetMode targetMode = mode != null && mode.Value == "External" ? TargetMode.External : TargetMode.Internal;
				part.AddRelationship(node.Attributes["Id"].Value, node.Attributes["Target"].Value,
					targetMode, node.Attributes["Type"].Value);
			}
		}

		static XmlDocument LoadXml(byte[] data)
		{
			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			document.Load(new MemoryStream(data));
			return document;
		}

		#endregion

		#region Parts

		/// <summary>
		/// Whether the package holds a part of that name (names compare without case).
		/// </summary>
		internal bool HasPackagePart(Uri partUri)
		{
			return parts.ContainsKey(NormalizeName(partUri.OriginalString));
		}

		/// <summary>
		/// The part of that name; an ArgumentException when there is none.
		/// </summary>
		internal PackagePart GetPart(Uri partUri)
		{
			PackagePart part;
			if (!parts.TryGetValue(NormalizeName(partUri.OriginalString), out part))
				throw new ArgumentException("The package has no part " + partUri.OriginalString + ".");
			return part;
		}

		/// <summary>
		/// Adds an empty part of that name and content type, replacing a part of the same name.
		/// </summary>
		internal PackagePart CreatePart(Uri partUri, string contentType)
		{
			string name = NormalizeName(partUri.OriginalString);
			PackagePart old;
			if (parts.TryGetValue(name, out old))
				partList.Remove(old);
			PackagePart part = new PackagePart(this, name, contentType) { PartData = new byte[0] };
			AddPart(part);
			return part;
		}

		/// <summary>
		/// Adds a package-level relationship (written to _rels/.rels), such as the one to the workbook part.
		/// </summary>
		internal Relationship CreateRelationship(Uri targetUri, TargetMode targetMode, string relationshipType)
		{
			return root.CreateRelationship(targetUri, targetMode, relationshipType);
		}

		void AddPart(PackagePart part)
		{
			parts[part.Name] = part;
			partList.Add(part);
		}

		/// <summary>
		/// A part name as the package keys it: one leading slash, forward slashes.
		/// </summary>
		static string NormalizeName(string name)
		{
			return "/" + name.Replace('\\', '/').TrimStart('/');
		}

		static bool IsRelationshipPart(string name)
		{
			return name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)
				&& name.IndexOf("/_rels/", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// The name of the relationship part of a part: /dir/name.ext gives /dir/_rels/name.ext.rels.
		/// </summary>
		static string RelationshipPartName(string partName)
		{
			int slash = partName.LastIndexOf('/');
			return partName.Substring(0, slash + 1) + "_rels/" + partName.Substring(slash + 1) + ".rels";
		}

		#endregion

		#region Writing

		/// <summary>
		/// Writes the whole package as a zip to the stream, which stays open: [Content_Types].xml, the
		/// package relationships, then every part followed by its relationships.
		/// </summary>
		internal void Save(Stream stream)
		{
			using (ZipOutputStream zip = new ZipOutputStream(stream))
			{
				zip.IsStreamOwner = false;
				zip.SetLevel(6);
				WriteEntry(zip, "/" + ContentTypesName, CreateContentTypes());
				if (root.Relationships.Count > 0)
					WriteEntry(zip, RelationshipPartName("/"), CreateRelationships(root));
				foreach (PackagePart part in partList)
				{
					WriteEntry(zip, part.Name, part.PartData ?? new byte[0]);
					if (part.Relationships.Count > 0)
						WriteEntry(zip, RelationshipPartName(part.Name), CreateRelationships(part));
				}
				zip.Finish();
			}
		}

		static void WriteEntry(ZipOutputStream zip, string name, byte[] data)
		{
			ZipEntry entry = new ZipEntry(name.TrimStart('/'));
			entry.DateTime = DateTime.Now;
			entry.Size = data.Length;
			zip.PutNextEntry(entry);
			zip.Write(data, 0, data.Length);
			zip.CloseEntry();
		}

		byte[] CreateContentTypes()
		{
			MemoryStream stream = new MemoryStream();
			XmlWriter writer = CreateXml(stream);
			writer.WriteStartElement("Types", ContentTypesNamespace);
			writer.WriteStartElement("Default", ContentTypesNamespace);
			writer.WriteAttributeString("Extension", "rels");
			writer.WriteAttributeString("ContentType", RelationshipsContentType);
			writer.WriteEndElement();
			foreach (PackagePart part in partList)
			{
				writer.WriteStartElement("Override", ContentTypesNamespace);
				writer.WriteAttributeString("PartName", part.Name);
				writer.WriteAttributeString("ContentType", part.ContentType ?? "application/octet-stream");
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			return CloseXml(writer, stream);
		}

		static byte[] CreateRelationships(PackagePart part)
		{
			MemoryStream stream = new MemoryStream();
			XmlWriter writer = CreateXml(stream);
			writer.WriteStartElement("Relationships", RelationshipsNamespace);
			foreach (Relationship relationship in part.Relationships)
			{
				writer.WriteStartElement("Relationship", RelationshipsNamespace);
				writer.WriteAttributeString("Id", relationship.Id);
				writer.WriteAttributeString("Type", relationship.RelationshipType);
				writer.WriteAttributeString("Target", relationship.TargetUri.OriginalString);
				if (relationship.TargetMode == TargetMode.External)
					writer.WriteAttributeString("TargetMode", "External");
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			return CloseXml(writer, stream);
		}

		/// <summary>
		/// A writer of an XML part into the stream, as UTF-8 without a byte order mark; CloseXml ends it.
		/// </summary>
		internal static XmlWriter CreateXml(MemoryStream stream)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(false);
			XmlWriter writer = XmlWriter.Create(stream, settings);
			writer.WriteStartDocument(true);
			return writer;
		}

		/// <summary>
		/// Ends the writer's document and gives the bytes of the part.
		/// </summary>
		internal static byte[] CloseXml(XmlWriter writer, MemoryStream stream)
		{
			writer.WriteEndDocument();
			writer.Close();
			return stream.ToArray();
		}

		#endregion
	}

	/// <summary>
	/// One part of a package: its name, content type, data and the relationships it is the source of.
	/// </summary>
	internal class PackagePart
	{
		/// <summary>The part's bytes as they are stored in (or will be written to) the zip.</summary>
		internal byte[] PartData;

		internal Package Package;

		/// <summary>The part name, an absolute path such as /xl/workbook.xml.</summary>
		internal readonly string Name;

		internal readonly string ContentType;

		internal readonly List<Relationship> Relationships = new List<Relationship>();

		internal PackagePart(Package package, string name, string contentType)
		{
			Package = package;
			Name = name;
			ContentType = contentType;
		}

		/// <summary>
		/// The relationship with that id (an r:id or r:embed value); null when there is none.
		/// </summary>
		internal Relationship GetRelationship(string id)
		{
			foreach (Relationship relationship in Relationships)
				if (relationship.Id == id)
					return relationship;
			return null;
		}

		internal List<Relationship> GetRelationshipList()
		{
			return new List<Relationship>(Relationships);
		}

		/// <summary>
		/// Adds a relationship from this part, with the first free id of the form rId1, rId2...
		/// </summary>
		internal Relationship CreateRelationship(Uri targetUri, TargetMode targetMode, string relationshipType)
		{
			int n = Relationships.Count + 1;
			while (GetRelationship("rId" + n) != null)
				n++;
			return AddRelationship("rId" + n, targetUri.OriginalString, targetMode, relationshipType);
		}

		internal Relationship AddRelationship(string id, string target, TargetMode targetMode, string relationshipType)
		{
			Relationship relationship = new Relationship();
			relationship.Id = id;
			relationship.SourceUri = new Uri(Name, UriKind.Relative);
			relationship.TargetUri = targetMode == TargetMode.External
				? new Uri(target, UriKind.RelativeOrAbsolute) : new Uri(target, UriKind.Relative);
			relationship.TargetMode = targetMode;
			relationship.RelationshipType = relationshipType;
			relationship.Package = Package;
			Relationships.Add(relationship);
			return relationship;
		}
	}

	/// <summary>
	/// A relationship from a part (or the package) to a target part or external resource.
	/// </summary>
	internal class Relationship
	{
		/// <summary>The Target as written in the .rels part, relative to the source part's folder.</summary>
		internal Uri TargetUri;

		/// <summary>The name of the source part; "/" for a package-level relationship.</summary>
		internal Uri SourceUri;

		internal string RelationshipType;

		internal Package Package;

		internal string Id;

		internal TargetMode TargetMode;
	}

	/// <summary>
	/// How strongly a part is compressed in the zip.
	/// </summary>
	internal enum CompressionOption
	{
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
