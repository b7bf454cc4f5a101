// TEMPORARY compile stubs (throw null) for issue 5 (TopLevelModel); the owner of that work replaces them with real code and deletes this file.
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
    // Singleton model. Subscribers switch on PropertyName "FlagPortsUpdated", "ConfigUpdated",
    // "CheckPortsMessages", "CheckPortsProgress". Sibling model classes derive from MvvmHelper.ObservableObject.
    public class TopLevelModel
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public static TopLevelModel Instance { get { throw null; } }
        public ObservableCollection<InstrumentBase> InstrumentsBase { get { throw null; } }
        public ObservableCollection<PortInterfaceBase> ComPortsAll { get { throw null; } }
        public int CheckPortsProgress { get { throw null; } set { throw null; } }
        public string CheckPortsMessages { get { throw null; } set { throw null; } }
        public IEnumerable<GenericInstrument> KnownInstrumentTypes { get { throw null; } }
        public ObservableCollection<SequenceModel> SequenceModels { get { throw null; } }
        public GenericInstrument GetDefaultInstrument() { throw null; }
        public int GetNextSequenceNumber() { throw null; }
        public void AddNetworkDevice(string deviceDescription, int portNumber, GenericInstrument instSettings, InstrumentType type, string name, string fullname) { throw null; }
    }

}
