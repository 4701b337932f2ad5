/*
 * Holds the groups an Outlook import can assign, one of which is the current default, and resolves
 * an appointment's category string to one of them. Category groups are added first;
 * SetDefaultGroup then swaps the default for each calendar, and GetGroup uses it whenever no
 * category matches. MapOutlookColorToColor turns an Outlook category color index into a color
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookGroups : List<Group>
{
    /// <summary>
    /// The default group is also an element of the list, so lookups by DisplayName can return it.
    /// </summary>
    private Group _defaultGroup;

    public Group DefaultGroup
    {
        get => _defaultGroup;
    }

    /// <summary>
    /// Removes the old default before adding the new one, so this method leaves only one default in
    /// the list, placed after all earlier-added groups. On the first call _defaultGroup is null, so
    /// nothing is removed.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
        if (Contains(_defaultGroup))
        {
            Remove(_defaultGroup);
        }

        _defaultGroup = defaultGroup;
        Add(_defaultGroup);
    }

    /// <summary>
    /// Indices 0 through 25 each take three values from EmbeddedData by index and pass them as
    /// bytes to ColorHelper.RgbValuesToColor. Any other index throws ArgumentOutOfRangeException.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
        switch (outlookColor)
        {
            case 0:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(4), (byte)EmbeddedData.GetInt(5), (byte)EmbeddedData.GetInt(6));
            case 1:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(7), (byte)EmbeddedData.GetInt(8), (byte)EmbeddedData.GetInt(9));
            case 2:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(10), (byte)EmbeddedData.GetInt(11), (byte)EmbeddedData.GetInt(12));
            case 3:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(13), (byte)EmbeddedData.GetInt(14), (byte)EmbeddedData.GetInt(15));
            case 4:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(16), (byte)EmbeddedData.GetInt(17), (byte)EmbeddedData.GetInt(18));
            case 5:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(19), (byte)EmbeddedData.GetInt(20), (byte)EmbeddedData.GetInt(21));
            case 6:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(22), (byte)EmbeddedData.GetInt(23), (byte)EmbeddedData.GetInt(24));
            case 7:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(25), (byte)EmbeddedData.GetInt(26), (byte)EmbeddedData.GetInt(27));
            case 8:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(28), (byte)EmbeddedData.GetInt(29), (byte)EmbeddedData.GetInt(30));
            case 9:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(31), (byte)EmbeddedData.GetInt(8), (byte)EmbeddedData.GetInt(32));
            case 10:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(33), (byte)EmbeddedData.GetInt(34), (byte)EmbeddedData.GetInt(35));
            case 11:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(33), (byte)EmbeddedData.GetInt(36), (byte)EmbeddedData.GetInt(23));
            case 12:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(37), (byte)EmbeddedData.GetInt(38), (byte)EmbeddedData.GetInt(39));
            case 13:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(40), (byte)EmbeddedData.GetInt(40), (byte)EmbeddedData.GetInt(40));
            case 14:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(41), (byte)EmbeddedData.GetInt(41), (byte)EmbeddedData.GetInt(41));
            case 15:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(42), (byte)EmbeddedData.GetInt(42), (byte)EmbeddedData.GetInt(42));
            case 16:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(43), (byte)EmbeddedData.GetInt(44), (byte)EmbeddedData.GetInt(45));
            case 17:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(32), (byte)EmbeddedData.GetInt(46), (byte)EmbeddedData.GetInt(47));
            case 18:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(48), (byte)EmbeddedData.GetInt(49), (byte)EmbeddedData.GetInt(50));
            case 19:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(51), (byte)EmbeddedData.GetInt(52), (byte)EmbeddedData.GetInt(3));
            case 20:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(53), (byte)EmbeddedData.GetInt(15), (byte)EmbeddedData.GetInt(54));
            case 21:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(55), (byte)EmbeddedData.GetInt(56), (byte)EmbeddedData.GetInt(57));
            case 22:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(58), (byte)EmbeddedData.GetInt(59), (byte)EmbeddedData.GetInt(60));
            case 23:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(61), (byte)EmbeddedData.GetInt(62), (byte)EmbeddedData.GetInt(63));
            case 24:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(64), (byte)EmbeddedData.GetInt(65), (byte)EmbeddedData.GetInt(66));
            case 25:
                return ColorHelper.RgbValuesToColor((byte)EmbeddedData.GetInt(67), (byte)EmbeddedData.GetInt(68), (byte)EmbeddedData.GetInt(37));
            default:
                throw new ArgumentOutOfRangeException("outlookColor");
        }
    }

    /// <summary>
    /// Throws when SetDefaultGroup has not yet been called. A null or empty categories string gives
    /// the default group.
    /// </summary>
    public Group GetGroup(string categories)
    {
        if (DefaultGroup == null)
        {
            throw new Exception("DefaultGroup cannot be null.");
        }

        if (string.IsNullOrEmpty(categories))
        {
            return DefaultGroup;
        }

        // Only the first semicolon-separated entry counts, trimmed: "Work; Personal" looks up
        // "Work". Matching against DisplayName is exact and case-sensitive. Groups added before
        // the default are found first, so a category named like the calendar resolves to the
        // category group.
        var category = categories.Split(';').First().Trim();
        var outlookGroup = this.FirstOrDefault(x => x.DisplayName == category);
        if (outlookGroup == null)
        {
            outlookGroup = DefaultGroup;
        }

        return outlookGroup;
    }
}
