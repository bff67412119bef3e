using System;
using System.Collections.Generic;
using System.Windows;

namespace DaldaDex
{
    public static class ExtensionMethods
    {
        private static Action EmptyDelegate = delegate () { };

        /// <summary>
        /// Invoking an empty delegate at Render priority returns only after pending rendering runs,
        /// so the element redraws during long work on the UI thread.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, EmptyDelegate);
        }

        /// <summary>
        /// Replaces every match using the given comparison, one per call. Example: ("aXbx", "x",
        /// "y", OrdinalIgnoreCase) gives "ayby". Inserted text is not searched again, and an empty
        /// searched text matches nothing.
        /// </summary>
        public static string Replace(this string source, string oldString, string newString, StringComparison comp)
        {
            // Get the index of the original string.
            int index = source.IndexOf(oldString, comp);

            // Determine if we found a match.
            bool matchFound = index >= 0 && oldString.Length > 0;

            if (matchFound)
            {
                // Remove the old text.
                source = source.Remove(index, oldString.Length);

                // Insert the new text.
                source = source.Insert(index, newString);
            }

            // Recurse on the text after the inserted text while a match remains there.
            int end = index + newString.Length;
            if (matchFound && source.IndexOf(oldString, end, comp) != -1)
            {
                source = source.Substring(0, end) + Replace(source.Substring(end), oldString, newString, comp);
            }

            // Return the modified source.
            return source;
        }
    }
}
