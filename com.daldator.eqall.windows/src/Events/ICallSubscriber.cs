using com.daldator.eqall.windows.ViewModel;
using Call = com.daldator.eqall.core.Model.Call;

namespace com.daldator.eqall.windows.Events
{
    /// <summary>
    /// A view that follows the calls: the engine's call states and the events of the calls model.
    /// </summary>
    public interface ICallSubscriber
    {
        void OnCallStateChanged(Call call);

        void SubscribeForCallsEvents(CallsViewModel callsModel);

        void UnsubscribeFromCallsEvents(CallsViewModel callsModel);
    }
}
