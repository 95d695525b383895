/*
 * Runs the client against a fresh temporary mailbox folder per test, with Inbox and Deleted Items
 * subfolders. Trace messages reach the m_trace list through Collect, which gets the list back from
 * the GCHandle passed as the callback context. OpenClient and Enumerate drive the calls in the
 * order these tests use: Open first, then for each enumeration SetSyncState, CreateInboxEnum,
 * enumNextInboxChange until it gives null, and GetEndState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.Exchange.WebServices.Data;
using Xunit;

namespace Drabeto.Exchange.Tests
{
    // Each test works on a mailbox folder of its own, served by the stand-in in stubs/
    public unsafe class EwsClientTests : IDisposable
    {
        readonly string m_mailbox = Directory.CreateTempSubdirectory().FullName;
        readonly List<string> m_trace = new List<string>();
        GCHandle m_traceHandle;

        public EwsClientTests()
        {
            // A normal, unpinned handle: its IntPtr identifies the list without pinning it, and
            // Dispose frees it.
            m_traceHandle = GCHandle.Alloc(m_trace);
            Directory.CreateDirectory(Inbox);
            Directory.CreateDirectory(DeletedItems);
        }

        public void Dispose()
        {
            m_traceHandle.Free();
            // Removes the whole mailbox tree, including any messages the test left.
            Directory.Delete(m_mailbox, true);
        }

        string Inbox => Path.Combine(m_mailbox, "Inbox");
        string DeletedItems => Path.Combine(m_mailbox, "Deleted Items");

        void AddMessage(string id)
        {
            // The file name is the item id, and the text is a minimal MIME message with one header
            // and a body.
            File.WriteAllText(Path.Combine(Inbox, id), "Subject: " + id + "\r\n\r\nHello\r\n");
        }

        static void Collect(void* context, string msg)
        {
            ((List<string>)GCHandle.FromIntPtr((IntPtr)context).Target).Add(msg);
        }

        EwsClient OpenClient()
        {
            var client = new EwsClient();
            // The mailbox folder path serves as the service URL.
            Assert.Equal(0, client.Open(m_mailbox, "user", "password", &Collect, (void*)GCHandle.ToIntPtr(m_traceHandle)));
            return client;
        }

        // Enumerates from the saved state until the end or until stopAfter changes, and hands back GetEndState's state
        static List<string> Enumerate(EwsClient client, EnumHandle handle, string state, out string endState, int stopAfter = int.MaxValue)
        {
            // A null state pins as a null pointer, an empty one as a pointer to an empty string.
            fixed (char* s = state)
                handle.SetSyncState(s);
            Assert.True(client.CreateInboxEnum(handle), client.GetLastErrorMsg());
            var changes = new List<string>();
            // stopAfter lets a test leave the enumeration part-way, before the null that ends it.
            while (changes.Count < stopAfter)
            {
                Assert.True(client.enumNextInboxChange(handle, out ItemChange ic), client.GetLastErrorMsg());
                if (ic == null)
                    break;
                changes.Add(ic.ChangeType + " " + ic.ItemId.UniqueId);
            }
            handle.GetEndState(out endState);
            return changes;
        }

        [Fact]
        public void OpenThenGetMailItemGivesTheMimeText()
        {
            AddMessage("a.eml");
            using var client = OpenClient();

            Assert.Equal(0, client.GetMailItem("a.eml", out string msg));
            Assert.Equal(File.ReadAllText(Path.Combine(Inbox, "a.eml")), msg);
        }

        [Fact]
        public void DeleteMailItemMovesToDeletedItemsOrDeletesForGood()
        {
            AddMessage("a.eml");
            AddMessage("b.eml");
            using var client = OpenClient();

            Assert.Equal(0, client.DeleteMailItem("a.eml", false));
            Assert.Equal(0, client.DeleteMailItem("b.eml", true));

            Assert.Empty(Directory.GetFiles(Inbox));
            Assert.Equal(new[] { "a.eml" }, Directory.GetFiles(DeletedItems).Select(Path.GetFileName));
        }

        [Fact]
        public void CallsBeforeOpenOrAfterCloseOrDisposeAreRefused()
        {
            var notOpened = new EwsClient();
            var closed = OpenClient();
            closed.Close();
            var disposed = OpenClient();
            disposed.Dispose();

            foreach (EwsClient client in new[] { notOpened, closed, disposed })
            {
                // Clients that were never opened, were closed or were disposed all give 6 and the
                // same message.
                Assert.Equal(6, client.GetMailItem("a.eml", out _));
                Assert.Equal(6, client.DeleteMailItem("a.eml", true));
                Assert.False(client.CreateInboxEnum(new EnumHandle()));
                Assert.Equal("The Inbox is not open.", client.GetLastErrorMsg());
            }
        }

        [Fact]
        public void FailuresGiveTheirCodeAndMessageAndGoToTheConsoleWhileTracing()
        {
            using var client = OpenClient();
            var console = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(console);
            try
            {
                // A missing id makes both get and delete return 1168, with a message naming the
                // step.
                Assert.Equal(1168, client.GetMailItem("missing.eml", out _));
                Assert.StartsWith("Failed to read the email: ", client.GetLastErrorMsg());
                Assert.Equal(1168, client.DeleteMailItem("missing.eml", false));
                Assert.StartsWith("Failed to Delete the email: ", client.GetLastErrorMsg());
            }
            finally
            {
                Console.SetOut(stdout);
            }
            // Only the delete failure is checked on the console output captured while tracing was
            // on.
            Assert.Contains("Failed to Delete the email: ", console.ToString());

            var noMailbox = new EwsClient();
            // With no Inbox under the given folder and no trace callback, Open fails with 1.
            Assert.Equal(1, noMailbox.Open(Path.Combine(m_mailbox, "none"), "user", "password", null, null));
            Assert.StartsWith("Failed to open the Inbox: ", noMailbox.GetLastErrorMsg());
        }

        [Fact]
        public void ResumingFromTheEndStateGivesJustTheNewChanges()
        {
            AddMessage("a.eml");
            AddMessage("b.eml");
            AddMessage("c.eml");
            using var client = OpenClient();

            // A null state lists every message as created, in ordinal id order, and the trace ends
            // with the count.
            Assert.Equal(new[] { "Create a.eml", "Create b.eml", "Create c.eml" }, Enumerate(client, new EnumHandle(), null, out string state));
            Assert.Equal(new[] { "Reached the last change", "Successfully enumerated 3 changes" }, m_trace);

            AddMessage("d.eml");
            File.Delete(Path.Combine(Inbox, "b.eml"));
            // Creations come before deletions, so d.eml is listed ahead of b.eml.
            Assert.Equal(new[] { "Create d.eml", "Delete b.eml" }, Enumerate(client, new EnumHandle(), state, out state));
            // Nothing changed since the second end state, so no changes come back.
            Assert.Empty(Enumerate(client, new EnumHandle(), state, out _));
        }

        [Fact]
        public void StoppingInsideABatchResumesFromTheStateBeforeIt()
        {
            // Zero-padded numbers keep ordinal id order equal to numeric order, m000 to m149.
            string[] ids = Enumerable.Range(0, 150).Select(i => "m" + i.ToString("000") + ".eml").ToArray();
            foreach (string id in ids)
                AddMessage(id);
            using var client = OpenClient();
            var handle = new EnumHandle();

            // Stops after 110 changes; the assertion after this one shows that the end state then
            // resumes at m100, not m110.
            List<string> first = Enumerate(client, handle, "", out string state, 110);
            Assert.Equal(ids.Take(110).Select(id => "Create " + id), first);
            Assert.Equal(1, handle.GetSyncStateCount());

            Assert.Equal(ids.Skip(100).Select(id => "Create " + id), Enumerate(client, new EnumHandle(), state, out _));
        }

        [Fact]
        public void AnInvalidSavedStateIsClearedAndRetriedOnce()
        {
            AddMessage("a.eml");
            AddMessage("b.eml");
            using var client = OpenClient();

            // This 16-character text carries no hash of its body, so the service rejects it, and
            // after the retry every message is listed as new.
            Assert.Equal(new[] { "Create a.eml", "Create b.eml" }, Enumerate(client, new EnumHandle(), "not a sync state", out _));
        }
    }
}
