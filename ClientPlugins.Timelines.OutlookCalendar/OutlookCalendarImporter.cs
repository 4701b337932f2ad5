/*
 * Reads appointments from Outlook over late-bound COM and turns them into Activity objects for a
 * requested time window, and also lists the calendar folders a user could pick. GetEvents gets an
 * Outlook.Application object and builds one group per Outlook category. It then walks each
 * requested calendar folder through a restricted item collection, giving each kept appointment a
 * group by its first category or by its subject. GetAllCalendarFolders starts Outlook and hands
 * the top-level Folders collection to the recursive Process walk, which collects folder paths and
 * entry IDs. COM objects are released with Marshal.ReleaseComObject, and the application object is
 * released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
    /// <summary>
    /// Returns one Activity for each kept appointment across all given calendars, with times
    /// limited to from..to. getNewGroup and getNewActivity are factories, so the caller supplies
    /// every created object. Exceptions other than the handled COM cases leave the method after the
    /// application object is released.
    /// </summary>
    public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, 
                                       bool useCategories,
                                       Func<Group> getNewGroup, 
                                       Func<Activity> getNewActivity, 
                                       DateTime from, 
                                       DateTime to,
                                       TimeSpan dayStartShift)
    {
        object theOutlook = null;
        Activity[] result;

        try
        {
            try
            {
                // Attaches to a running Outlook first. A FileNotFoundException whose message
                // carries that external-component text is logged and the attach is tried once
                // more; any other FileNotFoundException is rethrown.
                try
                {
                    theOutlook = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (System.IO.FileNotFoundException ex)
                {
                    if (!ex.Message.Contains("External component has thrown an exception."))
                    {
                        throw;
                    }

                    ApplicationLog.WriteError(ex);
                    theOutlook = MarshalEx.GetActiveObject("Outlook.Application");
                }
            }
            catch (COMException ex)
            {
                // A COMException from either attach attempt lands here, including one from the
                // retry, since that is thrown inside the outer try. A new Outlook instance is then
                // created from the ProgID instead.
                ApplicationLog.WriteError(ex);
                var type = Type.GetTypeFromProgID("Outlook.Application");
                theOutlook = Activator.CreateInstance(type);
            }

            // Two namespace handles are kept: this one serves GetFolderFromID for calendars that
            // have an ID, while the MAPI namespace below serves categories and the default folder.
            var olNamespace = theOutlook.GetType().InvokeMember("Namespace", BindingFlags.GetProperty, null, theOutlook, []);
            var events = new List<Activity>(); 
            // Shared by all calendars in the loop: category groups are added once here, and each
            // calendar later swaps in its own default group.
            var outlookGroups = new OutlookGroups();
            var nameSpace = theOutlook.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, theOutlook, ["MAPI"]);
            
            // If reading categories fails with a COMException, no category groups exist and
            // GetGroup falls back to each calendar's default group. A Color outside 0–25 makes
            // MapOutlookColorToColor throw ArgumentOutOfRangeException, which is not caught here.
            try
            {
                var categoryObjects = (System.Collections.IEnumerable) nameSpace.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null,  nameSpace, []);
                foreach (var categoryObject in categoryObjects)
                {
                    var group = getNewGroup();
                    group.DisplayName = categoryObject.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, categoryObject,  []).ToString();
                    // The category name serves as display name, key and source ID, and GetGroup
                    // matches categories against this DisplayName.
                    group.DisplayKey = group.DisplayName;
                    group.Color = OutlookGroups.MapOutlookColorToColor((int)(categoryObject.GetType().InvokeMember("Color", BindingFlags.GetProperty, null, categoryObject,  [])));
                    group.SourceId = group.DisplayName;

                    outlookGroups.Add(group);
                }

                Marshal.ReleaseComObject(categoryObjects);
            }
            catch (COMException)
            {
            }
            
            // DASL restriction keeping items that start no later than to and end no earlier than
            // from, i.e. that overlap the window, plus the comment clause. Dates use the current
            // culture's "g" short date and time pattern.
            var dasl = "urn:schemas:calendar:dtstart <= '" + to.ToString("g") + "' AND urn:schemas:calendar:dtend >= '" +
                       from.ToString("g") + "'" + " AND comment <> ''";

            foreach (var outlookCalendar in outlookCalendars)
            {
                object folder;
                
                // A calendar without an ID means the MAPI namespace's default folder for the
                // constant passed; otherwise the folder is looked up by its stored entry ID.
                if (outlookCalendar.OutlookCalendarId == null)
                {
                    folder = nameSpace.GetType().InvokeMember("GetDefaultFolder", BindingFlags.InvokeMethod, null, nameSpace, [9]);
                }
                else
                {
                    folder = olNamespace.GetType().InvokeMember("GetFolderFromID", BindingFlags.InvokeMethod, null,  olNamespace, [outlookCalendar.OutlookCalendarId]);
                }

                var items = folder.GetType().InvokeMember("Items", BindingFlags.InvokeMethod, null, folder, null);
                // Items are sorted by Start ascending and IncludeRecurrences is set before
                // Restrict is called, so recurring appointments come back as separate occurrences
                // in start order.
                items.GetType().InvokeMember("Sort", BindingFlags.InvokeMethod, null, items, ["[Start]", false]);
                items.GetType().InvokeMember("IncludeRecurrences", BindingFlags.SetProperty, null, items, [true]);

                var group = getNewGroup();

                group.DisplayName = outlookCalendar.Name;
                group.DisplayKey = group.DisplayName;
                group.Color = outlookCalendar.Color;
                
                group.SourceId = outlookCalendar.OutlookCalendarId;
                // Replaces the previous calendar's default group in outlookGroups, so
                // uncategorised or unmatched items fall into the group of the calendar being read
                // now.
                outlookGroups.SetDefaultGroup(group);

                var filteredItems = items.GetType()
                    .InvokeMember("Restrict", BindingFlags.InvokeMethod, null, items, [dasl]);
                var appointmentItem = filteredItems.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, filteredItems, null);

                Group outlookGroup;

                // Subject groups belong to one calendar and are keyed by the lowercased subject.
                var nameGroups = new Dictionary<string, Group>();

                // GetFirst/GetNext enumeration. The finally block releases each item and fetches
                // the next, so the continue statements below still advance the loop.
                while (appointmentItem != null)
                {
                    Activity activity;
                                
                    try
                    {
                        var start = (DateTime) appointmentItem.GetType().InvokeMember("Start", BindingFlags.GetProperty, null, appointmentItem, []);
                        var end = (DateTime) appointmentItem.GetType().InvokeMember("End", BindingFlags.GetProperty, null, appointmentItem, []);
                        var allDayEvent = (bool) appointmentItem.GetType().InvokeMember("AllDayEvent", BindingFlags.GetProperty, null, appointmentItem, []); 

                        // Timed items must overlap the window and have a positive length; this
                        // check does not rely on the Restrict filter alone. Example: with window
                        // 09:00–17:00, an item at 17:30–18:00 fails start <= to and is skipped.
                        if (!allDayEvent && !(start <= to && end >= from && start < end))
                            continue;

                        // An all-day item is skipped when its start, passed through
                        // DateTimeHelper.FromUnshiftedDateTime, lies after
                        // from.AsStartDate(dayStartShift). So only items already begun by the
                        // start of the requested day are kept.
                        if (allDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) > from.AsStartDate(dayStartShift))
                        {
                            continue;
                        }
                        
                        var displayName = appointmentItem
                            .GetType().InvokeMember("Subject", BindingFlags.GetProperty, null, appointmentItem,  []).ToString();
                                                                
                        var location = appointmentItem
                            .GetType().InvokeMember("Location", BindingFlags.GetProperty, null, appointmentItem,  []).ToString();
                                                                
                        var body = appointmentItem
                            .GetType().InvokeMember("Body", BindingFlags.GetProperty, null, appointmentItem,  []).ToString();
                                                                
                        var outlookId = appointmentItem
                            .GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, appointmentItem,  []).ToString();

                        activity = getNewActivity();
                        
                        // The location is appended in brackets: subject "Review" with location
                        // "Room 2" gives "Review [Room 2]".
                        activity.DisplayName = displayName + (!String.IsNullOrEmpty(location)
                                                   ? " ["+location+"]"
                                                   : "");
                            
                        activity.SourceId = outlookId;
                            
                        // Categories can be null; the ?? turns that into an empty string, which
                        // GetGroup maps to the default group.
                        var categoriesToCompare = (appointmentItem
                            .GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, appointmentItem,  []) ?? "").ToString();
                            
                        if (useCategories) 
                        {
                           outlookGroup = outlookGroups.GetGroup(categoriesToCompare);
                        } 
                        else 
                        {
                            // Case-insensitive through lowercasing: "Standup" and "standup" share
                            // one group, whose display name, source ID and color come from the
                            // first spelling seen.
                            if (!nameGroups.ContainsKey(displayName.ToLower()))
                            {
                                var nameGroup = getNewGroup();
                                nameGroup.DisplayName = displayName;
                                nameGroup.DisplayKey = nameGroup.DisplayName;
                                nameGroup.Color = RandomColorGenerator.GetRandomColor(displayName);
                                nameGroup.SourceId = displayName;
                                nameGroups.Add(displayName.ToLower(), nameGroup);
                            }
                            outlookGroup = nameGroups[displayName.ToLower()];
                            
                        }
                        activity.Group = outlookGroup;
                        
                        // Location "Room 2" with body "Agenda" gives "Location: Room 2", a
                        // newline, then "Agenda". If only one of the two is present, that part
                        // alone is used.
                        var description = string.IsNullOrEmpty(location) ? "" : "Location: " + location;
                        
                        if (string.IsNullOrEmpty(description))
                        {
                            description = string.IsNullOrEmpty(body) ? "" : body;
                        }
                        else if (!string.IsNullOrEmpty(body))
                        {
                            description += Environment.NewLine + body;
                        }
                        
                        activity.TooltipDescription = description;
                        
                        
                        // Detail and tooltip texts both come from the display name and this
                        // description through the plugin extension methods; the tooltip replaces
                        // the plain description assigned just above.
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);

                        // All-day items cover the whole requested window and are marked inactive.
                        // Timed items are cut to the window: window 09:00–17:00 with item
                        // 08:00–10:00 gives 09:00–10:00.
                        if (allDayEvent)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            activity.StartTime = from > start ? from : start;
                            activity.EndTime = to < end ? to : end;
                        }

                        events.Add(activity);
                    }
                    finally
                    {
                        // Runs on every way out of the body, including continue, so each item is
                        // released and the loop moves on.
                        Marshal.ReleaseComObject(appointmentItem);
                        appointmentItem = filteredItems.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, filteredItems, null);
                    }
                }

                // These per-calendar objects are released only when the item loop ends normally;
                // the application object is released in the outer finally in every case.
                Marshal.ReleaseComObject(filteredItems);
                Marshal.ReleaseComObject(items);
                Marshal.ReleaseComObject(folder);
            }
            
            Marshal.ReleaseComObject(nameSpace);
            Marshal.ReleaseComObject(olNamespace);
            result = events.ToArray();
        }
        finally
        {
            if (theOutlook != null)
            {
                Marshal.ReleaseComObject(theOutlook);
            }
        }

        return result;
    }

    /// <summary>
    /// Always creates a new Outlook instance, with no attempt to attach to a running one. Returns
    /// every folder Process collects, with backslash-joined paths and entry IDs. Throws
    /// InvalidOperationException when the Outlook ProgID is not registered.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
        object theOutlook = null;
        List<OutlookCalendarFolder> folders;
        try
        {
            var outlookType = Type.GetTypeFromProgID("Outlook.Application");

            if (outlookType == null)
            {
                throw new InvalidOperationException(
                    "Outlook is not installed or its COM registration is missing.");
            }

            theOutlook = Activator.CreateInstance(outlookType);
            var olNamespace = theOutlook.GetType().InvokeMember("Namespace",
                BindingFlags.GetProperty, null, theOutlook, []);

            var allCalendarFolders = new List<OutlookCalendarFolder>();
            var rootFolders = olNamespace.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null,  olNamespace, []);
            // Starts at depth 0 with an empty path, so top-level folders are named without a
            // prefix.
            Process(allCalendarFolders, "", rootFolders, 0);
            Marshal.ReleaseComObject(olNamespace);
            Marshal.ReleaseComObject(rootFolders);
            folders = allCalendarFolders;
        }
        finally
        {
            if (theOutlook != null)
            {
                Marshal.ReleaseComObject(theOutlook);
            }
        }
        
        return folders;
    }
    
    /// <summary>
    /// Walks the Folders collection rootFolder with GetFirst/GetNext, appends each folder whose
    /// DefaultItemType is 1, and recurses into child folders. recursion is the depth, with the
    /// top-level folders at 0.
    /// </summary>
    private static void Process(List<OutlookCalendarFolder> folders, string basePath, object rootFolder, int recursion)
    {
        object rFolder;
        object currentFolder = rootFolder.GetType()
            .InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, rootFolder, null);
        
        while (currentFolder != null)
        {
            try
            {
                var folderType = currentFolder.GetType().InvokeMember("DefaultItemType", BindingFlags.GetProperty, null, currentFolder, []);
                var name = (currentFolder.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, currentFolder, []));
            
                // The name gets the basePath prefix, so "Calendar" under the top-level "Mailbox"
                // becomes "Mailbox\Calendar".
                if ((int)folderType == 1)
                {
                    var id = currentFolder.GetType().InvokeMember("EntryID", BindingFlags.GetProperty,  null, currentFolder, []);

                    if (!string.IsNullOrEmpty(basePath))
                    {
                        folders.Add(new OutlookCalendarFolder
                        {
                            Name = basePath + @"\" + (name != null ? name.ToString() : null), Id = id.ToString()
                        });
                    }
                    else
                    {
                        folders.Add(new OutlookCalendarFolder
                        {
                            Name = name.ToString(), Id = id.ToString()
                        });
                    }
                }
            

                rFolder = currentFolder.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, currentFolder, []);

                // Children are always searched for folders at depths 0 and 1; deeper down, only
                // below folders of type 1. Example: Mailbox (0) → Inbox (1) → Sub (2); Sub's
                // children are searched only if Sub itself has DefaultItemType 1.
                if ((int)folderType == 1 || recursion <= 1)
                {
                    Process(folders, !String.IsNullOrEmpty(basePath)
                        ? basePath + @"\" + (name != null ? name.ToString() : null)
                        : name.ToString(), rFolder, recursion + 1);    
                }
                
                Marshal.ReleaseComObject(rFolder);
                
            }
            catch (Exception ex)
            {
                // A failing folder is logged and skipped. The continue still passes through
                // finally, which releases the folder and moves to the next sibling.
                ApplicationLog.WriteError(ex);
                continue;
            }
            finally
            {
                Marshal.ReleaseComObject(currentFolder);
                currentFolder = rootFolder.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, rootFolder, null);

            }
        }
    }
}
