/*
 * Wraps an Exchange Web Services connection to one inbox so that callers can read a message's MIME
 * content, delete a message and walk the inbox's changes, turning failures into integer codes or
 * false plus a last-error string. Reading, deleting and starting an enumeration each check
 * m_opened first. An enumeration starts with CreateInboxEnum, which resets an EnumHandle and
 * fetches the first batch through SyncFolderItems. enumNextInboxChange then hands out one change
 * at a time and fetches the next batch when the current one is used up. EnumHandle carries the
 * batch, the read position and the current and previous sync states, so a later enumeration can
 * resume from where this one stopped.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using System.Net;
using System.Net.Mime;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Exchange.WebServices.Data;

namespace Drabeto.Exchange
{
    /// <summary>
    /// Cursor state for one inbox enumeration: the batch of changes last fetched, the index of the
    /// next change to hand out, and the sync states before and after that batch.
    /// </summary>
    internal class EnumHandle : IDisposable
    {
        /// <summary>
        /// The members below are read and written directly by EwsClient as well as through these
        /// methods.
        /// </summary>
        public bool gotEnum;
        /// <summary>
        /// True once the server reports no more changes; enumNextInboxChanges then stops calling
        /// the server.
        /// </summary>
        public bool isEndOfChanges;
        /// <summary>
        /// Counts rejected sync states in the current enumeration, so that a reset and retry
        /// happens at most once.
        /// </summary>
        public Int32 invalidTokenCount;
        public string syncState;
        /// <summary>
        /// The sync state from before the last fetched batch, kept because that batch may not have
        /// been fully consumed.
        /// </summary>
        public string prevSyncState;
        public ChangeCollection<ItemChange> icc;
        public Int32 syncIndex;		// Tracks the next message item to view
        /// <summary>
        /// Starts at -1 and goes up by one for each batch's sync state.
        /// </summary>
        public Int32 syncStateCount;

        public EnumHandle()
        {
            clearEnum();
        }

        void go()
        {
            clearEnum();
        }

        /// <summary>
        /// Full reset, including both sync states, so the next enumeration starts with no sync
        /// state.
        /// </summary>
        public void clearEnum()
        {
            invalidTokenCount = 0;
            gotEnum = false;
            icc = null;
            syncIndex = -1;
            isEndOfChanges = true;
            syncState = null;
            prevSyncState = null;
            syncStateCount = -1;
        }

        /// <summary>
        /// Resets the cursor for a new pass but keeps syncState, so the enumeration resumes from
        /// the last stored state.
        /// </summary>
        public void newEnum()
        {
            invalidTokenCount = 0;
            gotEnum = false;
            icc = null;
            syncIndex = -1;
            isEndOfChanges = false;
            if (string.IsNullOrEmpty(syncState))
            {
                prevSyncState = null;
            }
            
        }

        /// <summary>
        /// Hides the -1 start value. Example: after clearEnum the count is -1 and this returns 0;
        /// after two SetSyncState(string) calls the count is 1.
        /// </summary>
        public Int32 GetSyncStateCount()
        {
            return (syncStateCount == -1 ? 0 : syncStateCount);
        }


        /// <summary>
        /// Shifts the old state into prevSyncState so GetEndState can fall back to it while the new
        /// batch is still being read.
        /// </summary>
        public void SetSyncState(string newSyncState)
        {
            syncStateCount++;

            prevSyncState = syncState;
            syncState = newSyncState;
        }

        /// <summary>
        /// Seeds a state from a null-terminated character buffer, or clears it when the pointer is
        /// null or the buffer is empty. Both fields get the same value, so GetEndState returns it
        /// whichever branch it takes, and the counter is left unchanged.
        /// </summary>
        public unsafe void SetSyncState(char* startSyncState)
        {
            if (startSyncState != null && *startSyncState != '\0')
            {
                syncState = new string(startSyncState);
                prevSyncState = syncState;
            }
            else
            {
                syncState = prevSyncState = null;
            }
        }

        /// <summary>
        /// A syncIndex of -1 means no batch is pending, so the latest state covers everything seen.
        /// Otherwise unread changes may remain, and the state from before that batch is returned so
        /// those changes come back next time.
        /// </summary>
        public void GetEndState(out string endState)
        {
            if (syncIndex == -1) 
            {
                endState = syncState;
            }
            else
            {
                endState = prevSyncState;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                clearEnum();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal partial class EwsClient : IDisposable
    {
        bool m_traceOn;
        unsafe delegate*<void*, string, void> m_ewsTrace;

        /// <summary>
        /// Same reset as Close: drops the service and inbox references and clears the client's own
        /// enumeration handle.
        /// </summary>
        void ClearClient()
        {
            m_opened = false;
            m_service = null;
            m_inbox = null;
            m_LastError = null;
            m_enumHandle.clearEnum();
        }

        unsafe void* m_traceContext;
        bool m_opened;
        ExchangeService m_service;
        Folder m_inbox;
        PropertySet m_mimePropertySet;
        PropertySet m_idPropertySet;
        FolderId m_inboxId;
        string m_LastError;

        EnumHandle m_enumHandle;

        static bool SSLFilterInstalled;

        /// <summary>
        /// Stores the message and echoes it to the console only when tracing is on and the message
        /// is not empty.
        /// </summary>
        void SetLastError(string LastError)
        {
            m_LastError = LastError;
            if (m_traceOn)
            {
                if (!string.IsNullOrEmpty(m_LastError))
                    Console.WriteLine(m_LastError);
            }
        }

        /// <summary>
        /// Returns null for an empty message as well as for no message.
        /// </summary>
        public string GetLastErrorMsg()
        {
            if ((!string.IsNullOrEmpty(m_LastError)))
                return m_LastError;
            return null;
        }
        public void Close()
        {
            m_opened  = false;
            m_service = null;
            m_inbox   = null;
            m_LastError = null;
            m_enumHandle.clearEnum();
        }

        /// <summary>
        /// Returns 0 on success, 6 when the inbox is not open, a code from GetErrorFromServiceError
        /// for server errors, and 1 for any other exception. If the message has empty MIME content,
        /// msg stays empty and the result is still 0.
        /// </summary>
        public int GetMailItem(string remoteId, out string msg)
        {
            int result = 0;

            m_LastError = null; 
            if (m_traceOn)
            {
                if (!string.IsNullOrEmpty(m_LastError))
                    Console.WriteLine(m_LastError);
            }

            msg = string.Empty;

            if (!m_opened)
            {
                SetLastError("The Inbox is not open.");
                return 6;
            }

            try
            {
                // Binds with m_mimePropertySet so that MimeContent is loaded in the same call.
                EmailMessage emailMessage = EmailMessage.Bind( m_service, new ItemId(remoteId), m_mimePropertySet);
                if (emailMessage.MimeContent.Content.Length > 0)
                {
                    msg = emailMessage.MimeContent.ToString();
                    result = 0;
                }
            }
            catch (ServiceResponseException e)
            {
                SetLastError("Failed to read the email: "+e.Message);
                result = GetErrorFromServiceError(e.ErrorCode);
            }
            catch (Exception e)
            {
                SetLastError("Failed to read the email: " + e.Message);
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// Uses the same result codes as GetMailItem. The message is bound again by id before the
        /// delete call.
        /// </summary>
        public int DeleteMailItem(string remoteId, [MarshalAs(UnmanagedType.U1)] bool permanentDelete)
        {
            var result = 0;

            m_LastError = null; 
            if (m_traceOn)
            {
                if (!string.IsNullOrEmpty(m_LastError))
                    Console.WriteLine(m_LastError);
            }


            if (!m_opened)
            {
                SetLastError("The Inbox is not open.");
                return 6;
            }
            
            try
            {
                // A hard delete removes the item outright; otherwise it is moved to Deleted Items.
                DeleteMode deleteMode = permanentDelete ? DeleteMode.HardDelete : DeleteMode.MoveToDeletedItems;
                EmailMessage.Bind(m_service, new ItemId(remoteId)).Delete(deleteMode); 
                result = 0;
            }
            catch (ServiceResponseException e)
            {
                SetLastError("Failed to Delete the email: " + e.Message);
                result = GetErrorFromServiceError(e.ErrorCode);
            }
            catch (Exception e)
            {
                SetLastError("Failed to Delete the email: " + e.Message);
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// Returns false when the inbox is not open or the first fetch fails. The handle passed in
        /// is the one that enumNextInboxChange must then be given.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CreateInboxEnum(EnumHandle enumHandle)
        {
            m_LastError = null; 
            if (m_traceOn)
            {
                if (!string.IsNullOrEmpty(m_LastError))
                    Console.WriteLine(m_LastError);
            }

            if ((!m_opened))
            {
                SetLastError("The Inbox is not open.");
                return false;
            }

            enumHandle.newEnum();

            // Get the initial items from the Inbox
            return (enumNextInboxChanges(enumHandle));
        }


        /// <summary>
        /// Returns true with ic left null when no change is available, either because the fetched
        /// batch was empty or because the end of changes had already been reached. Callers must
        /// check ic as well as the return value.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool enumNextInboxChange(EnumHandle enumHandle, out ItemChange ic)
        {
            ic = null;

            // The -1 test comes first, so icc is never read while it is still null.
            if ((enumHandle.syncIndex == -1) || (enumHandle.syncIndex >= enumHandle.icc.Count))
            {
                // Get the next set if items from the Inbox
                if (!enumNextInboxChanges(enumHandle))
                   return false;
                if (enumHandle.syncIndex == -1)
                   return true;
            }

            try
            {
                // Post-increment hands out the current change and advances the cursor. Once
                // syncIndex reaches icc.Count, the next call fetches a new batch.
                ic = enumHandle.icc[enumHandle.syncIndex++]; // Get the item changes
                return true;
            }
            catch (Exception e)
            {
                SetLastError( "Failed to retrieve ChangeItem: "+e.Message);
                return false;
            }
        }

        /// <summary>
        /// Fetches the next batch into the handle. It returns true without calling the server after
        /// the end was reached, leaving syncIndex at -1.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe bool enumNextInboxChanges(EnumHandle enumHandle)
        {
            enumHandle.syncIndex = -1;
            if (enumHandle.isEndOfChanges)
                return true;

            try
            {
                // Asks for at most 100 changes with only the properties in m_idPropertySet,
                // starting from the handle's stored sync state.
                ChangeCollection<ItemChange> icc = m_service.SyncFolderItems(m_inboxId, m_idPropertySet, null, 100, SyncFolderItemsScope.NormalItems, enumHandle.syncState);
                enumHandle.icc = icc;

                // syncIndex stays -1 for an empty batch, which enumNextInboxChange treats as
                // nothing to hand out.
                if (icc.Count > 0)
                   enumHandle.syncIndex = 0;

                // Recorded after the batch is stored, so prevSyncState keeps the state from before
                // this batch.
                enumHandle.SetSyncState(enumHandle.icc.SyncState);

                if (!(enumHandle.icc.MoreChangesAvailable))
                {
                    enumHandle.isEndOfChanges = true;
                    if (m_traceOn)
                        Trace("Reached the last change");
                }

                if ((enumHandle.icc.Count != 0) && (m_traceOn))
                    Trace("Successfully enumerated " + enumHandle.icc.Count + " changes");

                return true;
            }
            catch  (ServiceResponseException e)
            {
                SetLastError("Failed to enumerate the Inbox: " + e.Message);
                if (e.ErrorCode == ServiceError.ErrorInvalidSyncStateData)
                {
                    // The post-increment lets only the first rejection in an enumeration retry. A
                    // second rejection falls through and returns false.
                    if (enumHandle.invalidTokenCount++ == 0) // Only try once
                    {
                        if (m_traceOn)
                            Trace("The Syncronization key is invalid, clear the key and retry once");
                        // Clearing the state makes the recursive call start the sync again without
                        // a stored state.
                        enumHandle.SetSyncState((char*)null);
                        return (enumNextInboxChanges(enumHandle));
                    }
                }
                return false;
            }
            catch  (Exception e)
            {
                SetLastError( "Failed to enumerate the Inbox: " + e.Message);
                return false;
            }
        }


        /// <summary>
        /// Installs the certificate callback once per process. The callback replaces any callback
        /// already set on ServicePointManager.
        /// </summary>
        static void InstallSSLFilter()
        {
            if (!SSLFilterInstalled)
            {
                ServicePointManager.ServerCertificateValidationCallback = SSLCallBack;
                SSLFilterInstalled = true;
            }
        }

        /// <summary>
        /// Accepts a server certificate only when validation reported no policy errors.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static bool SSLCallBack(object sender,
                        X509Certificate certificate,
                        X509Chain chain,
                        System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Maps selected Exchange service errors to fixed integer codes. All the transient and
        /// availability errors listed share 170, and any other error gives 1.
        /// </summary>
        int GetErrorFromServiceError(ServiceError ErrorCode)
        {
            int hResult = 1;
            switch (ErrorCode)
            {
                case ServiceError.ErrorInvalidUserInfo:
                    hResult = 2202; break;

                case ServiceError.ErrorInvalidArgument:
                    hResult = 87; break;

                case ServiceError.ErrorItemNotFound:
                    hResult = 1168; break;

                case ServiceError.ErrorAccessDenied:
                    hResult = 5; break;

                case ServiceError.ErrorNotEnoughMemory:
                    hResult = 14; break;

                case ServiceError.ErrorPasswordExpired:
                    hResult = 1330; break;

                case ServiceError.ErrorServerBusy:
                case ServiceError.ErrorInternalServerTransientError:
                case ServiceError.ErrorInsufficientResources:
                case ServiceError.ErrorIndividualMailboxLimitReached:
                case ServiceError.ErrorConnectionFailed:
                case ServiceError.ErrorClientDisconnected:
                case ServiceError.ErrorMailboxFailover:
                case ServiceError.ErrorMailboxMoveInProgress:
                case ServiceError.ErrorMailboxStoreUnavailable:
                    hResult = 170; break;

                default:
                    hResult = 1; break;
            }
 
            return hResult; 
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                ClearClient();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }  // class EwsClient
}  // namespace Drabeto.Exchange
