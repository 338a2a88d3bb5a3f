/*
 * Toggles a password-hidden flag each time the attached image button fires. It swaps the button's
 * image between two eye images, which the constructor loads from embedded resources, and raises
 * PropertyChanged for HidePassword when the flag changes.
 */
using System.ComponentModel;
using UIBits;
using Xamarin.Forms;

namespace ShowHidePasswordTrigger
{
    public class ShowPasswordTriggerAction : TriggerAction<ImageButton>, INotifyPropertyChanged
    {
        public string ShowIcon { get; set; }
        public string HideIcon { get; set; }
        public ImageSource HideEye { get; set; }
        public ImageSource ShowEye { get; set; }

        private bool _hidePassword = true;

        public ShowPasswordTriggerAction()
        {
            // default to resource based images
            HideEye = ImageFactory.Instance.GetImage("UIBits.Assets.ic_eye_hide.png");
            ShowEye = ImageFactory.Instance.GetImage("UIBits.Assets.ic_eye.png");
        }

        public bool HidePassword
        {
            get
            {
                return _hidePassword;
            }

            set
            {
                // Notifies only on an actual change, so setting the same value again raises
                // nothing.
                if (_hidePassword != value)
                {
                    _hidePassword = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HidePassword"));
                }
            }
        }

        protected override void Invoke(ImageButton sender)
        {
            // The image is chosen from the state before the flip: starting from true, the first
            // tap shows ShowEye and sets HidePassword to false, and the next tap shows HideEye and
            // sets it back to true.
            sender.Source = HidePassword ? ShowEye : HideEye;
            HidePassword = !HidePassword;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
