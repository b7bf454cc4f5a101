using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace QualaLix.View
{
    /// <summary>
    /// Interaction logic for InstrumentHolder.xaml
    /// </summary>
    public partial class InstrumentHolder : UserControl
    {
        public InstrumentHolder(Model.InstrumentBase instrumentBase)
        {
            InitializeComponent();
            this.Loaded += InstrumentHolder_Loaded;
        }

        /// <summary>
        /// Without a hosting Window neither handler is attached. The popup sits in its own window
        /// and does not follow this one, so each move or resize nudges its offset to force
        /// re-placement.
        /// </summary>
        private void InstrumentHolder_Loaded(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(controlExpander);
            {
                // The handlers stay on the window, so a later Loaded does not add them again.
                if (window != null) this.Loaded -= InstrumentHolder_Loaded;
                // Add event handler for 'Window.LocationChanged'.
                if (window != null) window.LocationChanged += (object sender2, EventArgs args) =>
                {
                    // Set a different value first, since an unchanged value triggers nothing. The
                    // second set restores it, for example 10 to 11 to 10.
                    double offset = detailsPopup.HorizontalOffset;    // Get the offset for the popup.
                    detailsPopup.HorizontalOffset = offset + 1;       // Move the popup relative to its current location.
                    detailsPopup.HorizontalOffset = offset;           // Move the popup back to original coordinates.
                };
                // Add event handler for 'Window.SizeChanged'.
                if (window != null) window.SizeChanged += (object sender3, SizeChangedEventArgs e2) =>
                {
                    double offset = detailsPopup.HorizontalOffset;    // Get the offset for the popup.
                    detailsPopup.HorizontalOffset = offset + 1;       // Move the popup relative to its current location.
                    detailsPopup.HorizontalOffset = offset;           // Move the popup back to original coordinates.
                };
            }
        }

        public static readonly DependencyProperty ItemsSourceProperty =
          DependencyProperty.Register("ItemsSource",
            typeof(IEnumerable), typeof(InstrumentHolder), new PropertyMetadata(null));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
        private static void OnItemsSourcePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var sillyControl = sender as InstrumentHolder;
            if (sillyControl != null)
            {
                sillyControl.OnItemsSourceChanged((IEnumerable)e.OldValue, (IEnumerable)e.NewValue);
            }
        }
        /// <summary>
        /// Unhook the old collection before hooking the new one. Null or non-notifying collections
        /// are skipped.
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
    }
}
