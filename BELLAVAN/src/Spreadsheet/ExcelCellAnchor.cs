namespace BELLAVAN.Spreadsheet
{
    /// <summary>
    /// The two-cell anchor of a picture or chart: how it moves with the cells (EditAs) and the
    /// cells it runs from and to.
    /// </summary>
    public class ExcelCellAnchor
    {
        private string _EditAs;

        private ExcelCellAnchorAddress _From = new ExcelCellAnchorAddress();

        private ExcelCellAnchorAddress _To = new ExcelCellAnchorAddress();

        // <xsd:complexType name="CT_TwoCellAnchor">
        //   <xsd:sequence>
        //     <xsd:group ref="EG_Anchor" minOccurs="2" maxOccurs="2"/>
        //     <xsd:element name="clientData" type="CT_AnchorClientData" minOccurs="1" maxOccurs="1"/>
        //   </xsd:sequence>
        //   <xsd:attribute name="editAs" type="ST_EditAs" use="optional" default="twoCell"/>
        // </xsd:complexType>
        // <xsd:group name="EG_Anchor">
        //   <xsd:choice>
        //     <xsd:group ref="EG_ObjectChoices" minOccurs="1" maxOccurs="1"/>
        //     <xsd:element name="contentPart" minOccurs="1" maxOccurs="1" type="CT_Rel"/>
        //   </xsd:choice>
        // </xsd:group>
        // <xsd:group name="EG_ObjectChoices">
        //   <xsd:choice>
        //     <xsd:element name="sp" type="CT_Shape" minOccurs="1" maxOccurs="1"/>
        //     <xsd:element name="grpSp" minOccurs="1" maxOccurs="1" type="CT_GroupShape"/>
        //     <xsd:element name="graphicFrame" minOccurs="1" maxOccurs="1" type="CT_GraphicalObjectFrame"/>
        //     <xsd:element name="cxnSp" type="CT_Connector" minOccurs="1" maxOccurs="1"/>
        //     <xsd:element name="pic" type="CT_Picture" minOccurs="1" maxOccurs="1"/>
        //   </xsd:choice>
        // </xsd:group>
        internal ExcelCellAnchor()
        {
            // The schema default, as the XML constructor starts with.
            this._EditAs = "twoCell";
        }

        internal ExcelCellAnchor(System.Xml.XmlNode XmlCellAnchorTag)
        {
            // Matches the schema default, which applies when the editAs attribute is absent.
            this._EditAs = "twoCell";

             
            foreach (System.Xml.XmlAttribute xmla in XmlCellAnchorTag.Attributes)
            {
                if (xmla.Name == "editAs")
                {
                    // Taken as written, with no check against the allowed editAs values.
                    this._EditAs = xmla.Value;
                }
            }

            foreach (System.Xml.XmlNode xmln in XmlCellAnchorTag.ChildNodes)
            {
                // Name includes any namespace prefix, so only these exact spellings match, each
                // with the xdr prefix.
                switch (xmln.Name)
                {
                    case "xdr:from":
                        this._From = new ExcelCellAnchorAddress(xmln);
                        continue;
                    case "xdr:to":
                        this._To = new ExcelCellAnchorAddress(xmln);
                        continue;
                    case "xdr:pic":
                        continue;
                    case "xdr:clientData":
                        continue;
                    case "xdr:cxnSp":
                        continue;
                    case "xdr:graphicFrame":
                        continue;
                    case "xdr:grpSp":
                        continue;
                    case "xdr:sp":
                        continue;
                    default:
                        // Any other child name ends the whole read, so each new child kind needs
                        // its own case above.
                        throw new ExcelDataFormatException("Unknown name of child element of twoCellAnchor. Name of child element - " + xmln.Name + ".");
                }
            }
        }

        public string EditAs
        {
            get
            {
                return this._EditAs;
            }
            set
            {
                this._EditAs = value;
            }
        }

        public ExcelCellAnchorAddress From
        {
            get
            {
                return this._From;
            }
            set
            {
                this._From = value;
            }
        }

        public ExcelCellAnchorAddress To
        {
            get
            {
                return this._To;
            }
            set
            {
                this._To = value;
            }
        }
    
        /// <summary>
        /// The from (0) or to (1) address.
        /// </summary>
        internal ExcelCellAnchorAddress this[int index]
        {
            get
            {
                return index == 0 ? this._From : this._To;
            }
        }
    }
}
