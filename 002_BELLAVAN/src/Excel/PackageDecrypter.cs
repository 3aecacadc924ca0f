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
	/// PackageDecrypter
	/// </summary>
	internal partial class PackageDecrypter
	{
		internal PackageDecrypter(Stream p0, Stream p1)
		{
			throw new NotImplementedException();
		}

		internal Stream Decrypt(string p0)
		{
			throw new NotImplementedException();
		}

	}
}
