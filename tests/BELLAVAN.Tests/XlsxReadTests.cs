using System;
using System.IO;
using System.Text;
using BELLAVAN.Packaging;
using BELLAVAN.Spreadsheet;
using Xunit;

namespace BELLAVAN.Tests
{
	/// <summary>
	/// Reading .xlsx workbooks: the OPC package, passwords, styles and sheets.
	/// </summary>
	public class XlsxReadTests
	{
		public XlsxReadTests()
		{
			Licence.Verified();
		}

		static string DataPath(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
		}

		#region Package

		[Fact]
		public void PackageSavedAndReadBackKeepsPartsContentTypesAndRelationships()
		{
			Package package = new Package();
			package.CreateRelationship(new Uri("xl/workbook.xml", UriKind.Relative), TargetMode.Internal, "officeDocument");
			PackagePart workbook = package.CreatePart(new Uri("/xl/workbook.xml", UriKind.Relative), "application/wb+xml");
			workbook.PartData = Encoding.UTF8.GetBytes("<workbook/>");
			Assert.Equal("rId1", workbook.CreateRelationship(new Uri("worksheets/sheet1.xml", UriKind.Relative), TargetMode.Internal, "worksheet").Id);
			Assert.Equal("rId2", workbook.CreateRelationship(new Uri("http://example.com/a", UriKind.Absolute), TargetMode.External, "hyperlink").Id);
			package.CreatePart(new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative), "application/ws+xml").PartData = new byte[] { 1, 2, 3 };
			MemoryStream stream = new MemoryStream();
			package.Save(stream);

			Package read = new Package(new MemoryStream(stream.ToArray()));
			read.Extract();
			Assert.True(read.HasPackagePart(new Uri("/XL/Workbook.xml", UriKind.Relative)));
			Assert.False(read.HasPackagePart(new Uri("/xl/_rels/workbook.xml.rels", UriKind.Relative)));
			PackagePart part = read.GetPart(new Uri("/xl/workbook.xml", UriKind.Relative));
			Assert.Equal("<workbook/>", Encoding.UTF8.GetString(part.PartData));
			Assert.Equal("application/wb+xml", part.ContentType);
			Assert.Equal(new byte[] { 1, 2, 3 }, read.GetPart(new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative)).PartData);
			Relationship sheet = part.GetRelationship("rId1");
			Assert.Equal("worksheets/sheet1.xml", sheet.TargetUri.OriginalString);
			Assert.Equal("/xl/workbook.xml", sheet.SourceUri.OriginalString);
			Assert.Same(read, sheet.Package);
			Assert.Equal(TargetMode.External, part.GetRelationship("rId2").TargetMode);
			Assert.Equal("http://example.com/a", part.GetRelationship("rId2").TargetUri.OriginalString);
			Assert.Equal("officeDocument", read.GetRelationshipList()[0].RelationshipType);
		}

		#endregion
	}
}
