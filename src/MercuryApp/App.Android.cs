using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using Android.Graphics;

namespace MercuryApp
{
	public class App : Application
	{
		public static string AppVersion = "1.56";

		public App ()
		{

			// Initialise global DiscoveryClient - so it can start listening right from app start
			DiscoveryClient.GetInstance ();

			// The root page of your application
			MainPage = new App.HomePage ();
		}

		protected override void OnStart ()
		{
			// Handle when your app starts
		}

		protected override void OnSleep ()
		{
			// Handle when your app sleeps
		}

		protected override void OnResume ()
		{
			// Handle when your app resumes
		}

		public class HomePage : MasterDetailPage
		{
			private DeviceOverviewPage m_deviceOverviewPage;
			private Mutex m_tapHandlerMutex;

			public HomePage()
			{
				// Create the tap handler mutex
				m_tapHandlerMutex = new Mutex(false); // false means it's initially free

				//
				// Create the menu
				//

				// Create the menu items
				List<MenuItem> menuItems = new List<MenuItem> {
					new MenuItem {ItemImage="MenuHomeIcon", ItemText="Home"},
					new MenuItem {ItemImage="MenuSmallPurpleLamp", ItemText="Lighting"},
					new MenuItem {ItemImage="MenuSmallPurpleSound", ItemText="Sound"},
					new MenuItem {ItemImage="MenuHelpIcon", ItemText="Help"},
					new MenuItem {ItemImage="MenuInfoIcon.png", ItemText="Info"}
				};

				// Create the actual menu
				var listView = new ListView {
					ItemsSource = menuItems,
					BackgroundColor = Skinning.GetMenuBackroundColour(),
					ItemTemplate = new DataTemplate(typeof(NavMenuCell))
				};

				Master = new ContentPage {
					Title = "Master Title",
					Content = new StackLayout {
						Children = { listView }
					},
				};

				// Handle when a menu item has been selected (Note: nothing will be shown until we set the Detail page
				listView.ItemSelected += (sender, args) => {
					// Clearing SelectedItem at the end re-raises ItemSelected with null, so this
					// guard stops that second pass from doing anything.
					if (args.SelectedItem != null) {
						Detail.BindingContext = args.SelectedItem;
						MraDevice selectedDevice = null;
						if (m_deviceOverviewPage != null) {
							selectedDevice = m_deviceOverviewPage.SelectedDevice;
						}
						// Items are matched by reference against the list built above, so
						// reordering menuItems changes which page each tap opens.
						if (args.SelectedItem.Equals(menuItems[0])) { // Home
							//
							// Show the home page
							//
							NavigationPage detailNavigationPage = Detail as NavigationPage;
							if (detailNavigationPage != null) {
								detailNavigationPage.Navigation.PopToRootAsync();
							}
						}
						else if (args.SelectedItem.Equals(menuItems[1])) { // Lighting
							//
							// Show the lighting page, if the selected device has lighting
							//
							if ((selectedDevice != null) && (selectedDevice.MraConfigHasLighting)) {
								NavigationPage detailNavigationPage = Detail as NavigationPage;
								if (detailNavigationPage != null) {
									// The mutex is held around the check-then-push so two quick
									// taps cannot both see a different top page and push the same
									// page twice.
									m_tapHandlerMutex.WaitOne ();
									// Pushing is skipped when this page is already on top, so
									// repeated taps on the same item leave the stack unchanged.
									if (!(detailNavigationPage.Navigation.NavigationStack.Last () is LightingZoneListPage)) {
										// Neither PopToRootAsync nor PushAsync is awaited, so the
										// push is issued while the pop may still be running.
										detailNavigationPage.Navigation.PopToRootAsync ();
										detailNavigationPage.PushAsync (new LightingZoneListPage (selectedDevice));
									}
									m_tapHandlerMutex.ReleaseMutex ();
								}
							}
						}
						else if (args.SelectedItem.Equals(menuItems[2])) { // Audio
							//
							// Show the Audio page if the selected device has audio
							//
							if ((selectedDevice != null) && (selectedDevice.AudioNumRooms > 0)) {
								NavigationPage detailNavigationPage = Detail as NavigationPage;
								if (detailNavigationPage != null) {
									m_tapHandlerMutex.WaitOne ();
									if (!(detailNavigationPage.Navigation.NavigationStack.Last () is AudioPage)) {
										detailNavigationPage.Navigation.PopToRootAsync ();
										detailNavigationPage.PushAsync (new AudioPage (selectedDevice));
									}
									m_tapHandlerMutex.ReleaseMutex ();
								}
							}
						}
						else if (args.SelectedItem.Equals(menuItems[3])) { // Help
						}
						else if (args.SelectedItem.Equals(menuItems[4])) { // Info
							//
							// Show the Info page
							//
							NavigationPage detailNavigationPage = Detail as NavigationPage;
							if (detailNavigationPage != null) {
								m_tapHandlerMutex.WaitOne ();
								if(!(detailNavigationPage.Navigation.NavigationStack.Last() is InfoPage)) {
									detailNavigationPage.Navigation.PopToRootAsync();
									detailNavigationPage.PushAsync(new InfoPage());
								}
								m_tapHandlerMutex.ReleaseMutex ();
							}
						}
						// Deselecting lets the same item fire ItemSelected again the next time it
						// is tapped.
						listView.SelectedItem = null;
					}
				};

				// Handle when a menu item has been tapped (after pressing the menu title bar)
				listView.ItemTapped += (sender, args) => {
					// Close the menu
					IsPresented = false;
				};

				//
				// Create the detail view
				//
				m_deviceOverviewPage = new DeviceOverviewPage ();

				// The overview page is the navigation root, so PopToRootAsync always returns to it
				// and the Home item only needs to pop.
				Detail = new NavigationPage (m_deviceOverviewPage) {
					BarBackgroundColor = Skinning.GetSelectedButtonBackgroundColour()
				};
			}

			void OnItemTapped (object sender, ItemTappedEventArgs args)
			{
				IsPresented = false;
			}

			private class MenuItem
			{
				public string ItemImage { get; set; }
				public string ItemText { get; set; }
				
				public override string ToString ()
				{
					// An empty string keeps the default type name from showing if the cell falls
					// back to ToString for its text.
					return string.Empty;
				}
			}
		}
			
	}

}
