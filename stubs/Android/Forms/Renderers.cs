// Stand-in for Xamarin.Forms.Platform.Android's renderers the head derives from (ViewRenderer, Button/Entry/Editor/Slider/WebView, AppCompat Frame): each makes its native stand-in view.
using System;
using System.ComponentModel;
using Android.Content;
using AButton = global::Android.Widget.Button;
using AView = global::Android.Views.View;

namespace Xamarin.Forms.Platform.Android
{
    internal interface IVisualElementRenderer
    {
        void SetElement(VisualElement element);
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

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            return new global::Android.Graphics.Color((int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255), (int)(self.A * 255));
        }
    }

    public class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        void IVisualElementRenderer.SetElement(VisualElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            }
            Element = (TElement)element;
            Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            AddView(control);
        }
    }

    public class FormsEditText : global::Android.Widget.EditText
    {
        public FormsEditText(Context context) : base(context)
        {
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, AButton>
    {
        public ButtonRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// Only the element's Text reaches the native button in this stub; the Xamarin.Forms
        /// ButtonRenderer also applies colours, font, border and padding from the Button.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                SetNativeControl(new AButton(Context));
            }
            Control.Text = e.NewElement?.Text ?? "";
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Button.TextProperty.PropertyName)
            {
                Control.Text = Element.Text ?? "";
            }
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, FormsEditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                SetNativeControl(new FormsEditText(Context));
            }
            Control.Text = e.NewElement?.Text ?? "";
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Entry.TextProperty.PropertyName)
            {
                Control.Text = Element.Text ?? "";
            }
        }
    }

    public class EditorRenderer : ViewRenderer<Editor, FormsEditText>
    {
        public EditorRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                SetNativeControl(new FormsEditText(Context));
            }
            Control.Text = e.NewElement?.Text ?? "";
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Editor.TextProperty.PropertyName)
            {
                Control.Text = Element.Text ?? "";
            }
        }
    }

    public class SliderRenderer : ViewRenderer<Slider, global::Android.Widget.SeekBar>
    {
        public SliderRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// In this stub the Slider's Minimum, Maximum and Value are never copied to the SeekBar and
        /// its progress never flows back, unlike the Xamarin.Forms SliderRenderer, which keeps them
        /// in step.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Slider> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                SetNativeControl(new global::Android.Widget.SeekBar(Context));
            }
        }
    }

    // The page load is left to the derived renderer (the head's sends its own headers).
    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>
    {
        public WebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                SetNativeControl(new global::Android.Webkit.WebView(Context));
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    // The fast renderer: the card view is the renderer itself.
    public class FrameRenderer : global::AndroidX.CardView.Widget.CardView, IVisualElementRenderer
    {
        public FrameRenderer(Context context) : base(context)
        {
        }

        public Frame Element { get; private set; }

        protected global::AndroidX.CardView.Widget.CardView Control => this;

        /// <summary>
        /// No PropertyChanged handler is attached and OnElementChanged does nothing by default, so
        /// later changes to the Frame reach no code here, unlike the Xamarin.Forms FrameRenderer,
        /// which updates the card's background, corner radius and shadow.
        /// </summary>
        void IVisualElementRenderer.SetElement(VisualElement element)
        {
            var oldElement = Element;
            Element = (Frame)element;
            OnElementChanged(new ElementChangedEventArgs<Frame>(oldElement, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
        }
    }
}
