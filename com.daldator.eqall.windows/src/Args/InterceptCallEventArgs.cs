/*
 * Immutable request holding a dial string and a replaces value, both set once in the constructor.
 */
using System;
namespace com.daldator.eqall.windows.Args
{
    public class InterceptCallEventArgs : EventArgs
    {
        public string DialString { get; }
        public string Replaces { get; }

        public InterceptCallEventArgs(string dialString, string replaces)
        {
            DialString = dialString;
            Replaces = replaces;
        }
    }
}
