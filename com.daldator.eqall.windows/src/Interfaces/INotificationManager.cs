/*
 * Shows notification content, with an optional area name, expiry, and click and close callbacks
 * that default to empty or null.
 */
using System;

namespace com.daldator.eqall.windows.Interfaces
{
    public interface INotificationManager
    {
        void Show(
            object content,
            string areaName = "",
            TimeSpan? expirationTime = null,
            Action onClick = null,
            Action onClose = null);
    }
}
