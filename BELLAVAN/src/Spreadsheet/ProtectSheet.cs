using System.IO;

namespace BELLAVAN.Spreadsheet
{
    /// <summary>
    /// Sheet protection settings: each action property being true means that action stays allowed.
    /// Only select locked and unlocked cells start allowed.
    /// </summary>
    public class ProtectSheet
    {
        private bool isProtected;

        private bool autoFilter = false;
        private bool deleteColumns = false;
        private bool deleteRows = false;
        private bool formatCells = false;
        private bool formatColumns = false;
        private bool formatRows = false;
        private bool insertColumns = false;
        private bool insertHyperlinks = false;
        private bool insertRows = false;
        private bool objects = false;
        private bool pivotTables = false;
        private bool scenarios = false;
        private bool selectLockedCells = true;
        private bool selectUnlockedCells = true;
        private bool sort = false;
        private string passwordHash;

        public ProtectSheet()
        {
        }

        /// <summary>
        /// Not read by CreateTagProtection, which always marks the sheet as protected.
        /// </summary>
        public bool IsProtected
        {
            get { return isProtected; }
            set { isProtected = value; }
        }
        public bool AutoFilter
        {
            get { return autoFilter; }
            set { autoFilter = value; }
        }
        public bool DeleteColumns
        {
            get { return deleteColumns; }
            set { deleteColumns = value; }
        }
        public bool DeleteRows
        {
            get { return deleteRows; }
            set { deleteRows = value; }
        }
        public bool FormatCells
        {
            get { return formatCells; }
            set { formatCells = value; }
        }
        public bool FormatColumns
        {
            get { return formatColumns; }
            set { formatColumns = value; }
        }
        public bool FormatRows
        {
            get { return formatRows; }
            set { formatRows = value; }
        }
        public bool InsertColumns
        {
            get { return insertColumns; }
            set { insertColumns = value; }
        }
        public bool InsertHyperlinks
        {
            get { return insertHyperlinks; }
            set { insertHyperlinks = value; }
        }
        public bool InsertRows
        {
            get { return insertRows; }
            set { insertRows = value; }
        }
        public bool Objects
        {
            get { return objects; }
            set { objects = value; }
        }
        public bool PivotTables
        {
            get { return pivotTables; }
            set { pivotTables = value; }
        }
        public bool Scenarios
        {
            get { return scenarios; }
            set { scenarios = value; }
        }
        public bool SelectLockedCells
        {
            get { return selectLockedCells; }
            set { selectLockedCells = value; }
        }
        public bool SelectUnlockedCells
        {
            get { return selectUnlockedCells; }
            set { selectUnlockedCells = value; }
        }
        public bool Sort
        {
            get { return sort; }
            set { sort = value; }
        }

        /// <summary>
        /// Keeps the password hash of the sheet as its hexadecimal text.
        /// </summary>
        internal void SetHashPassword(string hash)
        {
            passwordHash = hash;
        }

        /// <summary>
        /// Reads the allowed actions from a FEATHEADR record of sheet protection: after the
        /// 12-byte future-record header, the feature type (2 = protection), a reserved byte and
        /// the 4-byte header size comes a 4-byte mask in which a set bit allows the action.
        /// </summary>
        internal void SetProtection(GenericBiff biff)
        {
            if (biff.Data.Length < 23 || System.BitConverter.ToInt16(biff.Data, 12) != 2)
                return;
            int flags = System.BitConverter.ToInt32(biff.Data, 19);
            objects = (flags & 0x0001) != 0;
            scenarios = (flags & 0x0002) != 0;
            formatCells = (flags & 0x0004) != 0;
            formatColumns = (flags & 0x0008) != 0;
            formatRows = (flags & 0x0010) != 0;
            insertColumns = (flags & 0x0020) != 0;
            insertRows = (flags & 0x0040) != 0;
            insertHyperlinks = (flags & 0x0080) != 0;
            deleteColumns = (flags & 0x0100) != 0;
            deleteRows = (flags & 0x0200) != 0;
            selectLockedCells = (flags & 0x0400) != 0;
            sort = (flags & 0x0800) != 0;
            autoFilter = (flags & 0x1000) != 0;
            pivotTables = (flags & 0x2000) != 0;
            selectUnlockedCells = (flags & 0x4000) != 0;
        }

        /// <summary>
        /// The actions a sheet starts with allowed: select locked and unlocked cells.
        /// </summary>
        const int DefaultFlags = 0x4400;

