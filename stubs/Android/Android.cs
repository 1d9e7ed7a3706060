// Plain stand-in for the Android types that MainActivity names (Mono.Android is not served by NuGet and
// there is no device here). They hold what is set on them and draw nothing.
using System;

namespace Android.Content
{
    public class Context
    {
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        Multiple,
        SingleTop,
        SingleTask,
        SingleInstance
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x0080,
        ScreenSize = 0x0400
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Android.Graphics.Color color)
        {
            Color = color;
        }

        public Android.Graphics.Color Color { get; }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Views
{
    public enum TextAlignment
    {
        Inherit,
        Gravity,
        TextStart,
        TextEnd,
        Center,
        ViewStart,
        ViewEnd
    }
}

namespace Android.Widget
{
    /// <summary>
    /// The native view of a picker.
    /// </summary>
    public class EditText
    {
        public Android.Views.TextAlignment TextAlignment { get; set; }

        public Android.Graphics.Color TextColor { get; private set; }

        public void SetTextColor(Android.Graphics.Color color)
        {
            TextColor = color;
        }
    }
}

namespace Android.App
{
    public class ActionBar
    {
        public Android.Graphics.Drawables.Drawable Icon { get; private set; }

        public void SetIcon(Android.Graphics.Drawables.Drawable icon)
        {
            Icon = icon;
        }
    }

    public class Activity : Android.Content.Context
    {
        /// <summary>
        /// In this stub the action bar is never null, unlike Android, where ActionBar is null when
        /// the activity's theme has none.
        /// </summary>
        public ActionBar ActionBar { get; } = new ActionBar();

        /// <summary>
        /// This stub's OnCreate does nothing, unlike Android's Activity.OnCreate, which does the
        /// platform's setup and must be called by overrides.
        /// </summary>
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        internal void PerformCreate(Android.OS.Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }
}
