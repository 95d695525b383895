// The start: does the host's part for Drabeto.Exchange, here on a mailbox folder served by the stand-in in stubs/.
using System;

using Drabeto.Exchange;
using Microsoft.Exchange.WebServices.Data;

// Only list may come without an id; get and delete need a fifth argument, so any other shape
// prints usage and exits with 2.
if (args.Length < 4 || !(args[3] == "list" || (args.Length > 4 && (args[3] == "get" || args[3] == "delete"))))
{
    Console.Error.WriteLine("Usage: <mailbox> <user> <password> list [sync state] | get <id> | delete <id> [hard]");
    return 2;
}

using var client = new EwsClient();
int result;
unsafe
{
    // The static function is passed as a function pointer with a null context, so every trace
    // message from the client goes to standard error.
    result = client.Open(args[0], args[1], args[2], &TraceToStandardError, null);
}
if (result == 0)
{
    switch (args[3])
    {
        case "list":
            result = List(client, args.Length > 4 ? args[4] : null);
            break;
        case "get":
            result = client.GetMailItem(args[4], out string msg);
            Console.Write(msg);
            break;
        default:
            // Reached only by delete; hard deletion is asked for only when a sixth argument is
            // exactly hard.
            result = client.DeleteMailItem(args[4], args.Length > 5 && args[5] == "hard");
            break;
    }
}
if (result != 0)
{
    Console.Error.WriteLine("Error " + result + ": " + client.GetLastErrorMsg());
    return 1;
}
return 0;

static unsafe void TraceToStandardError(void* context, string msg)
{
    Console.Error.WriteLine(msg);
}

static unsafe int List(EwsClient client, string syncState)
{
    var handle = new EnumHandle();
    // A missing sync state pins as a null pointer.
    fixed (char* s = syncState)
        handle.SetSyncState(s);
    if (!client.CreateInboxEnum(handle))
        return 1;
    while (true)
    {
        if (!client.enumNextInboxChange(handle, out ItemChange ic))
            return 1;
        if (ic == null)
            break;
        Console.WriteLine(ic.ChangeType + " " + ic.ItemId.UniqueId);
    }
    // The printed end state can be given as the fifth argument of a later list to see only the
    // changes since.
    handle.GetEndState(out string endState);
    Console.WriteLine("Sync state: " + endState);
    return 0;
}
