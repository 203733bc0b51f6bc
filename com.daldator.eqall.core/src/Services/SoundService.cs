/*
 * Plays call sounds through the SIP engine reached via the service manager. The ring tone and
 * ring-back tone loop, and each is kept as a TonePlayer so it can be stopped later; connection
 * tones are fire-and-forget. Start only clears IsStopped. Every Play method returns silently while
 * the service is stopped or no engine is available.
 */
using System;
using com.daldator.eqall.core.Interfaces;
using log4net;

namespace com.daldator.eqall.core.Services
{
    /// <summary>
    /// Ring tone on the engine's ringer device; ring-back tone and the connection sounds on its
    /// playback device. Nothing plays before the engine has started.
    /// </summary>
    public class SoundService : ISoundService
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SoundService));
        private readonly ServiceManagerBase _manager;
        /// <summary>
        /// Guards _ringTone and _ringBackTone, so a Play method's check-then-start and a Stop
        /// method's stop-and-clear cannot interleave.
        /// </summary>
        private readonly object _lock = new object();
        private SipEngine.TonePlayer _ringTone;
        private SipEngine.TonePlayer _ringBackTone;

        public SoundService(ServiceManagerBase manager)
        {
            _manager = manager;
            IsStopped = true;
        }

        public event EventHandler ServiceStarted;
        public event EventHandler ServiceStopped;

        public bool IsStopped { get; private set; }

        /// <summary>
        /// Null when the manager's LinphoneService is not the concrete LinphoneService or when its
        /// Core is null. Callers read it once into a local so that the null check and the later use
        /// see the same value.
        /// </summary>
        private SipEngine.Core Engine => (_manager.LinphoneService as LinphoneService)?.Core;

        public bool Start()
        {
            IsStopped = false;
            ServiceStarted?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool Stop()
        {
            // Both helpers do nothing when no tone is held, so Stop also works on a service that
            // is already stopped.
            StopRingTone();
            StopRingBackTone();
            IsStopped = true;
            ServiceStopped?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>A short high tone when a line comes up, a low one when it goes down.</summary>
        public void PlayConnectionChanged(bool connected)
        {
            SipEngine.Core engine = Engine;
            if (IsStopped || engine == null)
                return;
            // The returned player is discarded, so Stop cannot cut this tone short.
            engine.PlayTone(engine.PlaybackDevice, connected ? 880 : 440, 0, 150, 0, false);
        }

        public void PlayRingTone()
        {
            SipEngine.Core engine = Engine;
            if (IsStopped || engine == null)
                return;
            lock (_lock)
            {
                // A repeat call while a ring tone is held returns without starting a second
                // player; only StopRingTone clears the field.
                if (_ringTone != null)
                    return;
                LOG.Debug("Ring tone on " + engine.RingerDevice);
                _ringTone = engine.PlayTone(engine.RingerDevice, 800, 1000, 1000, 2000, true);
            }
        }

        public void StopRingTone()
        {
            lock (_lock)
            {
                _ringTone?.Stop();
                _ringTone = null;
            }
        }

        public void PlayRingBackTone()
        {
            SipEngine.Core engine = Engine;
            if (IsStopped || engine == null)
                return;
            lock (_lock)
            {
                if (_ringBackTone != null)
                    return;
                _ringBackTone = engine.PlayTone(engine.PlaybackDevice, 425, 0, 1000, 4000, true);
            }
        }

        public void StopRingBackTone()
        {
            lock (_lock)
            {
                _ringBackTone?.Stop();
                _ringBackTone = null;
            }
        }
    }
}
