// Plain stand-in for the Android host: a main thread like Android's, activity launching, and what the
// platform's LoadApplication does for Xamarin.Forms core (appearing and disappearing pages, enabled pages,
// alerts, renderers). It draws nothing: there is no screen here.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Android.App
{
    public static class AndroidHost
    {
        private static readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
        private static readonly Thread m_mainThread = StartMainThread();

        private static Thread StartMainThread()
        {
            // Background, so the thread does not keep the process alive.
            Thread thread = new Thread(() =>
            {
                foreach (Action action in m_queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Main thread: " + e);
                    }
                }
            });
            thread.Name = "main";
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        public static bool IsMainThread => Thread.CurrentThread == m_mainThread;

        /// <summary>
        /// Queues the action on the main thread; queued actions run in order.
        /// </summary>
        public static void Post(Action action)
        {
            m_queue.Add(action);
        }

        /// <summary>
        /// Runs the action on the main thread and waits for it; its exception is rethrown here.
        /// </summary>
        public static void Invoke(Action action)
        {
            if (IsMainThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
            {
                throw new AggregateException(error);
            }
        }

        /// <summary>
        /// Constructs the activity and runs its OnCreate on the main thread, as a launch does.
        /// </summary>
        public static TActivity Launch<TActivity>() where TActivity : Activity, new()
        {
            TActivity activity = null;
            Invoke(() =>
            {
                activity = new TActivity();
                activity.PerformCreate(null);
            });
            return activity;
        }

        /// <summary>
        /// Shows the application as the platform does: alerts are printed, every element gets its
        /// renderer and every page is enabled, now and as elements are added, and the visible page
        /// appears.
        /// </summary>
        internal static void ShowApplication(Xamarin.Forms.Application application)
        {
            Xamarin.Forms.Application.SetCurrentApplication(application);
            MessagingCenter.Subscribe<Page, AlertArguments>(application, Page.AlertSignalName, (page, alert) =>
            {
                Console.WriteLine("Alert: " + alert.Title + ": " + alert.Message);
            });
            application.DescendantAdded += (sender, e) => Attach(e.Element);
            Attach(application.MainPage);
            VisiblePage(application.MainPage).SendAppearing();
        }

        private static Page VisiblePage(Page page)
        {
            if (page is MasterDetailPage masterDetailPage)
            {
                return VisiblePage(masterDetailPage.Detail);
            }
            if (page is NavigationPage navigationPage)
            {
                return VisiblePage(navigationPage.CurrentPage);
            }
            return page;
        }

        private static void Attach(Element element)
        {
            if (element is Page page)
            {
                page.IsPlatformEnabled = true;
            }
            if (element is NavigationPage navigationPage)
            {
                navigationPage.Pushed += (sender, e) =>
                {
                    var stack = navigationPage.Navigation.NavigationStack;
                    stack[stack.Count - 2].SendDisappearing();
                    e.Page.SendAppearing();
                };
                navigationPage.Popped += (sender, e) =>
                {
                    e.Page.SendDisappearing();
                    navigationPage.CurrentPage.SendAppearing();
                };
                navigationPage.PoppedToRoot += (sender, e) =>
                {
                    foreach (Page popped in ((PoppedToRootEventArgs)e).PoppedPages.Reverse())
                    {
                        popped.SendDisappearing();
                    }
                    navigationPage.RootPage.SendAppearing();
                };
            }
            if (element is VisualElement visualElement)
            {
                var renderer = Registrar.Registered.GetHandlerForObject<Xamarin.Forms.Platform.Android.IVisualElementRenderer>(visualElement);
                if (renderer != null)
                {
                    Xamarin.Forms.Platform.Android.Platform.SetRenderer(visualElement, renderer);
                    renderer.SetElement(visualElement);
                }
            }
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
            {
                Attach(child);
            }
        }
    }
}
