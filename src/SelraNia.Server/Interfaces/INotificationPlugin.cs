using System;
using SelraNia.Common.Logging;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Interfaces
{
    /// <summary>
    /// Enumeration of notification types.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// Application of email notification.
        /// </summary>
        EmailNotification,

        /// <summary>
        /// Application of in-page notification.
        /// </summary>
        StatusNotification,

        /// <summary>
        /// Creating an instance of the reminder.
        /// </summary>
        ReminderNotification,
    }

    /// <summary>
    /// Controls whether notification about a particular feature is allowed.
    /// </summary>
    public interface INotificationPlugin : IDisposable
    {
        /// <summary>
        /// Gets a value that indicates whether exclude list is enabled for the plugin.
        /// </summary>
        bool HasExcludeList { get; }

        /// <summary>
        /// Determines whether certain notification is allowed.
        /// </summary>
        /// <param name="distributionArgs">Distribution event args.</param>
        /// <param name="notificationType">Notification type.</param>
        /// <param name="forDelegate">If true, assume the distribution is for the delegate.</param>
        /// <param name="disableMeetingNotifications">If true, assume the meeting notification should be disabled.</param>
        /// <returns>true if notification is allowed; otherwise, false.</returns>
        bool IsNotificationAllowed(DistributionEventArgs distributionArgs, NotificationType notificationType, bool forDelegate, bool disableMeetingNotifications);
    }
}
