// Stands in for SharePoint (Microsoft.SharePoint): the site context and elevated code that the web part calls.
using System.Globalization;

namespace Microsoft.SharePoint
{
    public class SPWeb
    {
        public CultureInfo Locale
        {
            get { return CultureInfo.CurrentCulture; }
        }
    }

    public class SPContext
    {
        public static SPContext Current
        {
            get { return new SPContext(); }
        }

        public SPWeb Web
        {
            get { return new SPWeb(); }
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        // No identity to switch to here: the code runs as it is.
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
