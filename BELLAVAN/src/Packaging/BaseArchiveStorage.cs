using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Runtime.Serialization;

namespace BELLAVAN.Packaging
{
	/// <summary>
	/// Provides a base implementation of <see cref="IArchiveStorage"/> 
	/// for implementors to inherit from.
	/// </summary>
	public abstract class BaseArchiveStorage : IArchiveStorage
	{		
		/// <summary>
		/// Set once in the constructor and never changed afterwards, so one instance serves a
		/// single update mode for its whole life. Derived storages read it through UpdateMode to
		/// choose between temporary copies and direct update. The abstract members below form the
		/// contract a derived class must fill: GetTemporaryOutput and ConvertTemporaryToFinal for
		/// staged writes, MakeTemporaryCopy and OpenForDirectUpdate for existing data, and Dispose
		/// when the archive closes. The exception types declared after this class keep a protected
		/// SerializationInfo constructor, which the runtime needs to rebuild a [Serializable]
		/// exception on the far side of a serialization boundary. ZipException derives from
		/// SharpZipBaseException so callers can catch the base type for any archive error.
		/// </summary>
		FileUpdateMode updateMode_;
		/// <summary>
		/// Initializes a new instance
		/// </summary>
		/// <param name="updateMode"></param>
		public BaseArchiveStorage(FileUpdateMode updateMode)
		{
			this.updateMode_ = updateMode;
		}

		/// <summary>
		/// Returns the update mode for this instance
		/// </summary>
		public FileUpdateMode UpdateMode
		{
			get
			{
				return this.updateMode_;
			}
		}

		/// <summary>
		/// Returns a stream to use as temporary storage
		/// </summary>
		/// <returns>A stream for temporary storage</returns>
		public abstract Stream GetTemporaryOutput();
		/// <summary>
		/// Called to convert the temporary storage into "final" storage
		/// </summary>
		/// <returns>The final stream</returns>
		public abstract Stream ConvertTemporaryToFinal();
		/// <summary>
		/// Called to make a stream copy of a source stream
		/// </summary>
		/// <param name="stream">The stream to copy from</param>
		/// <returns>A copy of the provided stream</returns>
		public abstract Stream MakeTemporaryCopy(Stream stream);		
		/// <summary>
		/// Called to open a source <see cref="Stream"/> for update directly
		/// </summary>
		/// <param name="stream">The source stream to open for direct update</param>
		/// <returns>A usable stream</returns>
		public abstract Stream OpenForDirectUpdate(Stream stream);
		/// <summary>
		/// Disposes of the storage when the <see cref="ZipFile"/> is closed
		/// </summary>
		public abstract void Dispose();
	}
    
    
    /// <summary>
    /// Base exception type for all SharpZipLib exceptions.
    /// </summary>
    [Serializable] 
    internal class SharpZipBaseException : ApplicationException
    {
	#region Constructors
		/// <summary>
		/// Deserialization constructor 
		/// </summary>
		/// <param name="info"><see cref="SerializationInfo"/> for this constructor</param>
		/// <param name="context"><see cref="StreamingContext"/> for this constructor</param>
	    protected SharpZipBaseException(SerializationInfo info, StreamingContext context) : base(info, context){}
		
		/// <summary>
		/// Initialise a new instance of <see cref="SharpZipBaseException"/>.
		/// </summary>
		public SharpZipBaseException() {}
		
		/// <summary>
		/// Initialise a new instance of <see cref="SharpZipBaseException"/> with its message string.
		/// </summary>
		/// <param name="message">A <see cref="string"/> that describes the error.</param>
		public SharpZipBaseException(string message) : base(message) {}
		
		/// <summary>
		/// Initialise a new instance of <see cref="SharpZipBaseException"/>.
		/// </summary>
		/// <param name="message">A <see cref="string"/> that describes the error.</param>
		/// <param name="innerException">The <see cref="Exception"/> that caused this exception.</param>
		public SharpZipBaseException(string message, Exception innerException) : base(message, innerException) {}
		#endregion
    }

    /// <summary>
    /// An exception during compression or decompression.
    /// </summary>
    [Serializable]
    internal class ZipException : SharpZipBaseException {
		#region Constructors

		/// <summary>
		/// Deserialization constructor 
		/// </summary>
		/// <param name="info"><see cref="SerializationInfo"/> for this constructor</param>
		/// <param name="context"><see cref="StreamingContext"/> for this constructor</param>
		protected ZipException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
		
		/// <summary>
		/// Initialise a new instance of <see cref="ZipException"/>.
		/// </summary>
		public ZipException() 
		{}

		/// <summary>
		/// Initialise a new instance of <see cref="ZipException"/> with its message string.
		/// </summary>
		/// <param name="message">A <see cref="string"/> that describes the error.</param>
		public ZipException(string message) : base(message)
		{}

		/// <summary>
		/// Initialise a new instance of <see cref="ZipException"/>.
		/// </summary>
		/// <param name="message">A <see cref="string"/> that describes the error.</param>
		/// <param name="exception">The <see cref="Exception"/> that caused this exception.</param>
		public ZipException(string message, Exception exception) : base(message, exception)
		{}

		#endregion
    }
    
}
