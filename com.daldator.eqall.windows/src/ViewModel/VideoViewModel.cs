/*
 * Holds a video area's width and height as bindable values; each setter stores the value and
 * raises a property change under the property's name every time, even when the value is unchanged.
 */
using System.Windows;
using com.daldator.eqall.core.Utilities;

namespace com.daldator.eqall.windows.ViewModel
{
    public class VideoViewModel : ViewModelBase
    {
        private double _videoWidth;
        private double _videoHeight;

        public VideoViewModel()
        {
        }

        public double VideoWidth
        {
            get
            {
                return _videoWidth;
            }

            set
            {
                _videoWidth = value;
                OnPropertyChanged("VideoWidth");
            }
        }
        public double VideoHeight
        {
            get
            {
                return _videoHeight;
            }

            set
            {
                _videoHeight = value;
                OnPropertyChanged("VideoHeight");
            }
        }
    }
}
