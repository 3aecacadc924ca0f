/*
 * Holds a sheet header string, read from the data of a BIFF record and written back as a HEADER
 * record made of a record id, a length field and the Unicode string bytes; StreamLength has to
 * match the bytes GetStream produces.
 */
using System;
using System.IO;

namespace BELLAVAN.Spreadsheet
{
    public class ExcelHeader
    {
        // Fields:Member Variables
        private string HeaderStr;
       
        // Property Methods
        public string HeaderString
        {
            get { return HeaderStr; }
            set { HeaderStr = value; }
        }

        internal bool IsHeader
        {
            get
            {
                // A null or empty string counts as no header, including when the record had no
                // data and HeaderStr was never set.
                if (string.IsNullOrEmpty(HeaderStr))
                    return false;
                return true;
            }
        }

        internal long StreamLength
        {
            get
            {
                // The record's length field plus four bytes for the id and the length field; for
                // "Page", 4*2+3 = 11, then 15.
                return (HeaderStr.Length * 2) + 7;
            }
        }

        // Constructors
        public ExcelHeader(string HeaderString)
        {
            HeaderStr = HeaderString;
        }

        internal ExcelHeader(GenericBiff Biff)
        {
            try
            {
                MemoryStream BiffDataStream = new MemoryStream(Biff.Data);
                BinaryReader BiffDataReader = new BinaryReader(BiffDataStream);
                if (BiffDataStream.Length > 0)
                {
                    this.HeaderStr = StringFactory.ReadComplexString(BiffDataReader);
                }
            }
            catch(Exception ex)
            {
                // Any read failure is rethrown with the original exception kept as the inner
                // exception.
                throw new ExcelDataFormatException ("Invalid data of Header.",ex);

            }
           
        }

        // Methods
        internal MemoryStream GetStream()
        {
            MemoryStream TempStream = new MemoryStream();
            BinaryWriter TempWriter = new BinaryWriter(TempStream);

            TempWriter.Write((Int16)RecordID.HEADER);
            TempWriter.Write((Int16)((this.HeaderStr.Length * 2) + 3));
            TempWriter.Write(StringFactory.GetUnicodeBytes(this.HeaderStr, TypeOfInputString.FormulaOrSST));
            // Rewound so the caller reads the record from its start.
            TempStream.Position = 0;
            return TempStream;
        }
    }
}
