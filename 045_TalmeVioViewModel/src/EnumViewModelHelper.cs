/*
 * Turns enum values into lists of value–caption items for combo boxes, with captions looked up in
 * TextResources. CreateEnumCollection takes the values from Enum.GetOrderedValues. The first
 * subset overload pairs each value with a caption from GetLocalCaption, and the tuple overload
 * wraps each pair as an item. SetSelectedItem then finds the item for a given value by comparing
 * string forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel
{
    //use this when you need to use styling or databinding in a combobox
    public static class EnumViewModelHelper
    {
        public static List<EnumDropDownItemViewModel<T>> CreateEnumCollection<T>()
        {
            // Cast<T> throws if the returned values are not of type T.
            var workingtList = Enum.GetOrderedValues(typeof(T)).Cast<T>();
            return CreateEnumCollectionSubset<T>(workingtList);
        }

        public static List<EnumDropDownItemViewModel<T>> CreateEnumCollectionSubset<T>(IEnumerable<T> enumSubset)
        {
            var tuples = enumSubset.Select(e => new Tuple<T, string>(e, GetLocalCaption(e)));
            return CreateEnumCollectionSubset(tuples);
        }

        public static List<EnumDropDownItemViewModel<T>> CreateEnumCollectionSubset<T>(IEnumerable<Tuple<T, string>> enumSubset)
        {
            var result = new List<EnumDropDownItemViewModel<T>>();
            // Input order is kept and duplicates are not removed.
            foreach (var enumValue in enumSubset)
                result.Add(new EnumDropDownItemViewModel<T>(enumValue.Item1, enumValue.Item2));

            return result;
        }

        public static EnumDropDownItemViewModel<T> SetSelectedItem<T>(List<EnumDropDownItemViewModel<T>> items, T selectedItem)
        {
            // Matching is by ToString, so values with the same text all match and the first wins.
            // Returns null when nothing matches.
            return items.Where(x => x.Value.ToString() == selectedItem.ToString()).FirstOrDefault<EnumDropDownItemViewModel<T>>();
        }

        public static string GetLocalCaption<T>(T value)
        {
            // Update 1st priority
            var enumTypeAndValue = typeof(T).Name + "_" + value.ToString();
            var caption = TextResources.GetString(enumTypeAndValue);
            // A result equal to the key counts as not found. For enum Align value Left,
            // "Align_Left" is tried first, then "Align.Left"; if neither resource exists, the
            // caption stays "Align_Left".
            if (caption == enumTypeAndValue)
            {
                // Update 2nd priority
                var enumTypeAndValueDot = typeof(T).Name + "." + value.ToString();
                var captionDot = TextResources.GetString(enumTypeAndValueDot);
                if (captionDot != enumTypeAndValueDot)
                {
                    caption = captionDot;
                }
            }

            return caption;
        }


        public class EnumDropDownItemViewModel<T>
        {
            public string DisplayText { get; private set; }
            public T Value { get; private set; }

            public EnumDropDownItemViewModel(T id, string displayText)
            {
                Value = id;
                DisplayText = displayText;
            }

            /// <summary>
            /// Lets a combo box without an item template show the caption instead of the type name.
            /// </summary>
            public override string ToString()
            {
                return DisplayText;
            }

        }
    }
}
