/*
 * Passes messages from EnqueueInput to one background thread, which raises MessageSent in queue
 * order. A single lock on _queue guards both the queue and _running. Monitor.Pulse wakes the
 * worker for new input, and PulseAll from Stop makes it leave.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.ViewModel;

namespace com.daldator.eqall.windows.Model
{
    /// <summary>
    /// Queues the messages the user sends and hands them on, in order, from a worker thread:
    /// MessageSent is raised there for each one, between Start and Stop.
    /// </summary>
    public class MessageProcessor
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(MessageProcessor));
        private readonly Queue<ChatMessageViewModel> _queue = new Queue<ChatMessageViewModel>();
        /// <summary>
        /// This is read and written only while _queue is locked.
        /// </summary>
        private bool _running;

        public event EventHandler<SendMessageEventArgs> MessageSent;

        public void Start()
        {
            lock (_queue)
            {
                if (_running)
                    return;
                _running = true;
            }
            new Thread(Process) { IsBackground = true, Name = "MessageProcessor" }.Start();
        }

        public void Stop()
        {
            lock (_queue)
            {
                _running = false;
                // PulseAll wakes the worker even when it is waiting on an empty queue, so it can
                // see _running is false.
                Monitor.PulseAll(_queue);
            }
        }

        public void EnqueueInput(ChatMessageViewModel message)
        {
            lock (_queue)
            {
                _queue.Enqueue(message);
                Monitor.Pulse(_queue);
            }
        }

        private void Process()
        {
            while (true)
            {
                ChatMessageViewModel message;
                lock (_queue)
                {
                    // The loop rechecks the condition after each wake, because a pulse does not
                    // guarantee a message.
                    while (_running && _queue.Count == 0)
                        Monitor.Wait(_queue);
                    // Messages still queued at Stop are not sent now; they stay queued for the
                    // worker started by the next Start.
                    if (!_running)
                        return;
                    message = _queue.Dequeue();
                }
                try
                {
                    // A handler's exception is only logged, so one failed send does not end the
                    // thread.
                    MessageSent?.Invoke(this, new SendMessageEventArgs(message.Chat, message.MessageText, message.ContentType));
                }
                catch (Exception ex)
                {
                    LOG.Error("Sending message failed", ex);
                }
            }
        }
    }
}
