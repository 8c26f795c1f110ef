// Stand-in for Mono.Android's Android.Views, Android.Widget, Android.Animation and Android.Text.Format: native views that keep their state and draw nothing, and the layout inflater reading the head's layout files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        /// <summary>
        /// Id starts at 0 in this stub rather than Android's View.NO_ID of -1, so FindViewById(0)
        /// matches the first view with no id set.
        /// </summary>
        public int Id { get; set; }

        public Drawable Background { get; set; }

        public bool HasFocus { get; internal set; }

        public float Elevation { get; set; }

        public Android.Animation.StateListAnimator StateListAnimator { get; set; }

        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public event EventHandler Click;

        public void Invalidate()
        {
        }

        // A tap on the view.
        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        /// <summary>
        /// Always returns true, and no other view loses focus, unlike Android, where focus leaves
        /// the previously focused view and an unfocusable view returns false.
        /// </summary>
        public bool RequestFocus()
        {
            if (!HasFocus)
            {
                HasFocus = true;
                FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
            }
            return true;
        }

        public void SetBackground(Drawable background)
        {
            Background = background;
        }

        /// <summary>
        /// Padding is not stored in this stub.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom)
        {
        }

        public View FindViewById(int id)
        {
            if (Id == id)
            {
                return this;
            }
            var group = this as ViewGroup;
            for (int i = 0; i < (group?.ChildCount ?? 0); i++)
            {
                var found = group.GetChildAt(i).FindViewById(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus)
            {
                HasFocus = hasFocus;
            }

            public bool HasFocus { get; }
        }
    }

    public enum DescendantFocusability
    {
        BlockDescendants = 0x60000
    }

    public class ViewGroup : View
    {
        private readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public DescendantFocusability DescendantFocusability { get; set; }

        public View GetChildAt(int index)
        {
            return children[index];
        }

        /// <summary>
        /// No parent is recorded, so the same view can be added to several groups or twice; Android
        /// throws when the child already has a parent.
        /// </summary>
        public void AddView(View child)
        {
            children.Add(child);
        }
    }

    public enum WindowFeatures
    {
        ActionBar = 8
    }

    public class WindowManagerLayoutParams : Java.Lang.Object
    {
        // -1: no override, the system brightness applies.
        public float ScreenBrightness { get; set; } = -1;

        /// <summary>
        /// Copies only ScreenBrightness and always returns 0, whereas Android copies every field
        /// and returns flags for the ones that changed.
        /// </summary>
        public int CopyFrom(WindowManagerLayoutParams o)
        {
            ScreenBrightness = o.ScreenBrightness;
            return 0;
        }
    }

    public class Window : Java.Lang.Object
    {
        public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();

        /// <summary>
        /// Always true in this stub; Android returns false for an unsupported feature and throws
        /// once content has been added.
        /// </summary>
        public bool RequestFeature(WindowFeatures featureId)
        {
            return true;
        }
    }

    // Builds the views of a layout file from its element names (android.widget/android.view classes, or a full class name) and android:id values.
    public class LayoutInflater : Java.Lang.Object
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        private readonly Context context;

        internal LayoutInflater(Context context)
        {
            this.context = context;
        }

        public View Inflate(int resource, ViewGroup root)
        {
            var name = context.Resources.GetName(resource, "layout");
            var view = Create(XDocument.Load(Path.Combine(Phone.ResourceDirectory, "layout", name + ".xml")).Root);
            root?.AddView(view);
            return root ?? view;
        }

        /// <summary>
        /// Only android:id is read from each element; sizes, text and every other attribute in the
        /// layout file are ignored, unlike Android.
        /// </summary>
        private View Create(XElement element)
        {
            var className = element.Name.LocalName;
            var type = typeof(View).Assembly.GetTypes().FirstOrDefault(t => typeof(View).IsAssignableFrom(t)
                && (className.Contains('.') ? string.Equals(t.FullName, className, StringComparison.OrdinalIgnoreCase)
                    : t.FullName == "Android.Widget." + className || t.FullName == "Android.Views." + className || t.FullName == "Android.Webkit." + className))
                ?? throw new InvalidOperationException("Error inflating class " + className);
            var view = (View)Activator.CreateInstance(type, context);
            var id = (string)element.Attribute(AndroidNs + "id");
            if (id != null)
            {
                view.Id = context.Resources.GetId("id", id.Substring(id.IndexOf('/') + 1));
            }
            foreach (var child in element.Elements())
            {
                ((ViewGroup)view).AddView(Create(child));
            }
            return view;
        }
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; } = "";

        public Typeface Typeface { get; set; }

        public void SetSingleLine(bool singleLine)
        {
        }

        /// <summary>
        /// The colour is not stored in this stub.
        /// </summary>
        public void SetTextColor(Color color)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public int SelectionStart { get; private set; }

        public void SetSelection(int index)
        {
            SelectionStart = index;
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : Android.Views.ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class NumberPicker : LinearLayout
    {
        private int value;

        public NumberPicker(Context context) : base(context)
        {
        }

        public int MinValue { get; set; }

        public int MaxValue { get; set; }

        public bool WrapSelectorWheel { get; set; }

        public string[] DisplayedValues { get; private set; }

        public event EventHandler<ValueChangeEventArgs> ValueChanged;

        // Kept within MinValue..MaxValue (wrapped or clamped, as Android does). Here setting the value also
        // stands for the user turning the wheel, so a change raises ValueChanged.
        public int Value
        {
            get => value;
            set
            {
                int count = MaxValue - MinValue + 1;
                int next = WrapSelectorWheel && count > 0
                    ? MinValue + (((value - MinValue) % count) + count) % count
                    : Math.Max(MinValue, Math.Min(MaxValue, value));
                int old = this.value;
                this.value = next;
                if (old != next)
                {
                    ValueChanged?.Invoke(this, new ValueChangeEventArgs(old, next));
                }
            }
        }

        public void SetDisplayedValues(string[] displayedValues)
        {
            DisplayedValues = displayedValues;
        }

        public class ValueChangeEventArgs : EventArgs
        {
            public ValueChangeEventArgs(int oldVal, int newVal)
            {
                OldVal = oldVal;
                NewVal = newVal;
            }

            public int OldVal { get; }

            public int NewVal { get; }
        }
    }

    public class SeekBar : Android.Views.View
    {
        public SeekBar(Context context) : base(context)
        {
        }

        public Drawable ProgressDrawable { get; set; } = new Drawable();

        public Drawable Thumb { get; set; } = new Drawable();
    }
}

namespace Android.Animation
{
    public class StateListAnimator : Java.Lang.Object
    {
    }
}

namespace Android.Text.Format
{
    public static class DateFormat
    {
        // The phone follows the time format of its culture.
        public static bool Is24HourFormat(Context context)
        {
            return Java.Util.Locale.Default.Culture.DateTimeFormat.ShortTimePattern.Contains('H');
        }

        // The skeleton's fields are kept in the skeleton's order.
        public static string GetBestDateTimePattern(Java.Util.Locale locale, string skeleton)
        {
            return skeleton;
        }
    }
}
