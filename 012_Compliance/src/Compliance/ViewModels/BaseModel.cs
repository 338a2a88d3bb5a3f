/*
 * Base for bindable objects: property setters call SetProperty, which stores a changed value and
 * raises PropertyChanged so that bound views refresh.
 */
namespace Compliance.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    public class BaseModel : INotifyPropertyChanged
    {
		protected bool SetProperty<T>(ref T backingStore, T value,
		[CallerMemberName]string propertyName = "",
		Action onChanged = null)
		{
			// An equal value returns false with no callback and no event, so setting the same
			// value again causes no extra UI refresh.
			if (EqualityComparer<T>.Default.Equals(backingStore, value))
				return false;

			backingStore = value;
			onChanged?.Invoke();
			OnPropertyChanged(propertyName);
			return true;
		}

		#region INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
		{
			var changed = PropertyChanged;
			if (changed == null)
				return;

			changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
