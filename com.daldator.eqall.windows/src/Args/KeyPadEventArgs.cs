/*
 * Wraps a single dialpad key in a private field and exposes it through a read-only Key property.
 */
using com.daldator.eqall.windows.Model;
using System;

namespace com.daldator.eqall.windows.Args
{
    public class KeyPadEventArgs : EventArgs
    {
        private DialpadKey key;

        public KeyPadEventArgs(DialpadKey key)
        {
            this.key = key;
        }

        public DialpadKey Key
        {
            get { return this.key; }
        }
    }
}
