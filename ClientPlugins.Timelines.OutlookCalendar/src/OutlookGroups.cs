/*
 * Keeps the groups built from Outlook categories together with one replaceable default group. It
 * maps Outlook's numeric category colors to color values and resolves an item's category string to
 * a group. The importer adds the category groups and calls SetDefaultGroup for each calendar
 * before any GetGroup call, and GetGroup falls back to that default whenever nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        public Group DefaultGroup { get; private set; }

        /// <summary>
        /// The previous default is removed before the new one is added, so defaults from earlier
        /// calendars do not pile up in the list. On the first call DefaultGroup is still null and
        /// nothing is removed.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(DefaultGroup))
            {
                Remove(DefaultGroup);
            }

            DefaultGroup = defaultGroup;
            Add(DefaultGroup);
        }

        /// <summary>
        /// Indexes 0 to 25 map to fixed RGB values, and any other index throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0: return ColorHelper.RgbValuesToColor(227, 57, 0);
                case 1: return ColorHelper.RgbValuesToColor(250, 131, 0);
                case 2: return ColorHelper.RgbValuesToColor(247, 166, 0);
                case 3: return ColorHelper.RgbValuesToColor(249, 194, 0);
                case 4: return ColorHelper.RgbValuesToColor(254, 234, 0);
                case 5: return ColorHelper.RgbValuesToColor(198, 224, 87);
                case 6: return ColorHelper.RgbValuesToColor(107, 177, 123);
                case 7: return ColorHelper.RgbValuesToColor(45, 176, 49);
                case 8: return ColorHelper.RgbValuesToColor(77, 167, 176);
                case 9: return ColorHelper.RgbValuesToColor(52, 101, 164);
                case 10: return ColorHelper.RgbValuesToColor(105, 164, 231);
                case 11: return ColorHelper.RgbValuesToColor(155, 90, 189);
                case 12: return ColorHelper.RgbValuesToColor(170, 51, 98);
                case 13: return ColorHelper.RgbValuesToColor(102, 102, 102);
                case 14: return ColorHelper.RgbValuesToColor(153, 153, 153);
                case 15: return ColorHelper.RgbValuesToColor(102, 102, 102);
                case 16: return ColorHelper.RgbValuesToColor(183, 119, 27);
                case 17: return ColorHelper.RgbValuesToColor(103, 103, 102);
                case 18: return ColorHelper.RgbValuesToColor(164, 141, 26);
                case 19: return ColorHelper.RgbValuesToColor(196, 188, 137);
                case 20: return ColorHelper.RgbValuesToColor(85, 98, 112);
                case 21: return ColorHelper.RgbValuesToColor(59, 113, 78);
                case 22: return ColorHelper.RgbValuesToColor(202, 80, 16);
                case 23: return ColorHelper.RgbValuesToColor(126, 44, 198);
                case 24: return ColorHelper.RgbValuesToColor(16, 124, 5);
                case 25: return ColorHelper.RgbValuesToColor(157, 52, 201);

                default:
                    throw new ArgumentOutOfRangeException(nameof(outlookColor));
            }
        }

        /// <summary>
        /// SetDefaultGroup must have been called first. A null or empty string returns the default.
        /// Otherwise only the first semicolon-separated name, trimmed, is compared with DisplayName
        /// case-sensitively; for example, "Work; Travel" looks up "Work". An unknown name returns
        /// the default.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup is null)
            {
                throw new Exception("OutlookGroup.DefaultGroup is null");
            }
            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            var outlookCategoryName = categories.Split(';').First().Trim();
            return this.FirstOrDefault(x => x.DisplayName == outlookCategoryName) ?? DefaultGroup;
        }
    }
}
