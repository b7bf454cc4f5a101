// TEMPORARY compile stubs (throw null) for issue 5/6 (EthernetClient); the owner of that work replaces them with real code and deletes this file.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Instrument;
using MvvmDialogs.ViewModels;
using QualaLix.Model;

namespace QualaLix.Model
{
    public class EthernetClient
    {
        public EthernetClient(int readTimeout_ms) { throw null; }
        public bool IsOpen { get { throw null; } }
        public void OpenSocket(string address, int portNumber) { throw null; }
        public void CloseSocket() { throw null; }
        public void SendMessage(string message) { throw null; }
        public string ReadTo(string endMarker) { throw null; }
        public string QueryMessage(string message) { throw null; }
    }

}
