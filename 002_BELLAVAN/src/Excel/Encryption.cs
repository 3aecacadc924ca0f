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
	/// BiffDecrypter
	/// </summary>
	internal partial class BiffDecrypter
	{
		internal BiffDecrypter()
		{
			throw new NotImplementedException();
		}

		internal BiffDecrypter(FilePassRecord p0, string p1)
		{
			throw new NotImplementedException();
		}

		internal GenericBiff Decrypt(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

		internal bool EncryptionKeyVerification()
		{
			throw new NotImplementedException();
		}

		internal void InitRC4(int p0)
		{
			throw new NotImplementedException();
		}

		internal void Skip(int p0)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// FilePassRecord
	/// </summary>
	internal partial class FilePassRecord
	{
		internal FilePassRecord(GenericBiff p0)
		{
			throw new NotImplementedException();
		}

	}

}
