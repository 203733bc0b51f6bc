/*
 * Reports a registration operation: whether it was a register operation and whether it succeeded
 * are fixed in the constructor, while RefreshOp is set separately.
 */
using System;

namespace com.daldator.eqall.windows.Args
{
    public class RegistrationCompletedEventArgs : EventArgs
    {
        public RegistrationCompletedEventArgs(bool reg, bool success)
        {
            RegisterOp = reg;
            IsSuccess = success;
        }

        public bool RegisterOp { get; }
        public bool IsSuccess { get; }
        public bool RefreshOp { get; set; }
    }
}
