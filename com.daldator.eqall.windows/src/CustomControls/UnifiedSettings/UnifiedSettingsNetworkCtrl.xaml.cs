/*
 * Backs the network settings panel with a NetworkPreferencesViewModel, which is its binding
 * context and the value GetViewModel returns. Each handler does nothing while CurrentAccount is
 * null. Otherwise it compares a view model value with the same setting on CurrentAccount and, only
 * when they differ, copies the new value to the account. The proxy and STUN address handlers then
 * save through ServiceManager and raise a NetworkSettingsChanged request only when the view model
 * reports the default account. The STUN toggle raises the request without saving.
 */
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.ViewModel;
using com.daldator.eqall.windows.Enums;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace com.daldator.eqall.windows.CustomControls.UnifiedSettings
{
    /// <summary>
    /// Interaction logic for UnifiedSettingsNetworkCtrl.xaml
    /// </summary>
    public partial class UnifiedSettingsNetworkCtrl : BaseUnifiedSettingsPanel
    {
        public NetworkPreferencesViewModel NetworkPreferences { get; }

        public UnifiedSettingsNetworkCtrl()
        {
            NetworkPreferences = new NetworkPreferencesViewModel();
            InitializeComponent();
            DataContext = NetworkPreferences;
        }

        public override ISettingsViewModel GetViewModel()
        {
            return NetworkPreferences;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unloading is routed to Uninitialize, which has an empty body in this panel.
            Uninitialize();
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void Uninitialize()
        {
        }

        private void OnStunServerChecked(object sender, RoutedEventArgs e)
        {
            // Only acts when the toggle differs from the stored account value, so repeated clicks
            // do not re-send the change.
            if (NetworkPreferences.CurrentAccount != null && NetworkPreferences.UseStunServer != NetworkPreferences.CurrentAccount.EnableSTUN)
            {
                NetworkPreferences.CurrentAccount.EnableSTUN = NetworkPreferences.UseStunServer;
                // Raises the change request for any account, and this handler makes no
                // SaveAccountSettings call of its own.
                OnAccountChangeRequested(NetworkPreferences.CurrentAccount, MenuSettingsUpdateType.NetworkSettingsChanged);
            }
        }

        public void OnStunServerChanged(object sender, RoutedEventArgs args)
        {
            ((TextBox)sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
            if (NetworkPreferences.CurrentAccount != null)
            {
                // A save happens only when the new address is non-empty and differs from the
                // stored one under case-sensitive string equality. For example, with "host1"
                // stored, typing "" saves nothing, while typing "Host1" saves.
                bool save = false;
                if (!string.IsNullOrEmpty(NetworkPreferences.StunServer) && string.IsNullOrEmpty(NetworkPreferences.CurrentAccount.STUNAddress))
                {
                    save = true;
                }
                else if (!string.IsNullOrEmpty(NetworkPreferences.StunServer) && !NetworkPreferences.StunServer.Equals(NetworkPreferences.CurrentAccount.STUNAddress))
                {
                    save = true;
                }

                if (save)
                {
                    NetworkPreferences.CurrentAccount.STUNAddress = NetworkPreferences.StunServer;
                    ServiceManager.Instance.SaveAccountSettings(NetworkPreferences.CurrentAccount);
                    // The address is saved for every account, but the change request is raised
                    // only for the default account.
                    if (NetworkPreferences.IsDefault())
                    {
                        OnAccountChangeRequested(NetworkPreferences.CurrentAccount, MenuSettingsUpdateType.NetworkSettingsChanged);
                    }
                }
            }
        }

        private void OnOutboundProxyChecked(object sender, RoutedEventArgs e)
        {
            // Uses the same difference check as the STUN toggle, so a click that restores the
            // stored value neither saves nor notifies.
            if (NetworkPreferences.CurrentAccount != null && NetworkPreferences.UseOutboundProxy != NetworkPreferences.CurrentAccount.UseOutboundProxy)
            {
                NetworkPreferences.CurrentAccount.UseOutboundProxy = NetworkPreferences.UseOutboundProxy;
                ServiceManager.Instance.SaveAccountSettings(NetworkPreferences.CurrentAccount);
                if (NetworkPreferences.IsDefault())
                {
                    OnAccountChangeRequested(NetworkPreferences.CurrentAccount, MenuSettingsUpdateType.NetworkSettingsChanged);
                }
            }
        }
    }
}
