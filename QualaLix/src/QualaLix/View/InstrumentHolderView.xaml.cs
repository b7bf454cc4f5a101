/*
 * Code-behind for a control that shows an instrument with an expander and a details popup. Once
 * the control is loaded into a window, it hooks the window's move and resize events and nudges the
 * popup's offset so the popup follows the window. It declares an ItemsSource dependency property
 * and a method that moves a collection-changed subscription from the old collection to the new
 * one. The same file holds an integer range validation rule that reports each result to listeners,
 * and a DependencyObject that carries the rule's bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Interaction logic for InstrumentHolderView.xaml
    /// </summary>
    public partial class InstrumentHolderView : UserControl
    {
        public InstrumentHolderView()
        {
            InitializeComponent();
            // Window hooking waits for Loaded because the control has no hosting window until it
            // is in a visual tree.
            this.Loaded += InstrumentHolderView_Loaded;
        }

        private void InstrumentHolderView_Loaded(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the control is not hosted in a Window. In that case the
            // Loaded handler stays attached and tries again on the next Loaded.
            Window window = Window.GetWindow(controlExpander);
            {
                // The handlers stay on the window, so a later Loaded does not add them again.
                if (window != null) this.Loaded -= InstrumentHolderView_Loaded;
                // Add event handler for 'Window.LocationChanged'.
                if (window != null) window.LocationChanged += (object sender2, EventArgs args) =>
                    {
                        double offset = detailsPopup.HorizontalOffset;    // Get the offset for the popup.
                        // A popup is positioned on its own, so it does not move with its window.
                        // Changing the offset by one and restoring it makes the popup recompute
                        // its placement relative to its target.
                        detailsPopup.HorizontalOffset = offset + 1;       // Move the popup relative to its current location.
                        detailsPopup.HorizontalOffset = offset;           // Move the popup back to original coordinates.
                    };
                // Add event handler for 'Window.SizeChanged'.
                if (window != null) window.SizeChanged += (object sender3, SizeChangedEventArgs e2) =>
                    {
                        // This is the same nudge as for moves, so the popup also follows the
                        // window when it is resized.
                        double offset = detailsPopup.HorizontalOffset;    // Get the offset for the popup.
                        detailsPopup.HorizontalOffset = offset + 1;       // Move the popup relative to its current location.
                        detailsPopup.HorizontalOffset = offset;           // Move the popup back to original coordinates.
                    };
            }
        }

        /// <summary>
        /// The default is null, and ItemsSource accepts any IEnumerable.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
          DependencyProperty.Register("ItemsSource",
            typeof(IEnumerable), typeof(InstrumentHolderView), new PropertyMetadata(null));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
        /// <summary>
        /// Forwards the old and new values to the instance method. Senders of any other type are
        /// ignored.
        /// </summary>
        private static void OnItemsSourcePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var sillyControl = sender as InstrumentHolderView;
            if (sillyControl != null)
            {
                sillyControl.OnItemsSourceChanged((IEnumerable)e.OldValue, (IEnumerable)e.NewValue);
            }
        }
        /// <summary>
        /// The handler is detached from the old collection before it is attached to the new one, so
        /// a replaced collection stops calling into this control. Null values and collections
        /// without change notification are skipped.
        /// </summary>
        private void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            var oldValueINotifyCollectionChanged = oldValue as INotifyCollectionChanged;
            if (null != oldValueINotifyCollectionChanged)
            {
                oldValueINotifyCollectionChanged.CollectionChanged -= newValueINotifyCollectionChanged_CollectionChanged;
            }
            var newValueINotifyCollectionChanged = newValue as INotifyCollectionChanged;
            if (null != newValueINotifyCollectionChanged)
            {
                newValueINotifyCollectionChanged.CollectionChanged += newValueINotifyCollectionChanged_CollectionChanged;
            }
        }
        private void newValueINotifyCollectionChanged_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            //useful to be notified when the ItemsSource collection changes
        }

        /// <summary>
        /// This is a plain property with no change notification, so bindings will not see later
        /// assignments.
        /// </summary>
        public QualaLix.ViewModel.InstrumentHolderViewModel InstrumentHolderViewModel { get; set; }

    }

    public class IntRangeValidationRule : ValidationRule, ViewModel.IViewModelUIRule
    {
        /// <summary>
        /// The field starts as true, so IsValid reads valid until the first validation.
        /// </summary>
        private bool _isValid = true;

        /// <summary>
        /// This must be set before Validate runs. It is a DependencyObject so that Min and Max can
        /// be bound.
        /// </summary>
        public IntLimits Limits { get; set; }

        #region IViewModelUIRule

        public event ViewModel.ViewModelValidationHandler ValidationDone;

        public Boolean IsValid { get => _isValid; set => _isValid = value; }

        #endregion

        public IntRangeValidationRule()
        {
        }

        #region Overrides of ValidationRule

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Invalid is the starting assumption, so only the in-range branch can make the result
            // valid.
            _isValid = false;
            ValidationResult result;
            try
            {
                int check = 0;
                // Conversion uses the current culture. A null value converts to 0. Text such as
                // "abc" or "" throws FormatException, and "99999999999" throws OverflowException,
                // and both end in the catch below.
                check = System.Convert.ToInt32(value);
                // Both bounds are inclusive. With Min 0 and Max 10, the input "10" passes and "11"
                // fails with the message "0 to 10".
                if (check >= Limits.Min && check <= Limits.Max)
                {
                    _isValid = true;
                    result = new ValidationResult(true, "");
                }
                else
                {
                    _isValid = false;
                    result = new ValidationResult(false, String.Format("Please enter a value in the range: {0} to {1}", Limits.Min, Limits.Max));
                }
            }
            catch
            {
                _isValid = false;
                result = new ValidationResult(false, String.Format("Please enter a value in the range: {0} to {1}", Limits.Min, Limits.Max));
            }

            // Listeners are told after every call, whether it passed or failed, and only after
            // _isValid has its final value.
            OnValidationDone();

            return result;
        }

        private void OnValidationDone()
        {
            // If nobody is subscribed, no event args are created.
            ValidationDone?.Invoke(this, new ViewModel.ViewModelUIValidationEventArgs(_isValid));
        }

        #endregion
    }
    public class IntLimits : DependencyObject
    {
        /// <summary>
        /// Current settable range
        /// </summary>
        public int Min
        {
            get { return (int)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }
        /// <summary>
        /// Min defaults to int.MinValue, so an unset lower bound accepts every int.
        /// </summary>
        public static readonly DependencyProperty MinProperty =
            DependencyProperty.Register("Min", typeof(int), typeof(IntLimits), new FrameworkPropertyMetadata(int.MinValue));
        public int Max
        {
            get { return (int)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }
        /// <summary>
        /// Max defaults to int.MaxValue, so an unset upper bound excludes nothing.
        /// </summary>
        public static readonly DependencyProperty MaxProperty =
            DependencyProperty.Register("Max", typeof(int), typeof(IntLimits), new FrameworkPropertyMetadata(int.MaxValue));
    }
}
