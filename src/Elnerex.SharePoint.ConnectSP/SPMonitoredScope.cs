/*
 * Offers a disposable scope that discards its message and does nothing on disposal.
 */
using Microsoft.SharePoint.Diagnostics;
using System;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// Inside this namespace, this class takes precedence over any same-named type the using
    /// directive imports.
    /// </summary>
    internal class SPMonitoredScope : IDisposable
    {
        public SPMonitoredScope(string Message)
        {
        }

        public void Dispose()
        {
        }
    }
}
