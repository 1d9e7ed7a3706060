/*
 * Registers Android renderers for Xamarin.Forms navigation pages and pickers, and defines the
 * launcher activity that starts the shared App. Navigation pages get a transparent action-bar icon
 * once the base renderer has set up. Pickers get centred text in the skin's text colour. The
 * activity initialises Xamarin.Forms and sets the gesture library's licence key before loading
 * App.
 */
using MercuryApp;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Android.App;
using MR.Gestures.Android;
using Xamarin.Forms.Platform.Android;
using Android.OS;
using Android.Views;
using Android.Widget;

[assembly: ExportRenderer(typeof(NavigationPage), typeof(MercuryApp.Droid.CustomNavigationRenderer))]
[assembly: ExportRenderer(typeof(Picker), typeof(MercuryApp.Droid.CustomPickerRenderer))]

namespace MercuryApp.Droid
{
	public class CustomNavigationRenderer : NavigationRenderer
	{
		protected override void OnElementChanged (ElementChangedEventArgs<NavigationPage> e)
		{
			// The base call comes first because it attaches the renderer to its Android context,
			// which RemoveAppIconFromActionBar casts to an Activity.
			base.OnElementChanged (e);

			RemoveAppIconFromActionBar ();
		}

		private void RemoveAppIconFromActionBar()
		{
            ((Activity)Context).ActionBar.SetIcon(new ColorDrawable(Xamarin.Forms.Color.Transparent.ToAndroid()));
		}
	}

	public class CustomPickerRenderer : PickerRenderer
	{
		protected override void OnElementChanged (ElementChangedEventArgs<Picker> e)
		{
			base.OnElementChanged (e);

			// Control is the native picker view created by base.OnElementChanged, so these
			// settings must follow that call.
			Control.TextAlignment = Android.Views.TextAlignment.Center;
			Control.SetTextColor( Skinning.GetTextColour().ToAndroid() );
		}
	}

	[Activity (Label = "MercuryApp", Icon = "@drawable/icon", MainLauncher = true, LaunchMode = LaunchMode.SingleTask, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
	public class MainActivity : Xamarin.Forms.Platform.Android.FormsApplicationActivity
	{
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			// Forms.Init must run before LoadApplication, or the Forms pages in App cannot be
			// created.
			Xamarin.Forms.Forms.Init (this, bundle);

			MR.Gestures.Android.Settings.LicenseKey = "YOUR-MR-GESTURES-LICENSE-KEY";

			LoadApplication (new App ());
		}
	}
}
