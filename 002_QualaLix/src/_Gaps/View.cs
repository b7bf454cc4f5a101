// TEMPORARY compile stubs (throw null) for issue 9 (views); the owner of that work replaces them with real code and deletes this file.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Instrument;
using MvvmDialogs.ViewModels;
using QualaLix.Model;

namespace QualaLix.View
{
    public class IpAddressViewModel
    {
        public event EventHandler AddressChanged;
        public string AddressText { get { throw null; } }
    }
    public class NonTopmostPopup : System.Windows.Controls.Primitives.Popup { }
    public class IpAddressControl : System.Windows.Controls.UserControl
    {
        public void SetPart1Focus() { throw null; }
    }
}