        /// <summary>
        /// The allowed actions as the mask of a FEATHEADR record, in which a set bit allows the
        /// action (the mirror of SetProtection).
        /// </summary>
        int GetProtectionFlags()
        {
            return (objects ? 0x0001 : 0) | (scenarios ? 0x0002 : 0) | (formatCells ? 0x0004 : 0) |
                (formatColumns ? 0x0008 : 0) | (formatRows ? 0x0010 : 0) | (insertColumns ? 0x0020 : 0) |
                (insertRows ? 0x0040 : 0) | (insertHyperlinks ? 0x0080 : 0) | (deleteColumns ? 0x0100 : 0) |
                (deleteRows ? 0x0200 : 0) | (selectLockedCells ? 0x0400 : 0) | (sort ? 0x0800 : 0) |
                (autoFilter ? 0x1000 : 0) | (pivotTables ? 0x2000 : 0) | (selectUnlockedCells ? 0x4000 : 0);
        }

        /// <summary>
        /// The protection block of a protected sheet: PROTECT, SCENPROTECT and OBJPROTECT (1 where
        /// scenarios or objects may not be edited) and PASSWORD where there is a hash; nothing when
        /// the sheet is not protected.
        /// </summary>
        internal MemoryStream GetStream()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            if (isProtected)
            {
                WriteFlagRecord(writer, RecordID.PROTECT, 1);
                WriteFlagRecord(writer, RecordID.SCENPROTECT, scenarios ? 0 : 1);
                WriteFlagRecord(writer, RecordID.OBJPROTECT, objects ? 0 : 1);
                if (!string.IsNullOrEmpty(passwordHash))
                    WriteFlagRecord(writer, RecordID.PASSWORD, System.Convert.ToInt32(passwordHash, 16));
            }
            writer.Flush();
            return stream;
        }

        /// <summary>
        /// A record of one 2-byte value.
        /// </summary>
        static void WriteFlagRecord(BinaryWriter writer, RecordID id, int value)
        {
            writer.Write((short)id);
            writer.Write((short)2);
            writer.Write((ushort)value);
        }

        /// <summary>
        /// The FEATHEADR record of sheet protection with the mask of the allowed actions, laid out
        /// as SetProtection reads it; nothing when the allowed actions are the defaults.
        /// </summary>
        internal MemoryStream GetFeatureStream()
        {
            MemoryStream stream = new MemoryStream();
            int flags = GetProtectionFlags();
            if (flags == DefaultFlags)
                return stream;
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((short)RecordID.FEATHEADR);
            writer.Write((short)23);
            // The future-record header: the record number again, no flags, 8 reserved bytes.
            writer.Write((short)RecordID.FEATHEADR);
            writer.Write((short)0);
            writer.Write(0L);
            writer.Write((short)2);
            writer.Write((byte)1);
            // The header data is the mask that follows.
            writer.Write(-1);
            writer.Write(flags);
            writer.Flush();
            return stream;
        }

        /// <summary>
        /// Builds the sheetProtection element, always with sheet="1". An attribute is written only
        /// where the setting differs from the schema default, where 1 blocks an action and 0 allows
        /// it.
        /// </summary>
        internal System.Xml.XmlElement CreateTagProtection(System.Xml.XmlDocument parentDocument)
        {
            System.Xml.XmlElement sheetProtection = parentDocument.CreateElement("sheetProtection", XmlNamespaceURI.SpreadsheetMain);
            sheetProtection.SetAttribute("sheet", "1");
            // These actions are blocked by default, so "0" is written only when the property
            // allows them.
            if (autoFilter)
                sheetProtection.SetAttribute("autoFilter", "0");
            if (deleteColumns)
                sheetProtection.SetAttribute("deleteColumns", "0");
            if (deleteRows)
                sheetProtection.SetAttribute("deleteRows", "0");
            if (formatCells)
                sheetProtection.SetAttribute("formatCells", "0");
            if (formatColumns)
                sheetProtection.SetAttribute("formatColumns", "0");
            if (formatRows)
                sheetProtection.SetAttribute("formatRows", "0");
            if (insertColumns)
                sheetProtection.SetAttribute("insertColumns", "0");
            if (insertHyperlinks)
                sheetProtection.SetAttribute("insertHyperlinks", "0");
            if (insertRows)
                sheetProtection.SetAttribute("insertRows", "0");
            // Objects and scenarios are allowed by default in the schema, so "1" is written to
            // block them when the property is false.
            if (!objects)
                sheetProtection.SetAttribute("objects", "1");
            if (pivotTables)
                sheetProtection.SetAttribute("pivotTables", "0");
            if (!scenarios)
                sheetProtection.SetAttribute("scenarios", "1");
            // Cell selection is allowed by default; "1" blocks it when the property is false.
            if (!selectLockedCells)
                sheetProtection.SetAttribute("selectLockedCells", "1");
            if (!selectUnlockedCells)
                sheetProtection.SetAttribute("selectUnlockedCells", "1");
            if (sort)
                sheetProtection.SetAttribute("sort", "0");
            return sheetProtection;
        }
    }
}
