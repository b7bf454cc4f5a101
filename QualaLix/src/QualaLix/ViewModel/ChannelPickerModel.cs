using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using MvvmHelper;
using QualaLix.Model;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// One trace of the logging graphs: which instrument, channel and measurement it plots, on
    /// which graph, and in which colour. The instrument and channel are indexes into the
    /// instrument slots and their channel lists; the measurement is 0 for the primary reading and
    /// 1 for the secondary one.
    /// </summary>
    public class ChannelPickerModel : ObservableObject
    {
        #region Private Members
        private readonly Lines line;
        private readonly ObservableCollection<InstrumentBase> instruments;
        private Color lineColor;
        private GraphSelection plotSelection = GraphSelection.Hide;
        private int selectedInst;
        private int selectedChannel;
        private int selectedMeasurement;
        #endregion

        #region Constructor
        /// <summary>
        /// Starts hidden, on the first instrument's first channel and its primary reading, in the
        /// line's own colour.
        /// </summary>
        /// <param name="line">The trace this entry describes.</param>
        /// <param name="instruments">The instrument slots the trace can pick from.</param>
        public ChannelPickerModel(Lines line, ObservableCollection<InstrumentBase> instruments)
        {
            this.line = line;
            this.instruments = instruments;
            lineColor = line.GetColourValue();
            InstrumentNames = new ObservableCollection<string>();
            ChannelNumbers = new ObservableCollection<int>();
            foreach (InstrumentBase instrumentBase in instruments)
            {
                InstrumentNames.Add(instrumentBase.Name);
            }
            UpdateChannels();
        }
        #endregion

        #region Commands
        /// <summary>
        /// Opens the colour picker on the trace's colour; OK takes the chosen colour.
        /// </summary>
        public ICommand ChooseColour
        {
            get { return new RelayCommand(ChooseColourExecute); }
        }

        private void ChooseColourExecute()
        {
            new ColorPickerViewModel(true)
            {
                SelectedColour = LineColor,
                OnOk = sender =>
                {
                    LineColor = sender.SelectedColour;
                    sender.Close();
                },
                OnCancel = sender =>
                {
                    sender.Close();
                },
                OnCloseRequest = sender =>
                {
                    sender.Close();
                }
            }.Show(MainViewModel.Instance.Dialogs);
        }
        #endregion

        #region Properties
        /// <summary>
        /// The trace number, the Lines value as an int.
        /// </summary>
        public int PlotNumber
        {
            get { return (int)line; }
        }

        public string Name
        {
            get { return line.ToString(); }
        }

        public Color LineColor
        {
            get { return lineColor; }
            set
            {
                lineColor = value;
                RaisePropertyChanged("LineColor");
            }
        }

        public GraphSelection PlotSelection
        {
            get { return plotSelection; }
            set
            {
                if (plotSelection != value)
                {
                    plotSelection = value;
                    RaisePropertyChanged("PlotSelection");
                }
            }
        }

        public ObservableCollection<string> InstrumentNames { get; private set; }

        public ObservableCollection<int> ChannelNumbers { get; private set; }

        /// <summary>
        /// Changing the instrument rebuilds the channel list. A channel index beyond the new list
        /// falls back to the first channel.
        /// </summary>
        public int SelectedInst
        {
            get { return selectedInst; }
            set
            {
                if (selectedInst != value)
                {
                    selectedInst = value;
                    UpdateChannels();
                    RaisePropertyChanged("SelectedInst");
                    RaisePropertyChanged("MeasurementNames");
                    RaisePropertyChanged("LegendText");
                }
            }
        }

        public int SelectedChannel
        {
            get { return selectedChannel; }
            set
            {
                if (selectedChannel != value)
                {
                    selectedChannel = value;
                    RaisePropertyChanged("SelectedChannel");
                    RaisePropertyChanged("MeasurementNames");
                    RaisePropertyChanged("LegendText");
                }
            }
        }

        public int SelectedMeasurement
        {
            get { return selectedMeasurement; }
            set
            {
                if (selectedMeasurement != value)
                {
                    selectedMeasurement = value;
                    RaisePropertyChanged("SelectedMeasurement");
                    RaisePropertyChanged("LegendText");
                }
            }
        }

        /// <summary>
        /// The units of the primary and secondary readings of the selected channel, the names the
        /// graph axes are labelled with. Both are empty while no valid channel is selected.
        /// </summary>
        public IList<string> MeasurementNames
        {
            get
            {
                if (selectedInst >= 0 && selectedInst < instruments.Count &&
                    selectedChannel >= 0 && selectedChannel < instruments[selectedInst].Channels.Count)
                {
                    InstrumentBase instrumentBase = instruments[selectedInst];
                    return new List<string>
                    {
                        instrumentBase.GetPrimaryUnits(selectedChannel + 1, false),
                        instrumentBase.GetSecondaryUnits(selectedChannel + 1, false)
                    };
                }
                return new List<string> { "", "" };
            }
        }

        /// <summary>
        /// The trace's legend and tracker title: instrument name, channel and units.
        /// </summary>
        public string LegendText
        {
            get
            {
                string instName = selectedInst >= 0 && selectedInst < InstrumentNames.Count ? InstrumentNames[selectedInst] : "";
                string units = selectedMeasurement >= 0 && selectedMeasurement < MeasurementNames.Count ? MeasurementNames[selectedMeasurement] : "";
                return $"{instName}: CH{selectedChannel + 1}: {units}";
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Copies the instrument names again and refreshes the lists that depend on the connected
        /// instrument, after an instrument connects, disconnects, is renamed or reports new units.
        /// </summary>
        public void UpdateNames()
        {
            int originalInst = selectedInst;
            for (int i = 0; i < instruments.Count && i < InstrumentNames.Count; i++)
            {
                if (InstrumentNames[i] != instruments[i].Name)
                {
                    InstrumentNames[i] = instruments[i].Name;
                }
            }
            // Replacing the selected name makes a bound selector push -1 back, so the instrument
            // that was selected is put back.
            SelectedInst = originalInst;
            UpdateChannels();
            RaisePropertyChanged("MeasurementNames");
            RaisePropertyChanged("LegendText");
        }
        #endregion

        #region Private Methods
        private void UpdateChannels()
        {
            if (selectedInst < 0 || selectedInst >= instruments.Count)
            {
                return;
            }
            int originalChannel = selectedChannel;
            if (ChannelNumbers.Count != instruments[selectedInst].Channels.Count)
            {
                ChannelNumbers.Clear();
                foreach (Channel channel in instruments[selectedInst].Channels)
                {
                    ChannelNumbers.Add(channel.Number);
                }
            }
            if (originalChannel < 0 || originalChannel >= ChannelNumbers.Count)
            {
                SelectedChannel = 0;
            }
            else if (selectedChannel != originalChannel)
            {
                // Clearing the list can make a bound selector push -1 back, so the index that
                // was selected is put back.
                SelectedChannel = originalChannel;
            }
        }
        #endregion
    }
}
