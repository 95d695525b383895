/*
 * Builds the client's two property sets, one with MIME content and one with ids only, and opens a
 * mailbox by binding its Inbox through an ExchangeService, keeping the trace callback and context
 * that Trace uses later. Open gives 0 and marks the client opened on success. On a
 * ServiceResponseException it gives the code mapped from the service error, and on any other
 * exception it gives 1, keeping the failure message as the last error in both cases.
 */
using System;

using Microsoft.Exchange.WebServices.Data;

namespace Drabeto.Exchange
{
    internal partial class EwsClient
    {
        public EwsClient()
        {
            m_enumHandle = new EnumHandle();
            m_mimePropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.MimeContent);
            m_idPropertySet = new PropertySet(BasePropertySet.IdOnly);
        }

        unsafe void Trace(string msg)
        {
            // With no callback, tracing does nothing.
            if (m_ewsTrace != null)
                m_ewsTrace(m_traceContext, msg);
        }

        public unsafe int Open(string url, string user, string password, delegate*<void*, string, void> ewsTrace, void* traceContext)
        {
            m_LastError = null;
            m_ewsTrace = ewsTrace;
            m_traceContext = traceContext;
            m_traceOn = (ewsTrace != null);

            InstallSSLFilter();

            try
            {
                m_service = new ExchangeService { Url = new Uri(url), Credentials = new WebCredentials(user, password) };
                m_inbox = Folder.Bind(m_service, WellKnownFolderName.Inbox);
                m_inboxId = m_inbox.Id;
                m_opened = true;
                return 0;
            }
            catch (ServiceResponseException e)
            {
                SetLastError("Failed to open the Inbox: " + e.Message);
                return GetErrorFromServiceError(e.ErrorCode);
            }
            catch (Exception e)
            {
                SetLastError("Failed to open the Inbox: " + e.Message);
                return 1;
            }
        }
    }  // class EwsClient
}  // namespace Drabeto.Exchange
