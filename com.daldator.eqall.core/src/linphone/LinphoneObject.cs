using System;

namespace com.daldator.eqall.core.linphone
{
    /// <summary>
    /// Base of the wrappers over engine objects. One wrapper exists per engine object, so two
    /// wrappers compare equal only when they stand for the same engine object.
    /// </summary>
    public class LinphoneObject
    {
        internal LinphoneObject(IntPtr nativePtr)
        {
            NativePtr = nativePtr;
        }

        public IntPtr NativePtr { get; }
    }
}
