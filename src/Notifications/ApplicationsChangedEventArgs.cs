/*
 * Event data holding a snapshot of application information: the constructor rejects a null
 * sequence and copies it into an array, so later changes to the source never show in Applications.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Util;
using Util.ApplicationManagement;

namespace Notifications
{
    public sealed class ApplicationsChangedEventArgs : EventArgs
    {
        private readonly ApplicationInfo[] applications;
        
        public
        ApplicationsChangedEventArgs(IEnumerable<ApplicationInfo> applications)
        {
            Check.ArgumentNotNull(applications, "installations");
            this.applications = applications.ToArray();
        }
        
        public IReadOnlyList<ApplicationInfo> Applications
        {
            get { return applications; }
        }
    }
}
