// Plain stand-in for Xamarin.Forms.Platform.Android (not served by NuGet): Forms.Init, the exported
// renderer attribute, the application activity and the two renderer bases MainActivity derives from.
// Renderers are given their element but draw nothing.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        /// <summary>
        /// The activity given to Init; renderers take it as their Context.
        /// </summary>
        public static global::Android.Content.Context Context { get; private set; }

        public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            // Only ExportRenderer handlers are registered in this stub, while Xamarin.Forms'
            // Android Forms.Init also registers its image source and cell handler attributes.
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }

        private class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                // Gives an empty dictionary in this stub, whereas the Android platform supplies
                // its built-in styles, such as those behind Device.Styles.
                return new ResourceDictionary();
            }
        }

        private class AndroidDeviceInfo : DeviceInfo
        {
            /// <summary>
            /// Fixed sizes in this stub, whatever the machine, whereas the Android platform reads
            /// them from the device's display.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 3;
        }

        /// <summary>
        /// Members that nothing here calls throw NotSupportedException.
        /// </summary>
        private class AndroidPlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !global::Android.App.AndroidHost.IsMainThread;

            /// <summary>
            /// Always Light in this stub, whereas the Android platform follows the system's night
            /// mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action)
            {
                global::Android.App.AndroidHost.Post(action);
            }

            public Assembly[] GetAssemblies()
            {
                return AppDomain.CurrentDomain.GetAssemblies();
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro:
                        return 10;
                    case NamedSize.Small:
                        return 14;
                    case NamedSize.Medium:
                        return 17;
                    case NamedSize.Large:
                        return 22;
                    default:
                        return 14;
                }
            }

            /// <summary>
            /// Each of these throws in this stub, whereas the Android platform implements them;
            /// StartTimer, for example, schedules the callback there.
            /// </summary>
            public Ticker CreateTicker() => throw new NotSupportedException();
            public string GetHash(string input) => throw new NotSupportedException();
            public string GetMD5Hash(string input) => throw new NotSupportedException();
            public Color GetNamedColor(string name) => throw new NotSupportedException();
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            public void OpenUriAction(Uri uri) => throw new NotSupportedException();
            public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
            public void QuitApplication() => throw new NotSupportedException();
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color color)
        {
            return new global::Android.Graphics.Color((int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255), (int)(color.A * 255));
        }
    }

    public static class Platform
    {
        private static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> m_renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        /// <summary>
        /// The renderer the host gave the element, or null.
        /// </summary>
        public static IVisualElementRenderer GetRenderer(VisualElement element)
        {
            IVisualElementRenderer renderer;
            return m_renderers.TryGetValue(element, out renderer) ? renderer : null;
        }

        internal static void SetRenderer(VisualElement element, IVisualElementRenderer renderer)
        {
            m_renderers.AddOrUpdate(element, renderer);
        }
    }

    public class FormsApplicationActivity : global::Android.App.Activity
    {
        protected void LoadApplication(Application application)
        {
            global::Android.App.AndroidHost.ShowApplication(application);
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer : IRegisterable
    {
        void SetElement(VisualElement element);
    }

    public abstract class VisualElementRenderer<TElement> : IVisualElementRenderer where TElement : VisualElement
    {
        public global::Android.Content.Context Context { get; } = Forms.Context;

        public TElement Element { get; private set; }

        public void SetElement(VisualElement element)
        {
            TElement oldElement = Element;
            Element = (TElement)element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }
    }

    public class NavigationRenderer : VisualElementRenderer<NavigationPage>
    {
    }

    public class PickerRenderer : VisualElementRenderer<Picker>
    {
        public global::Android.Widget.EditText Control { get; private set; }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            if (Control == null)
            {
                // The EditText is created only once and given nothing from the Picker, whereas the
                // Android PickerRenderer shows the picker's selected text, title and colours on
                // it.
                Control = new global::Android.Widget.EditText();
            }
        }
    }
}
