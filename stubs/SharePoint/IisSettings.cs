// Stand-in for SharePoint 2010's object model (not the real product): the IIS settings of a web application's zones
// (one zone, Default, whose folder is the IisPath the host sets).
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SharePoint.Administration
{
    public partial class SPIisSettings
    {
        public DirectoryInfo Path { get; set; }
    }

    public partial class SPWebApplication
    {
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings
        {
            get
            {
                var settings = new Dictionary<SPUrlZone, SPIisSettings>();
                if (!string.IsNullOrEmpty(IisPath))
                    settings[SPUrlZone.Default] = new SPIisSettings { Path = new DirectoryInfo(IisPath) };
                return settings;
            }
        }
    }
}
