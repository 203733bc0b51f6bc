/*
 * Wraps one CallEventViewModel as a list-item control, uses it as the binding source and exposes
 * its contact model. Items sort by comparing their view models with the default comparer. A helper
 * raises PropertyChanged with the caller's member name.
 */
using com.daldator.eqall.windows.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls.Recents
{
    /// <summary>
    /// Interaction logic for CallItemCtrl.xaml
    /// </summary>
    public partial class CallItemCtrl : UserControl, IComparable<CallItemCtrl>, INotifyPropertyChanged
    {
        public CallEventViewModel Model { get; set; }

        public ContactViewModel ContactModel
        {
            get
            {
                // Null when no Model has been set.
                return Model?.ContactModel;
            }
        }
        public CallItemCtrl( )
        {
            InitializeComponent( );
        }

        public CallItemCtrl( CallEventViewModel vm )
            : this( )
        {
            Model = vm;
            DataContext = Model;
        }

        /// <summary>
        /// The same instance compares equal, and any item sorts after null. Otherwise the order is
        /// decided by comparing the two view models.
        /// </summary>
        public int CompareTo( CallItemCtrl other )
        {
            if ( this == other )
            {
                return 0;
            }
            if ( other == null )
            {
                return 1;
            }
            return Comparer<CallEventViewModel>.Default.Compare( this.Model, other.Model );
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged( [CallerMemberName] string propertyName = null )
        {
            // CallerMemberName supplies the calling property's name when no name is passed.
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }
    }
}
