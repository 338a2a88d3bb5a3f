/*
 * Code-behind for the maintenance item view; its constructor only builds the controls declared in
 * its XAML.
 */
using System;
using Xamarin.Forms;
using Language.ResX;
using Compliance.Interfaces;
using Uri = System.Uri;

namespace ComplianceLib.Views.Maintenance
{
	public partial class MaintenanceItem : ContentView
	{
		public MaintenanceItem()
		{
			InitializeComponent();
		}
	}
}
