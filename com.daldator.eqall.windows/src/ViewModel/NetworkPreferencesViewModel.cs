/*
 * Loads an account's STUN and outbound proxy settings into bindable properties when its panel is
 * shown; each setter raises PropertyChanged so the bound view follows.
 */
namespace com.daldator.eqall.windows.ViewModel
{
  using com.daldator.eqall.core.Model;

  /// <summary>
  /// Network settings of an account: outbound proxy and STUN.
  /// </summary>
  public class NetworkPreferencesViewModel : BaseSettingsViewModel, ISettingsViewModel
  {
    private bool _useStunServer;
    private string _stunServer;
    private bool _useOutboundProxy;

    public bool UseStunServer
    {
      get { return _useStunServer; }
      set
      {
        _useStunServer = value;
        this.OnPropertyChanged("UseStunServer");
      }
    }

    public string StunServer
    {
      get { return _stunServer; }
      set
      {
        _stunServer = value;
        this.OnPropertyChanged("StunServer");
      }
    }

    public bool UseOutboundProxy
    {
      get { return _useOutboundProxy; }
      set
      {
        _useOutboundProxy = value;
        this.OnPropertyChanged("UseOutboundProxy");
      }
    }

    public void Initialize(Account account)
    {
      CurrentAccount = account;
      // With no account both switches read off rather than keeping the previous account's values.
      UseStunServer = account?.EnableSTUN ?? false;
      // With no account the address is null, so the view must accept an empty STUN field.
      StunServer = account?.STUNAddress;
      UseOutboundProxy = account?.UseOutboundProxy ?? false;
    }
  }
}
