/*
 * Carries the new and the previous default account, in that constructor order, as read-only
 * properties so handlers can compare the two.
 */
using com.daldator.eqall.core.Model;
using System;

namespace com.daldator.eqall.windows.Args
{
    public class DefaultAccountChangedEventArgs : EventArgs
    {
        public DefaultAccountChangedEventArgs(Account newDefault, Account oldDefault)
        {
            NewDefaultAccount = newDefault;
            OldDefaultAccount = oldDefault;
        }

        public Account NewDefaultAccount { get; }
        public Account OldDefaultAccount { get; }
    }
}
