using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace BELLAVAN.Packaging
{
	/// <summary>
	/// Used internally
	/// </summary>
	internal class StaticDiskDataSource : IStaticDataSource
	{
		/// <summary>
		/// The path is only stored here; the file is not touched until GetSource runs.
		/// </summary>
		private string fileName_;

		/// <summary>
		/// Create a StaticDiskDataSource for the given fileName
		/// </summary>
		/// <param name="fileName">filename to create datasource from</param>
		public StaticDiskDataSource(string fileName)
		{
			fileName_ = fileName;
		}

		/// <summary>Returns a stream for the fileName associated with the instance.</summary>
		/// <returns>Returns the Stream for this file</returns>
		public Stream GetSource()
		{
			// Each call opens a new read-only stream, and the caller must dispose it.
			return File.OpenRead(fileName_);
		}
	}

	/// <summary>
	/// Used internally
	/// </summary>
	internal class DynamicDiskDataSource : IDynamicDataSource
	{
        /// <summary>Returns a stream for the fileName associated with the instance.</summary>
        /// <returns>Returns the Stream for this file, or null when no name is given</returns>
        /// <param name="entry">The ZipEntry for which to retrieve the source. </param>
        /// <param name="name">The filesystem path that the application has provided for 
        /// the ZipEntry.</param>
        public Stream GetSource(ZipEntry entry, string name)
		{
			// The entry is not used; only the path decides the source. A null path yields a null
			// stream rather than an exception.
			Stream result = null;
			if (name != null)
			{
				result = File.OpenRead(name);
			}
            return result;
		}        
	}
}
