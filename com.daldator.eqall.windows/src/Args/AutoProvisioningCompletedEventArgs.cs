/*
 * Reports the outcome of auto provisioning. Success is fixed at construction, while the error
 * message and reason, cancellation, the resulting line configuration and the URI are set
 * afterwards.
 */
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Utilities;
using System;

namespace com.daldator.eqall.windows.Args
{
    public class AutoProvisioningCompletedEventArgs : EventArgs
    {
        public AutoProvisioningCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public string ErrorMessage { get; set; }
        public ExceptionType ErrorReason { get; set; }

        public bool IsSuccess { get; }
        public bool IsCancelled { get; set; }

        public QxConfig LineConfiguration { get; set; }

        public string URI { get; set; }
    }
}
