/*
 * Shows a list of pay items; picking one saves its account number to secure storage and opens a
 * loading page. The constructor loads the page markup, which looks up the News list, and then
 * binds a PayViewModel.
 */
namespace NorleNia
{
	using System;
	using Xamarin.Essentials;
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;



	[XamlFilePath("/Users/builder/Projects/NorleNia/NorleNia/Pages/PayAccounts.xaml")]
	public partial class PayAccounts : ContentPage
	{
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private global::Xamarin.Forms.ListView News;
		
		public PayAccounts ()
		{
			InitializeComponent ();
			BindingContext = new PayViewModel();
		}
		
		
		private async void OnSelection(object sender, SelectedItemChangedEventArgs e)
		{
			// Setting SelectedItem back to null at the end raises this handler again with null, so
			// this check stops a second save and push.
			if(e.SelectedItem == null)
			{
				return;
			}
				
			// The save is awaited before the push, so the value is stored under this key first.
			await SecureStorage.SetAsync("Identifier0", (e.SelectedItem as PayItem).AccountNumber); //this is a pass through variable
			await Navigation.PushAsync(new LoadingPage3(), animated: false);
			((ListView)sender).SelectedItem = null;
		}

		private void InitializeComponent ()
		{
			__InitComponentRuntime ();
		}

		private void __InitComponentRuntime ()
		{
			global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml (this, typeof(global::NorleNia.PayAccounts));
			// News stays null until LoadFromXaml has run.
			News = this.FindByName<global::Xamarin.Forms.ListView> ("News");
		}
	}
}
