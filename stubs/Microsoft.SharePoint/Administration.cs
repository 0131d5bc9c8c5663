// Stands in for SharePoint (Microsoft.SharePoint.Administration): the farm's build version.
using System;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public Version BuildVersion
        {
            get { return new Version(16, 0, 0, 0); }
        }
    }
}
