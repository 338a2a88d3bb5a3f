/*
 * Recolours the entry text from the bound record's verdicts: every keystroke runs
 * CheckSerialNumber, while finishing input or leaving the box runs EntryComplete.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ComplianceLib.ViewModels.Maintenance;
using ComplianceLib.ViewModels;

namespace ComplianceLib.Views . Maintenance 
{

	public partial class MaintenanceEditItem : ContentView 
	{
		BaseMaintenanceItem _model;
		public BaseMaintenanceItem Model 
		{ 
			get 	=> _model;
			set 
			{
				_model = value;
				// The handlers call Model directly, so it must be assigned before the user can
				// edit; assigning it also rebinds the XAML to this record.
				BindingContext = Model;
			}
		}

		public	MaintenanceEditItem ( ) 
		{
			InitializeComponent ( );

		}

		void CustomEntry_Completed( object sender, EventArgs e )
		{
			if ( Model .EntryComplete ( )  == false ) 
			{
				// Red stays until a later check passes and sets the text back to white.
				editBox . TextColor = Color . Red;
				return;
			}
			editBox . TextColor = Color . White;
		}

		void CustomEntry_Unfocused( object sender, FocusEventArgs e )
		{
			if ( Model .EntryComplete ( )  == false ) 
			{
				editBox . TextColor = Color . Red;
				return;
			}
			editBox . TextColor = Color . White;
  		}

		void editBox_TextChanged( object sender, TextChangedEventArgs e )
		{
			if ( Model .CheckSerialNumber ( )  == false ) 
			{
				editBox . TextColor = Color . Red;
				return;
			}
			editBox . TextColor = Color . White;
		}
	}
}
