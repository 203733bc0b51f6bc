/*
 * Carries a new default phone number and a flag saying whether the change should also be saved to
 * disk.
 */
using System;

namespace com.daldator.eqall.windows.Args
{
    public class DefaultNumberChangedEventArgs : EventArgs
    {
        public DefaultNumberChangedEventArgs(string phone, bool saveOnDisk)
        {
            PhoneNumber = phone;
            SaveOnDisk = saveOnDisk;
        }

        public string PhoneNumber { get; }

        public bool SaveOnDisk { get; }
    }
}
