// Stand-in for the Exchange Web Services proxy and the server behind it: the types the plug-in's legacy path
// calls, with those members only. FindItem makes no network call; it answers from the mailbox file that the
// setting EXCHANGE_MAILBOX_DATA names: { "Username", "Password", "Items": [ <CalendarItemType> ] },
// with an error response when the client's credentials aren't the mailbox's, else the items that overlap the
// calendar view's range.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Newtonsoft.Json;

namespace Exchange365WS;

public class ExchangeServicePortTypeClient
{
    /// <summary>
    /// The binding is ignored; the generated proxy builds its channel from it.
    /// </summary>
    public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
    {
        Endpoint = remoteAddress;
    }

    public EndpointAddress Endpoint { get; }

    public ClientCredentials ClientCredentials { get; } = new();

    public FindItemResponse FindItem(FindItemRequest request)
    {
        var path = Environment.GetEnvironmentVariable("EXCHANGE_MAILBOX_DATA")
            ?? throw new InvalidOperationException("The setting EXCHANGE_MAILBOX_DATA names no mailbox file.");
        var mailbox = JsonConvert.DeserializeObject<Mailbox>(File.ReadAllText(path));
        var credentials = ClientCredentials.UserName;
        // Bad credentials come back as an error message here; the real server refuses them over
        // HTTP, which the proxy throws as an exception.
        if (credentials.UserName != mailbox.Username || credentials.Password != mailbox.Password)
            return Respond(new ResponseMessageType { ResponseClass = ResponseClassType.Error, ResponseCode = "ErrorAccessDenied", MessageText = "The user name or password is wrong." });

        var view = (CalendarViewType)request.FindItem.Item;
        var items = mailbox.Items.Where(i => i.Start.ToUniversalTime() < view.EndDate.ToUniversalTime() && i.End.ToUniversalTime() > view.StartDate.ToUniversalTime());
        // The cap applies even when MaxEntriesReturnedSpecified is false, so a view left at 0 gets
        // no items; the generated proxy sends it only when specified.
        return Respond(new FindItemResponseMessageType
        {
            ResponseClass = ResponseClassType.Success,
            ResponseCode = "NoError",
            RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Take(view.MaxEntriesReturned).ToArray() } },
        });
    }

    /// <summary>Closing (or aborting) the proxy's channel: the stand-in opens none, so there is nothing to release.</summary>
    public void Close()
    {
    }

    public void Abort()
    {
    }

    private static FindItemResponse Respond(ResponseMessageType message) =>
        new() { FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = [message] } } };

    private class Mailbox
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public CalendarItemType[] Items { get; set; } = [];
    }
}

/// <summary>
/// Only findItem is kept; the generated request carries each argument into the message.
/// </summary>
public class FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestServerVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
{
    public FindItemType FindItem { get; } = findItem;
}

public enum DateTimePrecisionType
{
    Seconds,
    Milliseconds
}

public class FindItemType
{
    public BaseFolderIdType[] ParentFolderIds { get; set; }
    public ItemQueryTraversalType Traversal { get; set; }
    public ItemResponseShapeType ItemShape { get; set; }
    public object Item { get; set; }
}

public abstract class BaseFolderIdType
{
}

public class DistinguishedFolderIdType : BaseFolderIdType
{
    public DistinguishedFolderIdNameType Id { get; set; }
}

public enum DistinguishedFolderIdNameType
{
    calendar
}

public enum ItemQueryTraversalType
{
    Shallow
}

public enum DefaultShapeNamesType
{
    Default
}

public class ItemResponseShapeType
{
    public DefaultShapeNamesType BaseShape { get; set; }
}

public class CalendarViewType
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int MaxEntriesReturned { get; set; }
    public bool MaxEntriesReturnedSpecified { get; set; }
}

public class FindItemResponse
{
    public FindItemResponseType FindItemResponse1 { get; set; }
}

public class FindItemResponseType
{
    public ArrayOfResponseMessagesType ResponseMessages { get; set; }
}

public class ArrayOfResponseMessagesType
{
    public ResponseMessageType[] Items { get; set; }
}

public enum ResponseClassType
{
    Success,
    Warning,
    Error
}

public class ResponseMessageType
{
    public ResponseClassType ResponseClass { get; set; }
    public string ResponseCode { get; set; }
    public string MessageText { get; set; }
}

public class FindItemResponseMessageType : ResponseMessageType
{
    public FindItemParentType RootFolder { get; set; }
}

public class FindItemParentType
{
    public object Item { get; set; }
}

public class ArrayOfRealItemsType
{
    public ItemType[] Items { get; set; }
}

public class ItemIdType
{
    public string Id { get; set; }
}

public class ItemType
{
    public ItemIdType ItemId { get; set; }
    public string Subject { get; set; }
    public string[] Categories { get; set; }
    public bool IsAllDayEvent { get; set; }
}

public class CalendarItemType : ItemType
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public string Location { get; set; }
}
