using System.Collections.Generic;
using System.Xml.Serialization;

namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// The company phone book of a line, as sent by the phone book server:
    /// &lt;Phonebook&gt;&lt;Item&gt;&lt;FirstName/&gt;...&lt;/Item&gt;...&lt;/Phonebook&gt;.
    /// </summary>
    [XmlRoot("Phonebook")]
    public class Phonebook
    {
        public Phonebook()
        {
            Items = new List<PhonebookItem>();
        }

        [XmlElement("Item")]
        public List<PhonebookItem> Items { get; set; }
    }
}
