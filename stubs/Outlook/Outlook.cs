// Stands in for Microsoft.Office.Interop.Outlook (Outlook is a host program that is not here).
// Only the members that eQall calls: the mail item of "send logs" and the contacts folder that
// the core reads. MailItem.Display writes the composed mail as an .eml file in the temp folder and
// opens it with the shell. The contacts folder holds the ContactItems that a test or a try adds
// to its Items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0
    }

    public enum OlAttachmentType
    {
        olByValue = 1
    }

    public enum OlDefaultFolders
    {
        olFolderContacts = 10
    }

    public interface _Application
    {
        object CreateItem(OlItemType ItemType);

        NameSpace GetNamespace(string Type);
    }

    public class Application : _Application
    {
        private static readonly NameSpace Mapi = new NameSpace();

        public object CreateItem(OlItemType ItemType)
        {
            return new MailItem();
        }

        public NameSpace GetNamespace(string Type)
        {
            return Mapi;
        }
    }

    public class NameSpace
    {
        private readonly MAPIFolder _contacts = new MAPIFolder();

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return _contacts;
        }
    }

    public class MAPIFolder
    {
        public Items Items { get; } = new Items();
    }

    public class Items : IEnumerable
    {
        private readonly List<object> _items = new List<object>();

        /// <summary>Puts an item into the folder (the stand-in's way for a test or a try).</summary>
        public object Add(object Item)
        {
            lock (_items) _items.Add(Item);
            return Item;
        }

        public void Clear()
        {
            lock (_items) _items.Clear();
        }

        public IEnumerator GetEnumerator()
        {
            lock (_items) return _items.ToArray().GetEnumerator();
        }
    }

    public class ContactItem
    {
        public string EntryID { get; set; } = Guid.NewGuid().ToString("N");
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
    }

    public interface _MailItem
    {
        string Subject { get; set; }
        string To { get; set; }
        string Body { get; set; }
        Attachments Attachments { get; }
        void Display(object Modal);
    }

    public class MailItem : _MailItem
    {
        public string Subject { get; set; }
        public string To { get; set; }
        public string Body { get; set; }
        public Attachments Attachments { get; } = new Attachments();

        /// <summary>
        /// Writes the mail as an .eml file in the temp folder (attachments as their paths) and
        /// opens it with the shell.
        /// </summary>
        public void Display(object Modal)
        {
            var eml = new StringBuilder();
            eml.Append("To: ").Append(To).Append("\r\n");
            eml.Append("Subject: ").Append(Subject).Append("\r\n");
            foreach (Attachment attachment in Attachments)
            {
                eml.Append("X-Attachment: ").Append(attachment.PathName).Append("\r\n");
            }
            eml.Append("Content-Type: text/plain; charset=utf-8\r\n\r\n");
            eml.Append(Body);
            foreach (Attachment attachment in Attachments)
            {
                eml.Append("\r\nAttachment: ").Append(attachment.PathName);
            }
            string path = Path.Combine(Path.GetTempPath(), "eQall-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".eml");
            File.WriteAllText(path, eml.ToString(), Encoding.UTF8);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    public class Attachments : IEnumerable
    {
        private readonly List<Attachment> _attachments = new List<Attachment>();

        public Attachment Add(object Source, object Type, object Position, object DisplayName)
        {
            var attachment = new Attachment { PathName = Source as string };
            _attachments.Add(attachment);
            return attachment;
        }

        public IEnumerator GetEnumerator()
        {
            return _attachments.GetEnumerator();
        }
    }

    public class Attachment
    {
        public string PathName { get; set; }
    }
}
