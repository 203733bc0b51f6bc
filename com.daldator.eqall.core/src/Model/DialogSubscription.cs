/*
 * Pairs an engine dialog event with its subscription state.
 */
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Model
{
    public class DialogSubscription
    {
        public Event DialogEvent { get; set; }
        public SubscriptionState State { get; set; }
    }
}
