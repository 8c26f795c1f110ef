/*
 * Shows a fixed row of Star objects and keeps their IsStarred flags in step with a float Rating.
 * The constructor builds the stars and subscribes to each tap event. When IsEditable is true, a
 * tap fills the stars up to the tapped one and writes the new Rating. A Rating set from code or a
 * binding reaches the same setter through OnRatingChanged.
 */
using System;
using System.Collections.Generic;
using Prism.Commands;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.WindowsSpecific;
using Xamarin.Forms.Xaml;

namespace SharedForms.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RatingControl : ContentView
    {
        public static readonly BindableProperty IsEditableProperty =
            BindableProperty.Create(nameof(IsEditable), typeof(bool), typeof(RatingControl), false, BindingMode.OneWay, propertyChanged: null);

        /// <summary>
        /// TwoWay, so a rating chosen by tapping flows back to the bound source.
        /// </summary>
        public static readonly BindableProperty RatingProperty =
            BindableProperty.Create(nameof(Rating), typeof(float), typeof(RatingControl), 0f, BindingMode.TwoWay, propertyChanged: OnRatingChanged);
        public static readonly BindableProperty StarHeightProperty =
            BindableProperty.Create(nameof(StarHeight), typeof(double), typeof(RatingControl), 0d, BindingMode.TwoWay, propertyChanged: null);

        public static readonly BindableProperty StarWidthProperty =
            BindableProperty.Create(nameof(StarWidth), typeof(double), typeof(RatingControl), 0d, BindingMode.TwoWay, propertyChanged: null);

        /// <summary>
        /// SetValue from a binding bypasses the Rating setter, so this handler assigns the value
        /// again through the setter to repaint the stars.
        /// </summary>
        private static void OnRatingChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as RatingControl).Rating = (newValue as float?) ?? 0;
        }

        /// <summary>
        /// The constructor reads this once, before an object initializer can assign it, so the row
        /// has five stars.
        /// </summary>
        public int NumberOfStars { get; set; } = 5;

        public RatingControl()
        {
            InitializeComponent();

            Stars = new List<Star>();

            for (int i = 0; i < NumberOfStars; i++)
            {
                var star = new Star(i);
                star.StarTappedEvent += Star_StarTappedEvent;
                Stars.Add(star);
            }

            // Makes this control, not the inherited context, the binding source of the XAML
            // element StarList.
            StarList.BindingContext = this;
        }

        public bool IsEditable
        {
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        // PropertyChanged.Fody would otherwise end the setter at once when the value is already
        // held, as it is when OnRatingChanged calls it, and the stars would not follow.
        [PropertyChanged.DoNotCheckEquality]
        public float Rating {
            get { return (float)GetValue(RatingProperty); }
            set {
                SetValue(RatingProperty, value);

                // Star i is lit when i <= Rating - 1, so only the whole part of the rating counts:
                // 3.5 lights stars 0, 1 and 2, and 0 lights none.
                foreach (var star in Stars)
                {
                    if (star.SequenceId <= Rating - 1)
                        star.IsStarred = true;

                    if (star.SequenceId > Rating - 1)
                        star.IsStarred = false;
                    
                }
            }
        }


        public List<Star> Stars { get; set; }

        public double StarHeight
        {
            get { return (double)GetValue(StarHeightProperty); }
            set { SetValue(StarHeightProperty, value); }
        }

        public double StarWidth
        {
            get { return (double)GetValue(StarWidthProperty); }
            set { SetValue(StarWidthProperty, value); }
        }

        private void Star_StarTappedEvent(object sender, EventArgs e)
        {
            // Taps are ignored while IsEditable is false, its default.
            if (!IsEditable) return;

            var star = sender as Star;

            if(star != null)
            {
                foreach (var item in Stars)
                {
                    if (item.SequenceId < star.SequenceId)
                        item.IsStarred = true;

                    // Matches by reference, so the command parameter raised as sender must be the
                    // Star held in Stars.
                    if(item == star)
                    {
                        item.IsStarred = true;
                        // SequenceId is zero-based, so tapping the third star (id 2) sets Rating
                        // to 3, and the setter repeats the same starring.
                        this.Rating = item.SequenceId + 1;
                    }

                    if (item.SequenceId > star.SequenceId)
                        item.IsStarred = false;

                }
            }
        }
    }
}
