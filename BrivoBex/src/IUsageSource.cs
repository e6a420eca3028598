using System;
using System.Collections.Generic;

namespace BrivoBex
{
    internal interface IUsageSource : IDisposable
    {
        List<UsageProcess> Read();
        /// <summary>
        /// Returns false when the row may not be closed or no longer matches.
        /// </summary>
        bool RequestClose(UsageProcess row);
    }
}
