/*
 * Reads calendar items for a date range from Exchange Web Services, signing in with basic
 * credentials over an HTTPS transport. GetCalendarItems builds the WCF client and a calendar view,
 * and ReadCalendarItems sends one FindItem request against the calendar folder and unpacks the
 * first response message. The client is closed on success, or aborted when anything throws, and
 * the exception is then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

public class ExchangeCalendarService
{
    public static IEnumerable<CalendarItemType> GetCalendarItems(
        string username,
        string password,
        DateTime from,
        DateTime to)
    {
        var exchangeUri = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

        var binding = new BasicHttpBinding();
        binding.Security.Mode = BasicHttpSecurityMode.Transport;
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

        var endpointAddress = new EndpointAddress(exchangeUri);
        var service = new ExchangeServicePortTypeClient(binding, endpointAddress);
        service.ClientCredentials.UserName.UserName = username;
        service.ClientCredentials.UserName.Password = password;

        var calendarView = new CalendarViewType
        {
            StartDate = from,
            EndDate = to,
        };

        // At most 512 items come back for the range. Any items beyond that are not fetched here.
        calendarView.MaxEntriesReturned = 512;
        // The Specified flag must be true, or the serializer leaves the limit out of the request.
        calendarView.MaxEntriesReturnedSpecified = true;

        try
        {
            // The FindItem call completes inside ReadCalendarItems, so closing the client
            // afterwards does not affect enumerating the returned items.
            var items = ReadCalendarItems(service, calendarView);
            service.Close();
            return items;
        }
        catch
        {
            // Abort drops the channel without a graceful close, so the original exception is
            // rethrown unchanged.
            service.Abort();
            throw;
        }
    }

    private static IEnumerable<CalendarItemType> ReadCalendarItems(
        ExchangeServicePortTypeClient service,
        CalendarViewType calendarView)
    {
        var findItem = new FindItemType();
        findItem.ParentFolderIds = new[]
        {
            new DistinguishedFolderIdType(),
        };

        ((DistinguishedFolderIdType)findItem.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
        // Shallow returns only the items that sit directly in the calendar folder.
        findItem.Traversal = ItemQueryTraversalType.Shallow;

        var shape = new ItemResponseShapeType();
        shape.BaseShape = DefaultShapeNamesType.Default;

        findItem.ItemShape = shape;
        findItem.Item = calendarView;

        var response = service.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItem));

        // Only the first response message is checked, since the request names a single folder.
        if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass is not ResponseClassType.Success)
        {
            throw new Exception(
                $"Read Exchange365 calendar response message was not success! Code: {response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode}, Text: {response.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
        }

        var arrayOfRealItemsType =
            (ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

        // A range with no items gives null Items, which becomes an empty sequence.
        if (arrayOfRealItemsType.Items == null)
        {
            return Array.Empty<CalendarItemType>();
        }

        return arrayOfRealItemsType.Items.Cast<CalendarItemType>();
    }
}
