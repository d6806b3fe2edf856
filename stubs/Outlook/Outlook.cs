// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): Outlook is the host
// and cannot be had here. Plain classes with only the members the add-in and its example call.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders
    {
        olFolderInbox = 6,
        olFolderJunk = 23
    }

    public class Application
    {
        private NameSpace _NameSpace = new NameSpace();

        /// <summary>
        /// The type is ignored here; Outlook accepts only "MAPI".
        /// </summary>
        public NameSpace GetNamespace(string type)
        {
            return _NameSpace;
        }
    }

    public class NameSpace
    {
        private Dictionary<OlDefaultFolders, Folder> _Folders = new Dictionary<OlDefaultFolders, Folder>();

        public void Logon(object profile, object password, object showDialog, object newSession)
        {
        }

        public Folder GetDefaultFolder(OlDefaultFolders folderType)
        {
            if (!_Folders.ContainsKey(folderType))
            {
                _Folders[folderType] = new Folder();
            }
            return _Folders[folderType];
        }
    }

    public class Folder
    {
        private Items _Items;

        public Folder()
        {
            _Items = new Items(this);
        }

        public Items Items { get { return _Items; } }
    }

    /// <summary>
    /// A folder's items; a mail added here belongs to that folder. Outlook runs the add-in's calls
    /// from other threads one at a time: moves hold the lock, and a walk sees the items as they were.
    /// </summary>
    public class Items : Collection<object>, IEnumerable
    {
        internal static readonly object Lock = new object();
        private Folder _Folder;

        internal Items(Folder folder)
        {
            _Folder = folder;
        }

        protected override void InsertItem(int index, object item)
        {
            base.InsertItem(index, item);
            MailItem mail = item as MailItem;
            if (mail != null)
            {
                mail.Parent = _Folder;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            lock (Lock)
            {
                return new List<object>(this).GetEnumerator();
            }
        }
    }

    public class MailItem
    {
        public string SenderEmailAddress { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string HTMLBody { get; set; }
        public Folder Parent { get; internal set; }

        public void Move(Folder destination)
        {
            lock (Items.Lock)
            {
                if (Parent != null)
                {
                    Parent.Items.Remove(this);
                }
                destination.Items.Add(this);
            }
        }
    }

    /// <summary>
    /// The mails the user has selected.
    /// </summary>
    public class Selection : List<object>
    {
    }
}
