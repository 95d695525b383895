// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data) and for the Exchange server
// behind it, which can't be had here. Instead of a server it serves a mailbox kept in a folder:
// ExchangeService.Url is that folder, each mail folder is a subfolder ("Inbox", "Deleted Items"),
// each message is one .eml file holding its MIME text, and its file name is its item id.
// Only the members that Drabeto.Exchange calls. Credentials are kept, not checked: no sign-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName { Inbox }
    public enum BasePropertySet { IdOnly }
    public enum DeleteMode { HardDelete, MoveToDeletedItems }
    public enum ChangeType { Create, Delete }
    public enum SyncFolderItemsScope { NormalItems }

    public enum ServiceError
    {
        ErrorAccessDenied, ErrorClientDisconnected, ErrorConnectionFailed, ErrorFolderNotFound,
        ErrorIndividualMailboxLimitReached, ErrorInsufficientResources, ErrorInternalServerTransientError,
        ErrorInvalidArgument, ErrorInvalidSyncStateData, ErrorInvalidUserInfo, ErrorItemNotFound,
        ErrorMailboxFailover, ErrorMailboxMoveInProgress, ErrorMailboxStoreUnavailable,
        ErrorNotEnoughMemory, ErrorPasswordExpired, ErrorServerBusy
    }

    public class ServiceResponseException : Exception
    {
        internal ServiceResponseException(ServiceError errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ServiceError ErrorCode { get; }
    }

    public class WebCredentials
    {
        internal readonly string User, Password;

        public WebCredentials(string user, string password)
        {
            User = user;
            Password = password;
        }
    }

    public class PropertyDefinition
    {
    }

    public class ItemSchema
    {
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition();
    }

    public class PropertySet
    {
        internal readonly PropertyDefinition[] Properties;

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] additionalProperties)
        {
            // The base property set is ignored and only the additional properties are kept here;
            // in the EWS Managed API the base set is part of the property set.
            Properties = additionalProperties;
        }
    }

    public class FolderId
    {
        internal readonly string Path;

        internal FolderId(string path)
        {
            Path = path;
        }
    }

    public class ItemId
    {
        public ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }
    }

    public class MimeContent
    {
        internal MimeContent(byte[] content)
        {
            Content = content;
        }

        public byte[] Content { get; }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(Content);
        }
    }

    public class ItemChange
    {
        internal ItemChange(ChangeType changeType, string uniqueId)
        {
            ChangeType = changeType;
            ItemId = new ItemId(uniqueId);
        }

        public ChangeType ChangeType { get; }
        public ItemId ItemId { get; }
    }

    public class ChangeCollection<TChange>
    {
        readonly List<TChange> m_changes;

        internal ChangeCollection(List<TChange> changes, bool moreChangesAvailable, string syncState)
        {
            m_changes = changes;
            MoreChangesAvailable = moreChangesAvailable;
            SyncState = syncState;
        }

        public int Count => m_changes.Count;
        public TChange this[int index] => m_changes[index];
        public bool MoreChangesAvailable { get; }
        public string SyncState { get; }
    }

    public class ExchangeService
    {
        public Uri Url { get; set; }
        public WebCredentials Credentials { get; set; }

        internal string FolderPath(string name)
        {
            return Path.Combine(Url.LocalPath, name);
        }

        // The sync state holds the ids that the caller has been told of, behind a hash that shows it was issued here
        public ChangeCollection<ItemChange> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet, IEnumerable<ItemId> ignoredItemIds,
                                                            int maxChangesReturned, SyncFolderItemsScope syncScope, string syncState)
        {
            // propertySet, ignoredItemIds and syncScope are not used here, and maxChangesReturned
            // is not checked, whereas the EWS Managed API throws for values outside 1 to 512.
            var known = new SortedSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(syncState))
            {
                if (syncState.Length < 16 || Seal(syncState.Substring(16)) != syncState)
                    throw new ServiceResponseException(ServiceError.ErrorInvalidSyncStateData, "The synchronization state data is corrupt or otherwise invalid.");
                known.UnionWith(Encoding.UTF8.GetString(Convert.FromBase64String(syncState.Substring(16))).Split('/', StringSplitOptions.RemoveEmptyEntries));
            }

            var present = new SortedSet<string>(Directory.GetFiles(syncFolderId.Path, "*.eml").Select(Path.GetFileName), StringComparer.Ordinal);
            List<ItemChange> changes = present.Where(id => !known.Contains(id)).Select(id => new ItemChange(ChangeType.Create, id))
                .Concat(known.Where(id => !present.Contains(id)).Select(id => new ItemChange(ChangeType.Delete, id)))
                .Take(maxChangesReturned + 1).ToList();
            bool more = changes.Count > maxChangesReturned;
            if (more)
                changes.RemoveAt(maxChangesReturned);

            foreach (ItemChange change in changes)
            {
                if (change.ChangeType == ChangeType.Create)
                    known.Add(change.ItemId.UniqueId);
                else
                    known.Remove(change.ItemId.UniqueId);
            }
            return new ChangeCollection<ItemChange>(changes, more, Seal(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("/", known)))));
        }

        static string Seal(string body)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)), 0, 8) + body;
        }
    }

    public class Folder
    {
        public FolderId Id { get; private set; }

        // Each well-known folder is the subfolder of its name
        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            string path = service.FolderPath(name.ToString());
            if (!Directory.Exists(path))
                throw new ServiceResponseException(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store.");
            return new Folder { Id = new FolderId(path) };
        }
    }

    public class EmailMessage
    {
        readonly ExchangeService m_service;
        readonly string m_path;

        EmailMessage(ExchangeService service, string path, MimeContent mimeContent)
        {
            m_service = service;
            m_path = path;
            MimeContent = mimeContent;
        }

        public MimeContent MimeContent { get; }

        public static EmailMessage Bind(ExchangeService service, ItemId id)
        {
            return Bind(service, id, new PropertySet(BasePropertySet.IdOnly));
        }

        // An item id names its message in any folder of the mailbox
        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            string path = Directory.GetDirectories(service.Url.LocalPath).Select(folder => Path.Combine(folder, id.UniqueId)).FirstOrDefault(File.Exists);
            if (path == null)
                throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
            // MimeContent is read only when the property set asks for it and is otherwise null
            // here; the EWS Managed API instead throws ServiceObjectPropertyException when a
            // property that was not loaded is read.
            MimeContent mimeContent = propertySet.Properties.Contains(ItemSchema.MimeContent) ? new MimeContent(File.ReadAllBytes(path)) : null;
            return new EmailMessage(service, path, mimeContent);
        }

        public void Delete(DeleteMode deleteMode)
        {
            if (deleteMode == DeleteMode.HardDelete)
            {
                File.Delete(m_path);
                return;
            }
            string deletedItems = m_service.FolderPath("Deleted Items");
            Directory.CreateDirectory(deletedItems);
            File.Move(m_path, Path.Combine(deletedItems, Path.GetFileName(m_path)), true);
        }
    }
}
