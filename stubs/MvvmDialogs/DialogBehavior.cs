// Stand-in for the outside MVVM dialog library: the attached behaviour that shows the dialogs added to a window's collection.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows;
using MvvmDialogs.Presenters;
using MvvmDialogs.ViewModels;

namespace MvvmDialogs
{
    /// <summary>
    /// Bound on a window as <c>md:DialogBehavior.DialogViewModels="{Binding Dialogs}"</c>. Each view
    /// model added to the collection is shown: one with a presenter registered in the resources
    /// under its type is handed to that presenter at once and then removed; a user dialog opens a
    /// window owned by the bound window, whose content is the view model (its view comes from the
    /// implicit DataTemplate for its type). Removing a user dialog from the collection closes its
    /// window.
    /// </summary>
    public static class DialogBehavior
    {
        #region Attached properties

        public static readonly DependencyProperty DialogViewModelsProperty = DependencyProperty.RegisterAttached(
            "DialogViewModels", typeof(ObservableCollection<IDialogViewModel>), typeof(DialogBehavior),
            new PropertyMetadata(null, OnDialogViewModelsChanged));

        public static ObservableCollection<IDialogViewModel> GetDialogViewModels(DependencyObject obj)
        {
            return (ObservableCollection<IDialogViewModel>)obj.GetValue(DialogViewModelsProperty);
        }

        public static void SetDialogViewModels(DependencyObject obj, ObservableCollection<IDialogViewModel> value)
        {
            obj.SetValue(DialogViewModelsProperty, value);
        }

        // The collection handler of a bound window, kept so it can be taken off when the binding changes.
        private static readonly DependencyProperty ChangedHandlerProperty = DependencyProperty.RegisterAttached(
            "ChangedHandler", typeof(NotifyCollectionChangedEventHandler), typeof(DialogBehavior));

        #endregion

        // Open user dialog windows, by their view model.
        private static readonly Dictionary<IUserDialogViewModel, Window> DialogWindows = new Dictionary<IUserDialogViewModel, Window>();

        private static void OnDialogViewModelsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var owner = (Window)d;
            if (e.OldValue is ObservableCollection<IDialogViewModel> oldCollection)
            {
                oldCollection.CollectionChanged -= (NotifyCollectionChangedEventHandler)d.GetValue(ChangedHandlerProperty);
            }
            if (e.NewValue is ObservableCollection<IDialogViewModel> collection)
            {
                NotifyCollectionChangedEventHandler handler = (sender, args) =>
                {
                    if (args.OldItems != null)
                    {
                        foreach (var vm in args.OldItems.OfType<IUserDialogViewModel>()) CloseDialog(vm);
                    }
                    if (args.NewItems != null)
                    {
                        foreach (IDialogViewModel vm in args.NewItems) AddDialog(owner, collection, vm);
                    }
                };
                d.SetValue(ChangedHandlerProperty, handler);
                collection.CollectionChanged += handler;

                // Dialogs added before the binding are shown now.
                foreach (var vm in collection.ToList()) AddDialog(owner, collection, vm);
            }
        }

        private static void AddDialog(Window owner, ObservableCollection<IDialogViewModel> collection, IDialogViewModel vm)
        {
            var presenterType = typeof(IDialogBoxPresenter<>).MakeGenericType(vm.GetType());
            var presenter = owner.TryFindResource(vm.GetType());
            if (presenterType.IsInstanceOfType(presenter))
            {
                // Synchronous, so the caller of Add reads the outcome straight after.
                presenterType.GetMethod("Show").Invoke(presenter, BindingFlags.DoNotWrapExceptions, null, new object[] { vm }, null);
                collection.Remove(vm);
            }
            else if (vm is IUserDialogViewModel userVm)
            {
                // A window can only be owned by a window that has been shown, so a dialog added
                // before that waits until the owner is loaded.
                if (owner.IsLoaded)
                {
                    OpenDialog(owner, userVm);
                }
                else
                {
                    RoutedEventHandler loaded = null;
                    loaded = (sender, args) =>
                    {
                        owner.Loaded -= loaded;
                        if (collection.Contains(userVm)) OpenDialog(owner, userVm);
                    };
                    owner.Loaded += loaded;
                }
            }
        }

        private static void OpenDialog(Window owner, IUserDialogViewModel vm)
        {
            var window = new Window
            {
                Owner = owner,
                DataContext = vm,
                Content = vm,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            DialogWindows[vm] = window;
            vm.DialogClosing += OnDialogClosing;

            // A close by the user is only a request: the view model closes the dialog by raising
            // DialogClosing. The request is made after this close is cancelled, since a window
            // cannot be closed from its own Closing event.
            window.Closing += (sender, args) =>
            {
                if (!DialogWindows.ContainsKey(vm)) return;
                args.Cancel = true;
                window.Dispatcher.BeginInvoke(new Action(vm.RequestClose));
            };

            if (vm.IsModal)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }
        }

        private static void OnDialogClosing(object sender, EventArgs e)
        {
            var vm = (IUserDialogViewModel)sender;
            if (DialogWindows.TryGetValue(vm, out var window))
            {
                // Removing it from the collection closes the window.
                GetDialogViewModels(window.Owner).Remove(vm);
                CloseDialog(vm);
            }
        }

        private static void CloseDialog(IUserDialogViewModel vm)
        {
            if (DialogWindows.Remove(vm, out var window))
            {
                vm.DialogClosing -= OnDialogClosing;
                window.Close();
            }
        }
    }
}
