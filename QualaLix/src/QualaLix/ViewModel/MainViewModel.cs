using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MvvmDialogs.ViewModels;
using MvvmHelper;
using QualaLix.Model;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// The main window's view model and the hub the dialogs report to. It creates the parts the
    /// window shows: one instrument holder per instrument slot, the event log, the sequence panes
    /// with their run controls, and the two logging graphs with their traces. It also carries out
    /// the sequence actions that an instrument leaves to its observer.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        #region Private Members
        private static MainViewModel instance;
        private readonly TopLevelModel mainModel;
        private readonly DispatcherTimer timer;
        /// <summary>
        /// The last ESR message copied to the event log from each slot, by reference.
        /// </summary>
        private readonly string[] lastEventMessages;
        private readonly Dictionary<Lines, List<TimePlotItem>> linesData;
        private readonly List<TimePlotItem> timeData;
        private readonly ObservableCollection<string> graph1Units;
        private readonly ObservableCollection<string> graph2Units;
        private readonly List<InstrumentBase> runningInstruments = new List<InstrumentBase>();
        private bool isSequenceRunning;
        private bool isSequencePaused;
        private bool stopAtEnd;
        private bool rebuildingGraphs;
        private bool traceHidden;
        private SequenceStepType selectedStepType;
        private SequenceViewModel selectedSequence;
        #endregion

        #region Constructors
        /// <summary>
        /// The single instance, created on first use. The main window reads it first, on the UI
        /// thread.
        /// </summary>
        public static MainViewModel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MainViewModel(TopLevelModel.Instance);
                }
                return instance;
            }
        }

        private MainViewModel(TopLevelModel pMainModel)
        {
            mainModel = pMainModel;
            Dialogs = new ObservableCollection<IDialogViewModel>();

            // One holder and one run tick box per instrument slot.
            InstrumentHolders = new ObservableCollection<InstrumentHolderViewModel>();
            SequenceInstruments = new ObservableCollection<InstrumentSelection>();
            foreach (InstrumentBase instrumentBase in mainModel.InstrumentsBase)
            {
                InstrumentHolderViewModel holder = new InstrumentHolderViewModel(instrumentBase);
                InstrumentHolders.Add(holder);
                SequenceInstruments.Add(new InstrumentSelection(holder));
                instrumentBase.PropertyChanged += InstrumentBase_PropertyChanged;
            }
            EventLog = new ObservableCollection<EventLogEntry>();
            lastEventMessages = new string[mainModel.InstrumentsBase.Count];

            // One sequence pane per instrument slot. Each model is registered with the top-level
            // model, which the panes check so that two panes never drive the same channel.
            Sequences = new ObservableCollection<SequenceViewModel>();
            for (int i = 0; i < mainModel.InstrumentsBase.Count; i++)
            {
                SequenceModel sequenceModel = new SequenceModel(mainModel);
                mainModel.SequenceModels.Add(sequenceModel);
                SequenceViewModel sequence = new SequenceViewModel(mainModel, sequenceModel);
                sequence.PropertyChanged += Sequence_PropertyChanged;
                Sequences.Add(sequence);
            }
            selectedSequence = Sequences.FirstOrDefault();

            // One trace and one data list per line; both graphs share them and each shows the
            // traces whose PlotSelection names it.
            Traces = new ObservableCollection<ChannelPickerModel>();
            linesData = new Dictionary<Lines, List<TimePlotItem>>();
            foreach (Lines line in Enum.GetValues(typeof(Lines)))
            {
                linesData.Add(line, new List<TimePlotItem>());
                ChannelPickerModel trace = new ChannelPickerModel(line, mainModel.InstrumentsBase);
                trace.PropertyChanged += Trace_PropertyChanged;
                Traces.Add(trace);
            }
            timeData = new List<TimePlotItem>();
            graph1Units = new ObservableCollection<string>();
            graph2Units = new ObservableCollection<string>();
            Graph1 = new GraphViewModel(GraphSelection.Graph1, linesData, Traces, timeData, Dialogs, graph1Units);
            Graph2 = new GraphViewModel(GraphSelection.Graph2, linesData, Traces, timeData, Dialogs, graph2Units);
            RebuildGraphs();

            // Once a second the event log picks up new messages and finished sequences are
            // stopped.
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += Timer_Tick;
            timer.Start();
        }
        #endregion

        #region Commands
        /// <summary>
        /// Disconnects every instrument, whose poll threads would otherwise keep the process
        /// alive, and ends the program.
        /// </summary>
        public ICommand CloseHandler
        {
            get { return new RelayCommand(CloseHandlerExecute); }
        }
        /// <summary>
        /// Scans the serial ports again, showing the ports found.
        /// </summary>
        public ICommand ScanPorts
        {
            get { return new RelayCommand(ScanPortsExecute); }
        }
        /// <summary>
        /// Adds an Ethernet instrument to the port list.
        /// </summary>
        public ICommand AddNetworkInstrument
        {
            get { return new RelayCommand(AddNetworkInstrumentExecute); }
        }
        public ICommand About
        {
            get { return new RelayCommand(AboutExecute); }
        }
        /// <summary>
        /// Opens the dialog of the chosen step type to add a step to the selected sequence pane.
        /// </summary>
        public ICommand AddStep
        {
            get { return new RelayCommand(AddStepExecute, CanAddStepExecute); }
        }
        public ICommand RunSequences
        {
            get { return new RelayCommand(RunSequencesExecute, CanRunSequencesExecute); }
        }
        /// <summary>
        /// Pauses the running sequences, or resumes them when they are paused.
        /// </summary>
        public ICommand PauseSequences
        {
            get { return new RelayCommand(PauseSequencesExecute, CanPauseSequencesExecute); }
        }
        public ICommand StopSequences
        {
            get { return new RelayCommand(StopSequencesExecute, CanStopSequencesExecute); }
        }

        private void CloseHandlerExecute()
        {
            timer.Stop();
            foreach (InstrumentBase instrumentBase in mainModel.InstrumentsBase)
            {
                instrumentBase.Disconnect();
            }
            Application.Current.Shutdown();
        }

        private void ScanPortsExecute()
        {
            new ConnectedInstrumentsViewModel(true)
            {
                OnCloseRequest = sender =>
                {
                    sender.Close();
                }
            }.Show(Dialogs);
        }

        private void AddNetworkInstrumentExecute()
        {
            new ConfigureConnectionViewModel(true)
            {
                OnCloseRequest = sender =>
                {
                    sender.Close();
                }
            }.Show(Dialogs);
        }

        private void AboutExecute()
        {
            AboutBoxViewModel.NewAboutBox(this);
        }

        /// <summary>
        /// Append and Insert both add the step through the pane's sequence model; Insert has
        /// already marked the step with InsertStep.
        /// </summary>
        private void AddStepExecute()
        {
            SequenceViewModel pane = SelectedSequence;
            int stepCount = pane.Steps.Count;
            bool isEvent = pane.SelectedParameter == SequenceParameterType.EventPrimary || pane.SelectedParameter == SequenceParameterType.EventSecondary;
            StepViewModelBase dialog = null;
            switch (SelectedStepType)
            {
                case SequenceStepType.Step:
                    StepSettingViewModel step = new StepSettingViewModel(stepCount, true) { Name = "Step" };
                    step.OnAppend = step.OnInsert = sender => AddSequenceStep(pane, sender, sender.StepParams);
                    dialog = step;
                    break;
                case SequenceStepType.Sine:
                    SineSettingViewModel sine = new SineSettingViewModel(stepCount, true) { Name = "Step" };
                    sine.OnAppend = sine.OnInsert = sender => AddSequenceStep(pane, sender, sender.StepParams);
                    dialog = sine;
                    break;
                case SequenceStepType.Ramp:
                    RampSettingViewModel ramp = new RampSettingViewModel(stepCount, true) { Name = "Step" };
                    ramp.OnAppend = ramp.OnInsert = sender => AddSequenceStep(pane, sender, sender.StepParams);
                    dialog = ramp;
                    break;
                case SequenceStepType.Saw:
                    SawSettingViewModel saw = new SawSettingViewModel(stepCount, true) { Name = "Step" };
                    saw.OnAppend = saw.OnInsert = sender => AddSequenceStep(pane, sender, sender.StepParams);
                    dialog = saw;
                    break;
                case SequenceStepType.Square:
                    SquareSettingViewModel square = new SquareSettingViewModel(stepCount, true) { Name = "Step" };
                    square.OnAppend = square.OnInsert = sender => AddSequenceStep(pane, sender, sender.StepParams);
                    dialog = square;
                    break;
            }
            if (dialog != null)
            {
                dialog.OnCloseRequest = sender => sender.Close();
                dialog.IsEvent = isEvent;
                dialog.Show(Dialogs);
            }
        }

        /// <summary>
        /// A step can be added once the selected pane has an instrument and a channel.
        /// </summary>
        private bool CanAddStepExecute()
        {
            return SelectedSequence != null && SelectedSequence.Steps != null;
        }

        /// <summary>
        /// Prepares and then starts the sequences of every ticked, connected instrument, so that
        /// they all start together.
        /// </summary>
        private void RunSequencesExecute()
        {
            runningInstruments.Clear();
            for (int i = 0; i < SequenceInstruments.Count; i++)
            {
                if (SequenceInstruments[i].IsChecked && mainModel.InstrumentsBase[i].Connected)
                {
                    runningInstruments.Add(mainModel.InstrumentsBase[i]);
                }
            }
            foreach (InstrumentBase instrumentBase in runningInstruments)
            {
                instrumentBase.PrepareSequence();
            }
            foreach (InstrumentBase instrumentBase in runningInstruments)
            {
                instrumentBase.StartSequence();
            }
            IsSequenceRunning = true;
            IsSequencePaused = false;
        }

        private bool CanRunSequencesExecute()
        {
            if (IsSequenceRunning)
            {
                return false;
            }
            for (int i = 0; i < SequenceInstruments.Count; i++)
            {
                if (SequenceInstruments[i].IsChecked && mainModel.InstrumentsBase[i].Connected)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// StartSequence on a paused instrument resumes it where it was paused.
        /// </summary>
        private void PauseSequencesExecute()
        {
            foreach (InstrumentBase instrumentBase in runningInstruments)
            {
                if (IsSequencePaused)
                    instrumentBase.StartSequence();
                else
                    instrumentBase.PauseSequence();
            }
            IsSequencePaused = !IsSequencePaused;
        }

        private bool CanPauseSequencesExecute()
        {
            return IsSequenceRunning;
        }

        private void StopSequencesExecute()
        {
            foreach (InstrumentBase instrumentBase in runningInstruments)
            {
                instrumentBase.StopSequence();
            }
            runningInstruments.Clear();
            IsSequenceRunning = false;
            IsSequencePaused = false;
            CommandManager.InvalidateRequerySuggested();
        }

        private bool CanStopSequencesExecute()
        {
            return IsSequenceRunning;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Adding a dialog view model to this collection shows it.
        /// </summary>
        public ObservableCollection<IDialogViewModel> Dialogs { get; private set; }

        /// <summary>
        /// The desktop platform the program runs on, for the About box.
        /// </summary>
        public string Platform
        {
            get { return RuntimeInformation.ProcessArchitecture.ToString(); }
        }

        /// <summary>
        /// One holder per instrument slot, for the main window's instrument list.
        /// </summary>
        public ObservableCollection<InstrumentHolderViewModel> InstrumentHolders { get; private set; }

        /// <summary>
        /// The instruments' event (ESR) messages, oldest first.
        /// </summary>
        public ObservableCollection<EventLogEntry> EventLog { get; private set; }

        public ObservableCollection<SequenceViewModel> Sequences { get; private set; }

        /// <summary>
        /// The sequence pane that Add Step adds to.
        /// </summary>
        public SequenceViewModel SelectedSequence
        {
            get { return selectedSequence; }
            set
            {
                selectedSequence = value;
                RaisePropertyChanged("SelectedSequence");
            }
        }

        public IEnumerable<SequenceStepType> StepTypes
        {
            get { return Enum.GetValues(typeof(SequenceStepType)).Cast<SequenceStepType>(); }
        }

        public SequenceStepType SelectedStepType
        {
            get { return selectedStepType; }
            set
            {
                selectedStepType = value;
                RaisePropertyChanged("SelectedStepType");
            }
        }

        /// <summary>
        /// One tick box per instrument slot: the instruments whose sequences Run starts.
        /// </summary>
        public ObservableCollection<InstrumentSelection> SequenceInstruments { get; private set; }

        /// <summary>
        /// When set, running sequences are stopped once every one of them has finished.
        /// </summary>
        public bool StopAtEnd
        {
            get { return stopAtEnd; }
            set
            {
                stopAtEnd = value;
                RaisePropertyChanged("StopAtEnd");
            }
        }

        public bool IsSequenceRunning
        {
            get { return isSequenceRunning; }
            private set
            {
                isSequenceRunning = value;
                RaisePropertyChanged("IsSequenceRunning");
            }
        }

        public bool IsSequencePaused
        {
            get { return isSequencePaused; }
            private set
            {
                isSequencePaused = value;
                RaisePropertyChanged("IsSequencePaused");
            }
        }

        public GraphViewModel Graph1 { get; private set; }

        public GraphViewModel Graph2 { get; private set; }

        /// <summary>
        /// The traces of both graphs: each picks an instrument, channel, measurement, graph and
        /// colour.
        /// </summary>
        public ObservableCollection<ChannelPickerModel> Traces { get; private set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Runs the serial port scan. Called on a worker thread by PortCheckerViewModel and
        /// ConnectedInstrumentsViewModel; the model raises FlagPortsUpdated when it ends.
        /// </summary>
        public void CheckPortsOnStartUp()
        {
            mainModel.CheckPorts();
        }

        /// <summary>
        /// Shows the start-up port scan. The main window calls this once it has loaded.
        /// </summary>
        public void ShowPortChecker()
        {
            new PortCheckerViewModel(true)
            {
                OnCloseRequest = sender =>
                {
                    sender.Close();
                }
            }.Show(Dialogs);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Raised on the instrument's poll thread. Work on the view models' collections is passed
        /// to the UI thread; the sequence actions run on the poll thread, at once.
        /// </summary>
        private void InstrumentBase_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            InstrumentBase instrumentBase = (InstrumentBase)sender;
            switch (e.PropertyName)
            {
                case "Tick":
                    RunOnUIThread(() => LogReadings(instrumentBase));
                    break;
                case "Name":
                case "Connected":
                case "UpdateUnits":
                    RunOnUIThread(UpdateNames);
                    break;
                case "SequenceTurnOffAll":
                    TurnOffAll();
                    break;
                case "SequenceStopAll":
                    RunOnUIThread(StopSequencesExecute);
                    break;
                case "SequenceJumpAllChannels":
                    JumpAllChannels(instrumentBase.SequenceJumpAllSequencesTime);
                    break;
            }
        }

        /// <summary>
        /// A pane raises SelectMe whenever the user works in it, and it becomes the selected pane.
        /// </summary>
        private void Sequence_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectMe")
            {
                SelectedSequence = (SequenceViewModel)sender;
            }
        }

        /// <summary>
        /// A colour change recolours the trace. Any other change of what the trace shows clears
        /// its data and rebuilds both graphs.
        /// </summary>
        private void Trace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ChannelPickerModel trace = (ChannelPickerModel)sender;
            switch (e.PropertyName)
            {
                case "LineColor":
                    Graph1.UpdateLineColor((Lines)trace.PlotNumber, trace.LineColor);
                    Graph2.UpdateLineColor((Lines)trace.PlotNumber, trace.LineColor);
                    break;
                case "PlotSelection":
                case "SelectedInst":
                case "SelectedChannel":
                case "SelectedMeasurement":
                    if (rebuildingGraphs)
                    {
                        // A graph with both axes taken hides the trace while it rebuilds.
                        traceHidden = true;
                        break;
                    }
                    linesData[(Lines)trace.PlotNumber].Clear();
                    RebuildGraphs();
                    break;
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            UpdateEventLog();
            if (IsSequenceRunning && !IsSequencePaused && StopAtEnd &&
                runningInstruments.All(p => p.Channels.All(c => p.HasSequenceFinished(c))))
            {
                StopSequencesExecute();
            }
        }
        #endregion

        #region Private Methods
        private static void RunOnUIThread(Action action)
        {
            Application.Current?.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Copies the messages added to each instrument's ESR log since the last call. The log
        /// drops its oldest messages past its limit, so the place reached is kept as the last
        /// message itself (each is a string of its own) rather than as a count.
        /// </summary>
        private void UpdateEventLog()
        {
            for (int i = 0; i < mainModel.InstrumentsBase.Count; i++)
            {
                InstrumentBase instrumentBase = mainModel.InstrumentsBase[i];
                List<string> messages = instrumentBase.MessagesESR.ToList();
                int start = messages.FindLastIndex(p => ReferenceEquals(p, lastEventMessages[i])) + 1;
                for (int m = start; m < messages.Count; m++)
                {
                    EventLog.Add(new EventLogEntry { Time = DateTime.Now, Instrument = instrumentBase.Name, Message = messages[m] });
                }
                if (messages.Count > 0)
                {
                    lastEventMessages[i] = messages[messages.Count - 1];
                }
            }
        }

        /// <summary>
        /// Adds one point to every shown trace of the instrument that has just been polled, then
        /// refreshes both graphs. All traces logged in one poll share the time and point number.
        /// Elapsed time is counted from the first point, on the date of the first point, as the
        /// graph's elapsed-time axis expects.
        /// </summary>
        private void LogReadings(InstrumentBase instrumentBase)
        {
            int instIndex = mainModel.InstrumentsBase.IndexOf(instrumentBase);
            TimePlotItem timeItem = null;
            foreach (ChannelPickerModel trace in Traces)
            {
                if (trace.PlotSelection == GraphSelection.Hide || trace.SelectedInst != instIndex ||
                    trace.SelectedChannel < 0 || trace.SelectedChannel >= instrumentBase.Channels.Count)
                {
                    continue;
                }
                if (timeItem == null)
                {
                    DateTime now = DateTime.Now;
                    if (timeData.Count == 0)
                    {
                        Graph1.StartTime = now;
                        Graph2.StartTime = now;
                    }
                    timeItem = new TimePlotItem { Time = now, ElapsedTime = Graph1.StartTime.Date + (now - Graph1.StartTime), Point = timeData.Count + 1 };
                    timeData.Add(timeItem);
                }
                Channel channel = instrumentBase.Channels[trace.SelectedChannel];
                linesData[(Lines)trace.PlotNumber].Add(new TimePlotItem
                {
                    Time = timeItem.Time,
                    ElapsedTime = timeItem.ElapsedTime,
                    Point = timeItem.Point,
                    Y = trace.SelectedMeasurement == 0 ? channel.PrimaryValue : channel.SecondaryValue
                });
            }
            if (timeItem != null)
            {
                foreach (GraphViewModel graph in new[] { Graph1, Graph2 })
                {
                    graph.NextPointNumber = timeData.Count + 1;
                    graph.RefreshData();
                    graph.KickThePlot();
                }
            }
        }

        /// <summary>
        /// After an instrument connects, disconnects, is renamed or reports new units, the names
        /// in the traces and the sequence panes are refreshed and the graphs rebuilt with the
        /// current units.
        /// </summary>
        private void UpdateNames()
        {
            foreach (ChannelPickerModel trace in Traces)
            {
                trace.UpdateNames();
            }
            foreach (SequenceViewModel sequence in Sequences)
            {
                sequence.UpdateInstrumentNames();
            }
            RebuildGraphs();
        }

        /// <summary>
        /// Each graph is given the units of the traces it shows, keeps the axis units still in
        /// use, and rebuilds its series. A trace hidden during a rebuild because no axis was free
        /// is dropped by one more rebuild.
        /// </summary>
        private void RebuildGraphs()
        {
            rebuildingGraphs = true;
            traceHidden = false;
            RebuildGraph(Graph1, graph1Units, GraphSelection.Graph1);
            RebuildGraph(Graph2, graph2Units, GraphSelection.Graph2);
            if (traceHidden)
            {
                RebuildGraph(Graph1, graph1Units, GraphSelection.Graph1);
                RebuildGraph(Graph2, graph2Units, GraphSelection.Graph2);
            }
            rebuildingGraphs = false;
        }

        private void RebuildGraph(GraphViewModel graph, ObservableCollection<string> units, GraphSelection graphSelection)
        {
            units.Clear();
            foreach (ChannelPickerModel trace in Traces)
            {
                if (trace.PlotSelection == graphSelection)
                {
                    string unit = trace.MeasurementNames[trace.SelectedMeasurement];
                    if (!units.Contains(unit))
                    {
                        units.Add(unit);
                    }
                }
                graph.UpdateLegendText((Lines)trace.PlotNumber, trace.LegendText);
            }
            graph.UpdateAvailableUnits();
            graph.ReBuildGraph();
        }

        /// <summary>
        /// Switches off every channel of every connected instrument. Runs on the poll thread of
        /// the instrument whose event asked for it.
        /// </summary>
        private void TurnOffAll()
        {
            foreach (InstrumentBase instrumentBase in mainModel.InstrumentsBase)
            {
                if (instrumentBase.Connected)
                {
                    foreach (Channel channel in instrumentBase.Channels)
                    {
                        instrumentBase.SetChannelIsOn(channel.Number, false);
                    }
                }
            }
        }

        /// <summary>
        /// Moves every running sequence to the time the jump asked for: each channel's start time
        /// becomes that time, and its step positions go back to the start, so the next poll
        /// passes over the events already due and sends again the cues due by then, ending on
        /// the set points in force at the jump target. Runs on the poll thread of the instrument
        /// whose event asked for it.
        /// </summary>
        private void JumpAllChannels(DateTime sequenceStartTime)
        {
            foreach (InstrumentBase instrumentBase in runningInstruments.ToArray())
            {
                foreach (Channel channel in instrumentBase.Channels)
                {
                    channel.CurrentPrimaryEventStep = 0;
                    channel.CurrentSecondaryEventStep = 0;
                    channel.CurrentSequenceStep = 0;
                    channel.SequenceStartTime = sequenceStartTime;
                }
            }
        }

        private void AddSequenceStep(SequenceViewModel pane, StepViewModelBase dialog, StepBase step)
        {
            pane.Sequence.AddStep(step);
            // The pane reads its selection from the model, which now points at the new step.
            pane.SelectedStep = pane.Sequence.SelectedStep;
            dialog.Close();
        }
        #endregion
    }
}
