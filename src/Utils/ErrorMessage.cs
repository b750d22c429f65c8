/*
 * Holds the text and colour codes of one error notice in static properties, so any page can fill
 * them in before switching phases; the checking and updating pages set Content just before moving
 * to the failure page.
 */
using System.Windows;

namespace AutoUpdate.Utils
{
    class ErrorMessage
    {
        /// <summary>
        /// The backing fields are static, so the whole process shares one message; each assignment
        /// replaces the previous value and nothing here resets it.
        /// </summary>
        private static string content;
        private static string title;
        private static int contentcolor;
        private static int titlecolor;

        public static string Content
        {
            get
            {
                return content;
            }
            set
            {
                content = value;
            }
        }

        public static string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }

        public static int ContentColor
        {
            get
            {
                return contentcolor;
            }
            set
            {
                contentcolor = value;
            }
        }

        public static int TitleColor
        {
            get
            {
                return titlecolor;
            }
            set
            {
                titlecolor = value;
            }
        }
    }

}
