/*
 * Carries the message, caption, buttons, image and result for a message box; Show adds it to a
 * dialog collection and returns Result. Buttons, Image and Result start at their enums' zero
 * values (OK, None, None) unless set.
 */
using System.Collections.Generic;
using System.Windows;
using MvvmDialogs.ViewModels;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// Needed for use of the Message Box
    /// </summary>
    public class MessageBoxViewModel : IDialogViewModel
    {
        private string _Caption = "";
        public string Caption
        {
            get { return _Caption; }
            set { _Caption = value; }
        }

        private string _Message = "";
        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }

        private MessageBoxButton _Buttons;
        public MessageBoxButton Buttons
        {
            get { return _Buttons; }
            set { _Buttons = value; }
        }

        private MessageBoxImage _Image;
        public MessageBoxImage Image
        {
            get { return _Image; }
            set { _Image = value; }
        }

        private MessageBoxResult _Result;
        public MessageBoxResult Result
        {
            get { return _Result; }
            set { _Result = value; }
        }

        public MessageBoxViewModel(string message = "", string caption = "")
        {
            Message = message;
            Caption = caption;
        }

        /// <summary>
        /// Returns Result as it stands once Add returns, so it differs from its earlier value only
        /// if it is set during Add.
        /// </summary>
        public MessageBoxResult Show(IList<IDialogViewModel> collection)
        {
            collection.Add(this);
            return Result;
        }
    }
}
