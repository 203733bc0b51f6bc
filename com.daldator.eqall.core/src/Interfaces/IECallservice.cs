using System;

namespace com.daldator.eqall.core.Interfaces
{
    /// <summary>
    /// Common part of the services: Start raises ServiceStarted when the service is ready,
    /// Stop raises ServiceStopped when it has stopped.
    /// </summary>
    public interface IECallservice
    {
        event EventHandler ServiceStarted;
        event EventHandler ServiceStopped;

        bool IsStopped { get; }

        bool Start();
        bool Stop();
    }
}
