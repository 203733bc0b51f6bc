/*
 * Reports a phonebook request outcome. Success is fixed at construction, while the error message
 * and reason, the URI and the related account are set afterwards.
 */
using System;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Utilities;

namespace com.daldator.eqall.windows.Args
{
    public class PhonebookRequestCompletedEventArgs : EventArgs
    {
        public PhonebookRequestCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public string ErrorMessage { get; set; }
        public ExceptionType ErrorReason { get; set; }

        public bool IsSuccess { get; }

        public string URI { get; set; }
        public Account Account { get; set; }
    }
}
