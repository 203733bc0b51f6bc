/*
 * Holds one line's configuration as public properties, plus a few live status values. XmlIgnore
 * keeps those status values and PhoneBookItems out of XML serialization, and the status values
 * announce changes through PropertyChanged. The constructor sets a UDP transport, a new phone book
 * and empty lists, so a new instance has no null collections. Identity rests only on AccountID,
 * which both Equals and GetHashCode use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// One SIP line with its settings. Two instances are equal when they carry the same AccountID.
    /// Registration, voicemail, DND, forward and presence state are live values and are not stored.
    /// </summary>
    public class Account : INotifyPropertyChanged
    {
        /// <summary>
        /// Explicitly set to None; the other backing fields keep the language defaults of 0, false
        /// and null.
        /// </summary>
        private RegistrationState _sipRegistrationState = RegistrationState.None;
        private int _unreadMessages;
        private bool _isDndOn;
        private bool _isUCFOn;
        private string _presenceStatus;

        /// <summary>
        /// Only this constructor guarantees non-null collections; the public setters can still
        /// replace any of them with null later.
        /// </summary>
        public Account()
        {
            Transport = "UDP";
            AvailableDomains = new List<DomainInfo>();
            MpkItems = new List<MultiProgrammableKey>();
            PhoneBookItems = new Phonebook();
            AudioCodecsList = new List<CodecInfo>();
            VideoCodecsList = new List<CodecInfo>();
        }

        /// <summary>
        /// Raised only by the five status properties with backing fields. Setting any plain
        /// auto-property, such as DisplayName, raises nothing.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public string AccountID { get; set; }
        public string UnitID { get; set; }
        public string DisplayName { get; set; }
        public string RegistrationUser { get; set; }
        public string RegistrationPassword { get; set; }
        public string AuthID { get; set; }
        public string Realm { get; set; }
        public string DefaultDomain { get; set; }
        /// <summary>
        /// DefaultPort and ProxyPort are plain ints and start at 0 on a new Account.
        /// </summary>
        public int DefaultPort { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public List<DomainInfo> AvailableDomains { get; set; }
        public string ProvisioningURI { get; set; }
        public bool IsEnabled { get; set; }
        public string Transport { get; set; }
        public int SipExpirationTime { get; set; }
        public bool EnableSTUN { get; set; }
        public string STUNAddress { get; set; }
        /// <summary>
        /// A ushort, so it holds 0 to 65535, unlike the int port fields.
        /// </summary>
        public ushort STUNPort { get; set; }
        public bool EnableAVPF { get; set; }
        public bool UseOutboundProxy { get; set; }
        public string OutboundProxyAddress { get; set; }
        public int OutboundProxyPort { get; set; }
        public bool UseRFC2833ForDtmf { get; set; }
        public bool UseDtmfAsSIPInfo { get; set; }
        public bool LineAppearance { get; set; }
        public bool MandatorySecure { get; set; }
        public MediaEncryption MediaEncryptionType { get; set; }
        public bool MuteMicrophone { get; set; }
        public bool MuteSpeaker { get; set; }
        public bool VideoAutomaticallyStart { get; set; }
        public bool VideoAutomaticallyAccept { get; set; }
        public bool VideoMute { get; set; }
        public bool ShowSelfView { get; set; }
        public float PreferredFPS { get; set; }
        public List<CodecInfo> AudioCodecsList { get; set; }
        public List<CodecInfo> VideoCodecsList { get; set; }
        public string PreferredVideoId { get; set; }
        public List<MultiProgrammableKey> MpkItems { get; set; }

        /// <summary>
        /// The company phone book, downloaded at each start.
        /// </summary>
        [XmlIgnore]
        public Phonebook PhoneBookItems { get; set; }

        /// <summary>
        /// The last time the missed calls were seen, as a date and as epoch seconds.
        /// </summary>
        public DateTime LastMissedSeenDate { get; set; }
        /// <summary>
        /// Nothing here keeps this value in step with LastMissedSeenDate, so code that sets one
        /// must set the other.
        /// </summary>
        public long LastMissedSeen { get; set; }

        [XmlIgnore]
        public RegistrationState SipRegistrationState
        {
            get { return _sipRegistrationState; }
            // Raises PropertyChanged even when the new value equals the old one, because no
            // comparison is made.
            set { _sipRegistrationState = value; OnPropertyChanged("SipRegistrationState"); }
        }

        /// <summary>
        /// Number of waiting voicemail messages.
        /// </summary>
        [XmlIgnore]
        public int UnreadMessages
        {
            get { return _unreadMessages; }
            set { _unreadMessages = value; OnPropertyChanged("UnreadMessages"); }
        }

        [XmlIgnore]
        public bool IsDndOn
        {
            get { return _isDndOn; }
            set { _isDndOn = value; OnPropertyChanged("IsDndOn"); }
        }

        [XmlIgnore]
        public bool IsUCFOn
        {
            get { return _isUCFOn; }
            set { _isUCFOn = value; OnPropertyChanged("IsUCFOn"); }
        }

        [XmlIgnore]
        public string PresenceStatus
        {
            get { return _presenceStatus; }
            set { _presenceStatus = value; OnPropertyChanged("PresenceStatus"); }
        }

        /// <summary>
        /// Compares AccountID with ordinal, case-sensitive string.Equals. Two accounts whose
        /// AccountID is null are equal, and an argument that is not an Account gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            Account other = obj as Account;
            return other != null && string.Equals(AccountID, other.AccountID);
        }

        /// <summary>
        /// Returns 0 for a null AccountID to stay consistent with Equals. Because AccountID has a
        /// public setter, changing it while the instance is a key in a hash set or dictionary
        /// leaves it unfindable there.
        /// </summary>
        public override int GetHashCode()
        {
            return AccountID?.GetHashCode() ?? 0;
        }

        private void OnPropertyChanged(string name)
        {
            // With no subscribers the null-conditional invocation does nothing. Handlers run
            // synchronously on whatever thread set the property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
