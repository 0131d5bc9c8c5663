// Stands in for SharePoint (Microsoft.SharePoint.WebControls): DateTimeControl as a plain date box (yyyy-MM-dd).
using System;
using System.Globalization;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public class DateTimeControl : TextBox
    {
        /// <summary>
        /// LocaleId and DateOnly are never read in this stub, so the box always holds a bare
        /// yyyy-MM-dd date; SharePoint's control uses them to format by locale and to hide its time
        /// picker.
        /// </summary>
        public int LocaleId;
        public bool DateOnly;

        public DateTime SelectedDate
        {
            get
            {
                DateTime date;
                DateTime.TryParse(Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                return date;
            }
            set { Text = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        }

        public bool IsDateEmpty
        {
            get
            {
                DateTime date;
                return !DateTime.TryParse(Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
            }
        }
    }
}
