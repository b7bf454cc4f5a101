/*
 * Lets the user edit one sequence. It keeps track of the instrument, channel and parameter the
 * sequence uses, shows that target's step list and selected step to the view, and draws the
 * channel's step lists as OxyPlot series. Changes to the selection go through the SelectedInst and
 * SelectedChannel setters, which copy the choice into the SequenceModel, move the PropertyChanged
 * and CollectionChanged handlers from the old step list to the new one, and redraw. Events from
 * the shared TopLevelModel, its instruments and the watched steps all lead to UpdateGraph.
 * UpdateGraph rebuilds the series and annotations, highlights the selected step again and rescales
 * the axes. The commands open dialogs and then call the selected instrument to edit, delete, load
 * or save steps.
 */
using MvvmHelper;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows.Input;
using QualaLix.Model;
using System.Windows;
using System.Windows.Threading;
using Instrument;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// The TopLevelModel is shared with other sequence view models. SelectedChannel reads their
    /// SequenceModels so it can refuse a channel that another sequence already holds on the same
    /// instrument.
    /// </summary>
    public class SequenceViewModel : ObservableObject
    {
        /// <summary>
        /// Marks the one rectangle annotation that HighlightStep owns, so it can find and remove
        /// its previous rectangle. The event annotations carry AnnotationTag objects rather than
        /// this string, so they are never mistaken for it.
        /// </summary>
        static private readonly string highLightTag = "StepHighlight";
        /// <summary>
        /// Supplies the instruments, their step lists and the list of all sequence models. The
        /// constructor subscribes to its PropertyChanged.
        /// </summary>
        TopLevelModel mainModel;

        /// <summary>
        /// Text for the delete command's tooltip. CanDeleteStepExecute rebuilds it every time it
        /// runs.
        /// </summary>
        private string deleteStepToolTip;

        /// <summary>
        /// Binds the sequence to the TopLevelModel.Instance singleton.
        /// </summary>
        public SequenceViewModel(SequenceModel sequence)
            : this(TopLevelModel.Instance, sequence)
        {

        }

        /// <summary>
        /// The order of these steps matters. The plot model must exist before MainGraphInitialize
        /// adds axes and series to it, and linesDictionary must exist before it is filled with one
        /// series per parameter type. The first UpdateGraph runs with selectedInst still -1, so it
        /// draws no series.
        /// </summary>
        public SequenceViewModel(TopLevelModel pMainModel, SequenceModel sequence)
        {

            this.sequence = sequence;
            mainModel = pMainModel;

            VmPlotModel = new PlotModel
            {
                Title = "Sequence",
            };

            VmPlotModel.TextColor = OxyColors.White;
            // One LineSeries per parameter type. The same series objects are reused by every
            // redraw: their points are cleared and refilled, not replaced.
            linesDictionary = new Dictionary<SequenceParameterType, LineSeries> { };

            MainGraphInitialize();

            
            // Filled with one empty placeholder per instrument, so that UpdateInstrumentNames can
            // overwrite entries by index instead of appending them.
            InstrumentNames = new ObservableCollection<string>();
            ChannelNumbers = new ObservableCollection<int>();

            foreach (InstrumentBase instrumentBase in mainModel.InstrumentsBase)
            {
                InstrumentNames.Add("");
                
            }

            // Fills the placeholders, so position i holds the name of InstrumentsBase[i] from the
            // start.
            UpdateInstrumentNames();

            // FlagPortsUpdated and NewStepFlag from the top-level model arrive here. The next line
            // also routes the collection's own property changes, such as Count, into
            // Instruments_Changed.
            mainModel.PropertyChanged += MainModel_PropertyChanged;
            ((INotifyPropertyChanged)InstrumentsBase).PropertyChanged += Instruments_Changed;
            // Subscribes each existing instrument once. Instruments added later are covered by the
            // CollectionChanged handler below.
            UpdateInstrumentHandlers();

            // Keeps per-instrument subscriptions matched to additions and removals in the
            // collection.
            InstrumentsBase.CollectionChanged += InstrumentsBase_CollectionChanged;

        }

        /// <summary>
        /// Only UpdateUnits does any work: it refreshes the unit names for the current channel.
        /// Tick, UpdateSelected and Name are ignored, as are the collection's own property names,
        /// which fall through the switch.
        /// </summary>
        private void Instruments_Changed(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Tick":
                case "UpdateSelected":
                    break;
                case "UpdateUnits":
                    UpdateMeasurementType();
                    break;
                case "Name":
                    break;
                    
            }
            
        }

        /// <summary>
        /// Attaches to instruments added to the collection and detaches from removed ones. On a
        /// Reset, such as Clear, both lists are null and nothing is detached.
        /// </summary>
        private void InstrumentsBase_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (Object item in e.NewItems)
                    ((InstrumentBase)item).PropertyChanged += Instruments_Changed;

            if (e.OldItems != null)
                foreach (Object item in e.OldItems)
                    ((InstrumentBase)item).PropertyChanged -= Instruments_Changed;
        }

        /// <summary>
        /// Attached both to the current step list and to each step in it. Only a change named Count
        /// leads to a redraw, so a list gaining or losing a step redraws, while other property
        /// names are ignored.
        /// </summary>
        void Steps_Changed(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Count")
                UpdateGraph();
        }

        /// <summary>
        /// Attaches Steps_Changed to each step added to the watched list and detaches it from each
        /// removed step, so every live step reports to the view model.
        /// </summary>
        void Steps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (Object item in e.NewItems)
                    ((StepBase)item).PropertyChanged += Steps_Changed;

            if (e.OldItems != null)
                foreach (Object item in e.OldItems)
                    ((StepBase)item).PropertyChanged -= Steps_Changed;
        }


        /// <summary>
        /// FlagPortsUpdated refreshes the instrument names. NewStepFlag means the step data changed
        /// inside the model, so the graph is redrawn and every property that depends on the steps
        /// is announced again.
        /// </summary>
        private void MainModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "FlagPortsUpdated":
                    UpdateInstrumentNames();
                    break;
                case "NewStepFlag":
                    UpdateGraph();
                    RaisePropertyChanged("Steps");
                    RaisePropertyChanged("SelectChannelEnabled");
                    RaisePropertyChanged("SelectedStep");
                    RaisePropertyChanged("ShowEventAction");
                    RaisePropertyChanged("EventSettingsVisible");
                    RaisePropertyChanged("EventActionPosition");
                    break;
            }

        }



        #region Commands

        /// <summary>
        /// These are expression-bodied properties, so each read builds a new RelayCommand around
        /// the same execute and can-execute methods.
        /// </summary>
        public ICommand DeleteStep => new RelayCommand(DeleteStepExecute, CanDeleteStepExecute);
        public ICommand SaveSequence => new RelayCommand(SaveSequenceExecute, CanSaveSequenceExecute);
        public ICommand EditSequenceStep => new RelayCommand(EditSequenceStepExecute, CanEditSequenceStepExecute);
        public ICommand OpenSequence => new RelayCommand(OpenSequenceExecute, CanOpenSequenceExecute);

        /// <summary>
        /// The graph commands always report that they can run. They act on VmPlotModel regardless
        /// of the selection.
        /// </summary>
        public ICommand ResetZoom => new RelayCommand(ResetZoomExecute, CanResetZoomExecute);
        public ICommand SaveGraphAs => new RelayCommand(SaveGraphAsExecute, CanSaveGraphAsExecute);
        public ICommand PrintGraph => new RelayCommand(PrintGraphExecute, CanPrintGraphExecute);

        #endregion

        #region Public attributes

        // Provides the model for ther graph display
        public PlotModel VmPlotModel { get; private set; }

        // Provides the controller to handle mouse and some touch events
        public PlotController Controller { get; private set; }
 
        #endregion

        #region attributes

        /// <summary>
        /// "-" means no unit is known yet. UpdateGraph and GetSeriesName test for it and fall back
        /// to "Primary" or "Secondary".
        /// </summary>
        private string primaryChannelName = "-";
        private string secondaryChannelName = "-";
        private string primaryEventName = "-";
        private string secondaryEventName = "-";
        /// <summary>
        /// -1 means nothing is selected. Both indexes are positions: selectedInst in
        /// InstrumentsBase, selectedChannel in that instrument's Channels.
        /// </summary>
        private int selectedInst = -1;
        private int selectedChannel = -1;

        #endregion


        #region Graph variables

        /// <summary>
        /// The axes are created in MainGraphInitialize with the keys yMain, ySecondary and
        /// xMainAxis. Series and annotations refer to those keys.
        /// </summary>
        private LinearAxis yMainAxis;
        private LinearAxis ySecondaryAxis;
        private LinearAxis xMainAxis;
        private LineSeries testSeries;
        /// <summary>
        /// Created once per SequenceParameterType value and never removed from the dictionary.
        /// UpdateGraph only decides which series are currently in the plot.
        /// </summary>
        private Dictionary<SequenceParameterType, LineSeries> linesDictionary;
        /// <summary>
        /// The persisted side of this view model. Selection, repeat count and selected step are
        /// written through to it.
        /// </summary>
        private SequenceModel sequence;


        #endregion


        #region Public Properties


        public bool SelectMe { get; }

        public SequenceModel Sequence
        {
            get { return this.sequence; }
        }

        /// <summary>
        /// Shortcut to the shared instrument collection. Every selectedInst index in this class is
        /// a position in this collection.
        /// </summary>
        ObservableCollection<InstrumentBase> InstrumentsBase => mainModel.InstrumentsBase;

             
        /// <summary>
        /// Pass-through to the SequenceModel. Each set raises the change even when the value is the
        /// same.
        /// </summary>
        public int RepeatCount
        {
            get
            {
                return sequence.RepeatCount;
            }
            set
            {
                sequence.RepeatCount = value;
                RaisePropertyChanged("RepeatCount");
                RaisePropertyChanged("SelectMe");
            }
        }
 
        private ObservableCollection<string> instrumentNames;
        private ObservableCollection<int> channelNumbers;


        /// <summary>
        /// Position i names InstrumentsBase[i], so an index the view selects in this list can be
        /// used directly as SelectedInst.
        /// </summary>
        public ObservableCollection<string> InstrumentNames 
        {
            get { return instrumentNames; }
            set { instrumentNames  = value; }
        }

        /// <summary>
        /// Holds the Number of each channel of the selected instrument, in channel order.
        /// UpdateChannels rebuilds it in place.
        /// </summary>
        public ObservableCollection<int> ChannelNumbers
        {
            get { return channelNumbers; }
            set { channelNumbers = value; }
        }



        /// <summary>
        /// Switching instrument moves the step-list handlers. They are detached from the old
        /// instrument's list before the field changes, the channel list is rebuilt, and they are
        /// attached to the new list. A redraw follows. Setting the same value does nothing.
        /// </summary>
        public int SelectedInst
        {
            get
            {
                return selectedInst;
            }
            set
            {
                if (selectedInst != value)
                {
                    // Incase nothing was selected last time the if is false
                    if (selectedInst >= 0)
                    {
                        // The bounds check protects GetSteps when the remembered channel index is
                        // past the old instrument's channel count.
                        if (selectedChannel >= 0 && 
                            selectedChannel < InstrumentsBase[selectedInst].Channels.Count)
                            ((INotifyPropertyChanged)InstrumentsBase[selectedInst].GetSteps(selectedChannel, sequenceParameter)).PropertyChanged -= Steps_Changed;

                        // I know we could optimise these to require less frequent updates...
                        if (Steps != null)
                            foreach (StepBase item in Steps)
                                item.PropertyChanged -= Steps_Changed;

                        // Steps still resolves against the old selectedInst in this block, because
                        // the field changes only further down.
                        if (selectedChannel >= 0 &&
                            selectedChannel < InstrumentsBase[selectedInst].Channels.Count)
                            InstrumentsBase[selectedInst].GetSteps(selectedChannel, sequenceParameter).CollectionChanged -= Steps_CollectionChanged;
                    }

                    // Written to the model first and then to the field. UpdateChannels below reads
                    // the field through SelectedInst.
                    sequence.SelectedInst = value;
                    selectedInst = value;

                    // Clearing the instrument also clears the channel through its setter, which
                    // handles its own detaching.
                    if (selectedInst == -1)
                        SelectedChannel = -1;

                    // May set SelectedChannel to 0 if the old channel index does not exist on the
                    // new instrument. That setter attaches handlers to the new list itself.
                    UpdateChannels();

                    // Runs only when both indexes are valid for the new instrument. Otherwise the
                    // view gets notifications but no handlers are attached.
                    if (selectedInst >= 0 && 
                        selectedChannel >= 0 && 
                        selectedChannel < InstrumentsBase[selectedInst].Channels.Count)
                    { 
                        // Removed first, as UpdateChannels may already have attached them through
                        // SelectedChannel.
                        ((INotifyPropertyChanged)InstrumentsBase[selectedInst].GetSteps(selectedChannel, sequenceParameter)).PropertyChanged -= Steps_Changed;
                        ((INotifyPropertyChanged)InstrumentsBase[selectedInst].GetSteps(selectedChannel, sequenceParameter)).PropertyChanged += Steps_Changed;

                        // Re-subscribes each step of the new list. The detach-then-attach inside
                        // UpdateStepHandlers leaves one subscription per step even if the setter
                        // above already added one.
                        UpdateStepHandlers();

                        // Same remove-then-add pattern as the PropertyChanged pair above, so the
                        // list's CollectionChanged ends with a single handler.
                        InstrumentsBase[selectedInst].GetSteps(selectedChannel, sequenceParameter).CollectionChanged -= Steps_CollectionChanged;
                        InstrumentsBase[selectedInst].GetSteps(selectedChannel, sequenceParameter).CollectionChanged += Steps_CollectionChanged;
                    }


                    // Every property that depends on the instrument is raised, because the view
                    // reads them through the new index.
                    RaisePropertyChanged("SelectedInst");
                    RaisePropertyChanged("SelectChannelEnabled");

                    RaisePropertyChanged("Steps");

                    RaisePropertyChanged("PrimaryChannelName");
                    RaisePropertyChanged("SecondaryChannelName");
                    RaisePropertyChanged("PrimaryChannelVisible");
                    RaisePropertyChanged("SecondaryChannelVisible");
                    RaisePropertyChanged("PrimaryEventName");
                    RaisePropertyChanged("SecondaryEventName");

                    // Redraws after all notifications, so the axis titles read the unit names
                    // UpdateChannels has just set.
                    UpdateGraph();
                    RaisePropertyChanged("SelectMe");

                }
            
            }
        }

        /// <summary>
        /// A channel already held by another sequence on the same instrument is refused. The value
        /// is first accepted and then reverted. An accepted channel moves the handlers from the old
        /// channel's list to the new one, updates the units and redraws.
        /// </summary>
        public int SelectedChannel
        {
            get
            {
                return selectedChannel;
            }
            set
            {
                if (selectedChannel != value)
                {
                    bool replace = false;
                    int oldValue = selectedChannel;

                    // If the selected channel is already used by another active sequence
                    // Ignore it.
                    foreach(var otherSequence in mainModel.SequenceModels)
                    {
                        // A conflict is another sequence with the same instrument and the
                        // requested channel but a different SequenceID. The current sequence never
                        // conflicts with itself.
                        if(otherSequence.SelectedInst == selectedInst && 
                            otherSequence.SelectedChannel == value &&
                            otherSequence.SequenceID != this.sequence.SequenceID)
                        {
                            replace = true;
                        }
                    }

                    // Stored even when it is about to be refused, so the view's binding completes.
                    // The revert below then pushes the old value back.
                    sequence.SelectedChannel = value;
                    selectedChannel = value;

                    if (replace)
                    { 
                        if(Application.Current != null)
                        {
                            // The revert is queued at ContextIdle priority. It therefore runs
                            // after the current binding update has finished, and the raised
                            // SelectedChannel then makes the view read back the old channel.
                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                sequence.SelectedChannel = oldValue;
                                selectedChannel = oldValue;
                                RaisePropertyChanged("SelectedChannel");
                            }), DispatcherPriority.ContextIdle);
                        }
                        else
                        {
                            // When there is no WPF Application, the revert runs immediately.
                            sequence.SelectedChannel = oldValue;
                            selectedChannel = oldValue;
                            RaisePropertyChanged("SelectedChannel");
                        }

                        // Leaves early, so the handlers on the old channel's list stay attached
                        // and no redraw happens.
                        return;
                    }
                        
                    Sequence.SelectedChannel = value;
                    
                    // The previous channel's step list lets go of the handlers before they are
                    // attached to the new channel's list.
                    if (selectedInst >= 0 && oldValue >= 0 &&
                        oldValue < InstrumentsBase[selectedInst].Channels.Count)
                    {
                        ((INotifyPropertyChanged)InstrumentsBase[selectedInst].GetSteps(oldValue, sequenceParameter)).PropertyChanged -= Steps_Changed;
                        InstrumentsBase[selectedInst].GetSteps(oldValue, sequenceParameter).CollectionChanged -= Steps_CollectionChanged;
                    }
                    // Attaches handlers to the newly selected channel's list, including each step
                    // through UpdateStepHandlers.
                    if (selectedChannel >= 0 &&
                        selectedChannel < InstrumentsBase[selectedInst].Channels.Count)
                    { 
                        ((INotifyPropertyChanged)InstrumentsBase[selectedInst].GetSteps(selectedChannel, sequenceParameter)).PropertyChanged += Steps_Changed;

                        UpdateStepHandlers();

                        InstrumentsBase[selectedInst].GetSteps(selectedChannel, sequenceParameter).CollectionChanged += Steps_CollectionChanged;
                    }

                    // CanChangeInst depends on whether the new channel already has steps.
                    RaisePropertyChanged("SelectedChannel");
                    RaisePropertyChanged("CanChangeInst");                 
                    // Refreshes the unit names before UpdateGraph, which uses them for series and
                    // axis titles.
                    UpdateMeasurementType();
                    UpdateGraph();

                    RaisePropertyChanged("Steps");

                    RaisePropertyChanged("SelectMe");
                }
            }
        }

        /// <summary>
        /// Detaching before attaching means an instrument that was already subscribed once ends up
        /// with one subscription, not two.
        /// </summary>
        void UpdateInstrumentHandlers()
        {
            foreach(InstrumentBase instBase in InstrumentsBase)
            {
                instBase.PropertyChanged -= Instruments_Changed;
            }

            foreach (InstrumentBase instBase in InstrumentsBase)
            {
                instBase.PropertyChanged += Instruments_Changed;
            }

        }

        /// <summary>
        /// Does nothing when no instrument is selected. Otherwise each step of the current list
        /// ends with one Steps_Changed subscription, whatever it had before.
        /// </summary>
        void UpdateStepHandlers()
        {

            if (Steps == null) return;

            foreach (StepBase localStep in Steps)
            {
                localStep.PropertyChanged -= Steps_Changed;
            }

            foreach (StepBase localStep in Steps)
            {
                localStep.PropertyChanged += Steps_Changed;
            }

        }

        /// <summary>
        /// Copies the instrument names into the list that the view binds to, one entry per
        /// instrument by position: the constructor fills it with placeholders, and an instrument
        /// added since gets its entry here.
        /// </summary>
        public void UpdateInstrumentNames()
        {
            // This insures a reset of the channel name if the previous has the same name and index but diferent phisical instrument
            string oldName = "";
            // Remembers the name shown at the selected position, so a different instrument now
            // sitting at the same index can be detected below.
            if (selectedInst >= 0) oldName = InstrumentNames[selectedInst];

            // Overwrites changed entries and appends new ones. Entries past InstrumentsBase.Count
            // are kept, so the list only grows.
            for (int i = 0; i < InstrumentsBase.Count; i++)
            {
                var localInst = InstrumentsBase[i];
                if (i >= instrumentNames.Count)
                    instrumentNames.Add(localInst.Name);
                else if (instrumentNames[i] != localInst.Name)
                    instrumentNames[i] = localInst.Name;
            }
            // Raised explicitly as well, on top of the collection's own change events.
            RaisePropertyChanged("InstrumentNames");

            // For example, if index 1 showed "A" and now shows "B", a different instrument
            // occupies the selection, so its channel list is reloaded.
            if (selectedInst >= 0 && oldName != InstrumentNames[selectedInst])
                UpdateChannels();
        }


        /// <summary>
        /// Does nothing without a valid instrument. Otherwise it rebuilds ChannelNumbers from the
        /// instrument's channels and then refreshes the unit names.
        /// </summary>
        private void UpdateChannels()
        {
            if (SelectedInst < 0 || SelectedInst >= InstrumentsBase.Count) return;

            var originalChannel = selectedChannel;

            // Cleared and refilled rather than replaced, so the view keeps the same collection
            // object it bound to.
            channelNumbers.Clear();
            foreach (Channel chan in InstrumentsBase[SelectedInst].Channels)
                channelNumbers.Add(chan.Number);

            RaisePropertyChanged("ChannelNumbers");

            // If channel 3 was selected and the new instrument has two channels, 3 >= 2, so the
            // setter switches to channel 0 and rewires the handlers. A selection of -1 is left
            // unchanged.
            if (originalChannel >= channelNumbers.Count) SelectedChannel = 0;

            UpdateMeasurementType();

        }

        /// <summary>
        /// Reads the four unit strings for the selected channel and stores them in the name
        /// properties, which raise only on a real change. It does nothing unless both indexes are
        /// in range.
        /// </summary>
        public void UpdateMeasurementType()
        {
            if (SelectedInst < 0 || SelectedInst >= InstrumentsBase.Count) return;
            if (SelectedChannel < 0 || SelectedChannel >= InstrumentsBase[SelectedInst].Channels.Count) return;

            // The unit lookups are called with SelectedChannel + 1, while the selection itself is
            // zero-based. Each measurement call and its event partner differ only in the last
            // argument.
            var pMeasurementUnit = InstrumentsBase[SelectedInst].GetPrimaryUnits(SelectedChannel + 1, false, false);
            var sMeasurementUnit = InstrumentsBase[SelectedInst].GetSecondaryUnits(SelectedChannel + 1, false, false);
            var pEventUnit = InstrumentsBase[SelectedInst].GetPrimaryUnits(SelectedChannel + 1, false, true);
            var sEventUnit = InstrumentsBase[SelectedInst].GetSecondaryUnits(SelectedChannel + 1, false, true);

            PrimaryChannelName = pMeasurementUnit;
            SecondaryChannelName = sMeasurementUnit;
            // Prefixed so the event labels differ from the measurement labels. A unit "V" gives
            // "Event V".
            PrimaryEventName = "Event " + pEventUnit;
            SecondaryEventName = "Event " + sEventUnit;
        }

        /// <summary>
        /// False when no instrument is selected, and false for the QPM, PSWIN and TGIN instrument
        /// types. SecondaryChannelVisible below applies exactly the same test.
        /// </summary>
        public bool PrimaryChannelVisible
        {
            get
            {
                if (selectedInst < 0) return false;
                var insType = InstrumentsBase[selectedInst].Type;
                return insType != InstrumentType.QPM
                && insType != InstrumentType.PSWIN
                && insType != InstrumentType.TGIN;
            }
        }

        public bool SecondaryChannelVisible
        {
            get
            {
                if (selectedInst < 0) return false;
                var insType = InstrumentsBase[selectedInst].Type;
                return insType != InstrumentType.QPM
                && insType != InstrumentType.PSWIN
                && insType != InstrumentType.TGIN;
            }
        }

        /// <summary>
        /// Raises a change only when the text differs. GetSeriesName and UpdateGraph read it to
        /// title series and axes.
        /// </summary>
        public string PrimaryChannelName
        {
            get { return primaryChannelName; }
            set
            {
                if (primaryChannelName != value)
                {
                    primaryChannelName = value;
                    RaisePropertyChanged("PrimaryChannelName");
                }
            }
        }

        public string SecondaryChannelName
        {
            get { return secondaryChannelName; }
            set
            {
                if (secondaryChannelName != value)
                {
                    secondaryChannelName = value;
                    RaisePropertyChanged("SecondaryChannelName");
                }
            }
        }

        public string PrimaryEventName
        {
            get { return primaryEventName; }
            set
            {
                if (primaryEventName != value)
                {
                    primaryEventName = value;
                    RaisePropertyChanged("PrimaryEventName");
                }
            }
        }

        public string SecondaryEventName
        {
            get { return secondaryEventName; }
            set
            {
                if (secondaryEventName != value)
                {
                    secondaryEventName = value;
                    RaisePropertyChanged("SecondaryEventName");
                }
            }
        }






        /// <summary>
        /// Returns the step list for the selected instrument, channel and parameter, or null when
        /// no instrument is selected. The channel is passed to GetSteps without a range check, so
        /// -1 reaches it as is.
        /// </summary>
        public ObservableCollection<StepBase> Steps
        {
            get
            {
                if (mainModel.InstrumentsBase.Count > 0 &&
                    selectedInst >= 0 && selectedInst < mainModel.InstrumentsBase.Count)
                {
                    return mainModel.InstrumentsBase[selectedInst].GetSteps(selectedChannel, sequenceParameter);
                }

                return null;
            }
        }

        /// <summary>
        /// Stored on the SequenceModel. The setter always re-highlights and raises its
        /// notifications, even when the value is unchanged, and -1 removes the highlight.
        /// </summary>
        public int SelectedStep
        {
            get
            {
                return Sequence.SelectedStep;
            }
            set
            {

                Sequence.SelectedStep = value;
                HighlightStep();

                RaisePropertyChanged("SelectedStep");
                RaisePropertyChanged("SelectedStepItem");
                RaisePropertyChanged("ShowEventAction");
                RaisePropertyChanged("EventSettingsVisible");
                RaisePropertyChanged("EventActionPosition");
                RaisePropertyChanged("SelectMe");
            }
        }

        /// <summary>
        /// The getter returns null whenever the index is outside the current list.
        /// </summary>
        public StepBase SelectedStepItem
        {
            get
            {
                if (Steps != null && Steps.Count > 0 &&
                    SelectedStep >= 0 && SelectedStep < Steps.Count)
                {
                    return Steps[SelectedStep];
                }

                return null;
            }
            set
            {
                // IndexOf returns -1 for an object that is not in the list, which clears the
                // selection. The edit callbacks depend on this: they select the edited copy by
                // identity.
                SelectedStep = Steps.IndexOf(value);
            }
        }

        /// <summary>
        /// Starts at the enum's default value. It decides which of the channel's step lists Steps
        /// returns and which series colour the highlight uses.
        /// </summary>
        SequenceParameterType sequenceParameter;

        /// <summary>
        /// Switching parameter changes which list Steps returns. The graph is redrawn and the first
        /// step, if there is one, becomes selected.
        /// </summary>
        public SequenceParameterType SelectedParameter
        {
            get
            {
                return sequenceParameter;
            }
            set
            {
                if (value != sequenceParameter)
                {
                    sequenceParameter = value;
                    Sequence.SelectedMeasurement = sequenceParameter;
                    RaisePropertyChanged("SelectedParameter");
                    RaisePropertyChanged("EventSettingsVisible");

                    UpdateGraph();

                    RaisePropertyChanged("Steps");

                    if (Steps != null && Steps.Count > 0)
                        SelectedStep = 0;

                    RaisePropertyChanged("SelectMe");
                }
            }
        }



        /// <summary>
        /// True only when an instrument is selected and the current channel has no steps, so the
        /// channel is locked once it holds steps.
        /// </summary>
        public bool SelectChannelEnabled
        {
            get { return (SelectedInst >= 0 && !mainModel.InstrumentsBase[selectedInst].ChannelHasSteps(selectedChannel)); }
        }



        /// <summary>
        /// Shown only for a selected step in one of the two event parameter lists.
        /// </summary>
        public bool EventSettingsVisible
        {
            get
            {
                return (Steps != null && SelectedStep < Steps.Count && SelectedStep >= 0 && SelectedStepItem != null &&
                    (SelectedParameter == SequenceParameterType.EventPrimary || SelectedParameter == SequenceParameterType.EventSecondary));
            }
        }

        /// <summary>
        /// Falls back to AboveMax when no step is selected. The setter redraws, because
        /// AddStepAnnotation places the event marker from this value.
        /// </summary>
        public SequenceEventActionPosition EventActionPosition
        {
            get
            {
                if (SelectedStepItem != null)
                    return SelectedStepItem.EventActionPosition;
                else
                    return SequenceEventActionPosition.AboveMax;
            }
            set
            {
                if (SelectedStepItem != null)
                {
                    SelectedStepItem.EventActionPosition = value;
                    UpdateGraph();
                    RaisePropertyChanged("EventActionPosition");
                    RaisePropertyChanged("SelectMe");
                }
            }
        }
        /// <summary>
        /// Toggles the event marker on the selected step and redraws. With no step selected, the
        /// setter does nothing.
        /// </summary>
        public bool ShowEventAction
        {
            get
            {
                return SelectedStepItem != null && SelectedStepItem.ShowEventAction;
            }
            set
            {
                if (SelectedStepItem != null)
                {
                    SelectedStepItem.ShowEventAction = value;
                    UpdateGraph();

                    RaisePropertyChanged("ShowEventAction");
                    RaisePropertyChanged("SelectMe");
                }
            }
        }

        public string DeleteStepToolTip
        {
            get
            {
                return deleteStepToolTip;
            }
            set
            {
                deleteStepToolTip = value;
                RaisePropertyChanged("DeleteStepToolTip");
            }
        }

        /// <summary>
        /// The instrument can change when nothing is selected or when the current channel has no
        /// steps yet. SelectChannelEnabled applies the step condition to the channel.
        /// </summary>
        public bool CanChangeInst
        {
            get
            {
                return selectedInst < 0 || 
                    selectedChannel < 0 || 
                    !mainModel.InstrumentsBase[selectedInst].ChannelHasSteps(selectedChannel);
            }
        }
        #endregion


        #region Operations

        /// <summary>
        /// Deletes the selected step from the current list. Any redraw comes through Steps_Changed
        /// when the list reports its Count change.
        /// </summary>
        public void DeleteStepExecute()
        {
            mainModel.InstrumentsBase[selectedInst].DeleteStep(selectedChannel, sequenceParameter, SelectedStep);

            RaisePropertyChanged("SelectMe");

        }

        /// <summary>
        /// Returns whether a delete is possible and, as a side effect, rewrites DeleteStepToolTip
        /// with the reasons. The reasons are separated by CRLF and trimmed at the end.
        /// </summary>
        bool CanDeleteStepExecute()
        {
            string referencingSteps = "";
            string stepDeleteInfo = "";

            bool retVal = true;

            if (Steps == null)
            {
                retVal = false;
            }
            else
            {
                

                if (SelectedStep < 0 || SelectedStep >= Steps.Count)
                {
                    retVal = false;
                    stepDeleteInfo += "No step selected\r\n";
                }


                // A false result from CanDeleteStep blocks the delete only when it also names
                // referencing steps. A false result with an empty string leaves the delete
                // enabled.
                if (!mainModel.InstrumentsBase[selectedInst].CanDeleteStep(selectedChannel, sequenceParameter, SelectedStep, ref referencingSteps))
                {
                    if (referencingSteps != "")
                    {
                        retVal = false;
                        stepDeleteInfo = stepDeleteInfo + "Step referenced in following steps: " + referencingSteps + "\r\n";
                    }
                }

            }

            // With no reason collected, the tooltip describes the action instead.
            if (stepDeleteInfo == "")
                stepDeleteInfo = "Delete Selected Sequence Step";

            // Trim removes the trailing CRLF of the last reason.
            DeleteStepToolTip = stepDeleteInfo.Trim();

            return retVal;
        }

        /// <summary>
        /// Suggests a file name built from the current time, then saves only the current
        /// instrument, channel and parameter list to the chosen file.
        /// </summary>
        public void SaveSequenceExecute()
        {
            var save = new SaveFileDialogViewModel
            {
                Title = "Save sequence as ...",
                Filter = "Test Bridge Sequence (.tbs)|*.tbs",
                FileName = string.Format("{0}_Sequence.tbs", DateTime.Now.ToString("yyyyMMdd_HHmmss")),
                CheckFileExists = false
            };

            if (save.Show(MainViewModel.Instance.Dialogs))
            {
                mainModel.InstrumentsBase[selectedInst].SaveSequence(save.FileName, selectedChannel, sequenceParameter);
            }
        }

        bool CanSaveSequenceExecute()
        {
            return (Steps != null);
        }

        /// <summary>
        /// Opens a settings dialog on a Duplicate of the selected step, so cancelling leaves the
        /// stored step untouched. Every case has the same shape. OnUpdate writes the copy back at
        /// SelectedStep, read at confirm time rather than when the dialog opened, then reselects it
        /// and refits the graph.
        /// </summary>
        public void EditSequenceStepExecute()
        {
            var stepToEdit = mainModel.InstrumentsBase[selectedInst].GetSteps(selectedChannel, sequenceParameter)[SelectedStep];
            int stepCount = mainModel.InstrumentsBase[selectedInst].GetSteps(selectedChannel, sequenceParameter).Count;
            switch (stepToEdit.StepType)
            {
                case SequenceStepType.Step:
                    // The cast follows StepType. A StepType that none of the cases covers opens no
                    // dialog.
                    var step = ((StepStep)stepToEdit).Duplicate();
                    new StepSettingViewModel(step, stepCount, true)
                    {
                        OnUpdate = (sender) =>
                        {
                            mainModel.InstrumentsBase[selectedInst].EditStep(selectedChannel, sequenceParameter, step, SelectedStep);
                            RaisePropertyChanged("Steps");
                            // The selection is cleared first and the edited copy reselected by
                            // identity, so the highlight is recomputed for its new duration.
                            SelectedStep = -1;
                            SelectedStepItem = step;
                            // Refits the axes to the edited shape and to any event markers.
                            ResetZoomExecute();
                            RaisePropertyChanged("SelectMe");
                            sender.Close();
                        },
                        OnCloseRequest = (sender) =>
                        {
                            sender.Close();
                        },
                        IsEvent = (SelectedParameter == SequenceParameterType.EventPrimary || SelectedParameter == SequenceParameterType.EventSecondary),
                        Name = "Step"
                    }.Show(MainViewModel.Instance.Dialogs);
                    break;
                // Same pattern for a sine step.
                case SequenceStepType.Sine:
                    var sinStep = ((SineStep)stepToEdit).Duplicate();
                    new SineSettingViewModel(sinStep, stepCount, true)
                    {
                        OnUpdate = (sender) =>
                        {
                            mainModel.InstrumentsBase[selectedInst].EditStep(selectedChannel, sequenceParameter, sinStep, SelectedStep);
                            RaisePropertyChanged("Steps");
                            SelectedStep = -1;
                            SelectedStepItem = sinStep;
                            ResetZoomExecute();
                            RaisePropertyChanged("SelectMe");
                            sender.Close();
                        },
                        OnCloseRequest = (sender) =>
                        {
                            sender.Close();
                        },
                        IsEvent = (SelectedParameter == SequenceParameterType.EventPrimary || SelectedParameter == SequenceParameterType.EventSecondary),
                        Name = "Step"
                    }.Show(MainViewModel.Instance.Dialogs);
                    break;
                // Same pattern for a ramp step.
                case SequenceStepType.Ramp:
                    var rampStep = ((RampStep)stepToEdit).Duplicate();
                    new RampSettingViewModel(rampStep, stepCount, true)
                    {
                        OnUpdate = (sender) =>
                        {
                            mainModel.InstrumentsBase[selectedInst].EditStep(selectedChannel, sequenceParameter, rampStep, SelectedStep);
                            RaisePropertyChanged("Steps");
                            SelectedStep = -1;
                            SelectedStepItem = rampStep;
                            ResetZoomExecute();
                            RaisePropertyChanged("SelectMe");
                            sender.Close();
                        },
                        OnCloseRequest = (sender) =>
                        {
                            sender.Close();
                        },
                        IsEvent = (SelectedParameter == SequenceParameterType.EventPrimary || SelectedParameter == SequenceParameterType.EventSecondary),
                        Name = "Step"
                    }.Show(MainViewModel.Instance.Dialogs);
                    break;
                // Same pattern for a saw step.
                case SequenceStepType.Saw:
                    var sawStep = ((SawStep)stepToEdit).Duplicate();
                    new SawSettingViewModel(sawStep, stepCount, true)
                    {
                        OnUpdate = (sender) =>
                        {
                            mainModel.InstrumentsBase[selectedInst].EditStep(selectedChannel, sequenceParameter, sawStep, SelectedStep);
                            RaisePropertyChanged("Steps");
                            SelectedStep = -1;
                            SelectedStepItem = sawStep;
                            ResetZoomExecute();
                            RaisePropertyChanged("SelectMe");
                            sender.Close();
                        },
                        OnCloseRequest = (sender) =>
                        {
                            sender.Close();
                        },
                        IsEvent = (SelectedParameter == SequenceParameterType.EventPrimary || SelectedParameter == SequenceParameterType.EventSecondary),
                        Name = "Step"
                    }.Show(MainViewModel.Instance.Dialogs);
                    break;
                // Same pattern for a square step.
                case SequenceStepType.Square:
                    var squareStep = ((SquareStep)stepToEdit).Duplicate();
                    new SquareSettingViewModel(squareStep, stepCount, true)
                    {
                        OnUpdate = (sender) =>
                        {
                            mainModel.InstrumentsBase[selectedInst].EditStep(selectedChannel, sequenceParameter, squareStep, SelectedStep);
                            RaisePropertyChanged("Steps");
                            SelectedStep = -1;
                            SelectedStepItem = squareStep;
                            ResetZoomExecute();
                            RaisePropertyChanged("SelectMe");
                            sender.Close();
                        },
                        OnCloseRequest = (sender) =>
                        {
                            sender.Close();
                        },
                        IsEvent = (SelectedParameter == SequenceParameterType.EventPrimary || SelectedParameter == SequenceParameterType.EventSecondary),
                        Name = "Step"
                    }.Show(MainViewModel.Instance.Dialogs);
                    break;
            }
        }

        /// <summary>
        /// Needs a list and a selected index inside it, which is also what EditSequenceStepExecute
        /// indexes with.
        /// </summary>
        bool CanEditSequenceStepExecute()
        {
            return (Steps != null && SelectedStep >= 0 && SelectedStep < Steps.Count);
        }


        /// <summary>
        /// If the channel already has steps, a Yes/No/Cancel box asks whether to append. Yes
        /// appends, No replaces, Cancel loads nothing. An empty channel is loaded directly.
        /// </summary>
        public void OpenSequenceExecute()
        {
            var open = new OpenFileDialogViewModel
            {
                Title = "Open sequence ...",
                Filter = "Test Bridge Sequence (.tbs)|*.tbs",
                Multiselect = false,
                FileName = string.Format("{0}_Sequence.tbs", DateTime.Now.ToString("yyyyMMdd_HHmmss"))
            };

            if (open.Show(MainViewModel.Instance.Dialogs))
            {
                if (mainModel.InstrumentsBase[selectedInst].ChannelHasSteps(selectedChannel))
                {
                    MessageBoxResult stepResult = new MessageBoxViewModel("", "")
                    {
                        Message = "Append steps to existing sequence?",
                        Caption = "Append?",
                        Buttons = MessageBoxButton.YesNoCancel,
                        Image = MessageBoxImage.Question
                    }.Show(MainViewModel.Instance.Dialogs);

                    if (stepResult != MessageBoxResult.Cancel)
                    {
                        bool append = false;
                        if (stepResult == MessageBoxResult.Yes) append = true;

                        // Unlike SaveSequence, OpenSequence is given no parameter type, only the
                        // file and channel.
                        mainModel.InstrumentsBase[selectedInst].OpenSequence(open.FileName, selectedChannel, append);
                        ResetZoomExecute();
                        // RepeatCount is raised again in case the load changed it on the model.
                        RaisePropertyChanged("RepeatCount");
                        RaisePropertyChanged("SelectMe");
                    }
                }
                else
                {
                    mainModel.InstrumentsBase[selectedInst].OpenSequence(open.FileName, selectedChannel, false);
                    ResetZoomExecute();
                    RaisePropertyChanged("RepeatCount");
                    RaisePropertyChanged("SelectMe");
                }
            }
        }

        bool CanOpenSequenceExecute()
        {
            return (Steps != null);
        }

        #endregion

        #region Graph Functions


        /// <summary>
        /// Builds three axes whose keys match the YAxisKey and XAxisKey strings used by series and
        /// annotations. It then creates one series per parameter type, wired to the primary or
        /// secondary axis, and draws once.
        /// </summary>
        private void MainGraphInitialize()
        {
            // Create the x axis
            xMainAxis = new LinearAxis
            {
                Key = "xMainAxis",
                Title = "Time (seconds)",
                Position = AxisPosition.Bottom,
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = LineStyle.Dot,
                AxislineColor = OxyColors.White,
                TicklineColor = OxyColors.White,
            };
            // Create the y axes
            yMainAxis = new LinearAxis
            {
                Key = "yMain",
                Title = "Primary",
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = LineStyle.Dot,
                AxislineColor = OxyColors.White,
                TicklineColor = OxyColors.White
            };
            // The secondary axis sits on the right, so the primary and secondary series each get
            // their own scale.
            ySecondaryAxis = new LinearAxis
            {
                Key = "ySecondary",
                Position = AxisPosition.Right,
                Title = "Secondary",
                AxislineColor = OxyColors.White,
                TicklineColor = OxyColors.White,
            };

            var currentTime = DateTime.Now;

            // make sure the plot model has the new axes
            VmPlotModel.Axes.Add(xMainAxis);
            VmPlotModel.Axes.Add(yMainAxis);
            VmPlotModel.Axes.Add(ySecondaryAxis);
            VmPlotModel.PlotAreaBorderColor = OxyColors.White;
            // add out own controller
            Controller = new PlotController();
            // Touch down starts pan and zoom.
            Controller.BindTouchDown(PlotCommands.PanZoomByTouch);


            // Enum.GetValues covers every SequenceParameterType, so each value gets a series and a
            // dictionary entry that UpdateGraph can index without checks.
            foreach (SequenceParameterType parameterType in Enum.GetValues(typeof(SequenceParameterType)))
            {
                linesDictionary.Add(parameterType, new LineSeries());

                linesDictionary[parameterType].Title = GetSeriesName(parameterType);
                linesDictionary[parameterType].MarkerType = MarkerType.Circle;

                // Primary and EventPrimary share the left axis, and Secondary and EventSecondary
                // share the right one. AddStepAnnotation uses the same mapping for its keys.
                switch(parameterType)
                {
                    case SequenceParameterType.Primary:
                    case SequenceParameterType.EventPrimary:
                        linesDictionary[parameterType].YAxisKey = "yMain";
                        break;
                    case SequenceParameterType.Secondary:
                    case SequenceParameterType.EventSecondary:
                        linesDictionary[parameterType].YAxisKey = "ySecondary";
                        break;
                }

                // The colour comes from the parameter type's GetColourValue, converted from a WPF
                // colour to an OxyColor.
                linesDictionary[parameterType].Color = ColorToOxyColor(parameterType.GetColourValue());
                linesDictionary[parameterType].DataFieldX = "X";
                linesDictionary[parameterType].DataFieldY = "Y";
                // In OxyPlot's line tracker format, {0} is the series title, {1} and {3} are the
                // axis titles, and {2} and {4} are the x and y values, shown here to two decimals.
                linesDictionary[parameterType].TrackerFormatString = "{0}\n{1}: {2:0.00}\n{3}: {4:0.00}";
                VmPlotModel.Series.Add(linesDictionary[parameterType]);
            }


            testSeries = new LineSeries();

            var timeNow = DateTime.Now;
            List<TimePlotItem> vals = new List<TimePlotItem> { };
            for (int i = 80; i < 600; i += 100)
            {
                var i2 = 1 + i / 100;
                vals.Add(new TimePlotItem()
                {
                    Time = timeNow.AddSeconds(i - 600),
                    ElapsedTime = timeNow.Date + (timeNow.AddSeconds(i - 600) - timeNow),
                    Point = i + 1,
                    Y = i2
                });
            }
            testSeries.Title = "Test";
            testSeries.Color = OxyColor.FromRgb(255, 0, 0);
            testSeries.YAxisKey = "yMain";

            // Draws with the empty selection, so the plot starts with axes only.
            UpdateGraph();
        }

        /// <summary>
        /// Copies the alpha, red, green and blue channels across unchanged.
        /// </summary>
        private OxyColor ColorToOxyColor(System.Windows.Media.Color argbColor)
        {
            return OxyColor.FromArgb(argbColor.A, argbColor.R, argbColor.G, argbColor.B);
        }


        /// <summary>
        /// InvalidatePlot(true) makes OxyPlot read the series data again. Raising VmPlotModel also
        /// prompts the bound view.
        /// </summary>
        private void KickThePlot()
        {
            VmPlotModel.InvalidatePlot(true);
            RaisePropertyChanged("VmPlotModel");
        }

        /// <summary>
        /// Resets the axes and then widens each axis from its data range to also cover the y range
        /// stored in the AnnotationTags on that axis, so event markers above or below the curve
        /// stay visible. Vertical axes get 2 percent padding on each side, the x axis 1 percent.
        /// </summary>
        private void ResetZoomExecute()
        {
            VmPlotModel.ResetAllAxes();
            // The data limits are only worked out when the model is updated, so it is updated
            // here before they are read; otherwise they still hold the previous series.
            ((IPlotModel)VmPlotModel).Update(true);

            foreach(var axis in VmPlotModel.Axes)
            {
                double maxS = axis.DataMaximum;
                double minS = axis.DataMinimum;

                foreach (var annotation in VmPlotModel.Annotations)
                {
                    // Matching is by YAxisKey, so only the vertical axes pick up annotation
                    // ranges. MinX and MaxX in a tag are not read, and the x axis uses its data
                    // limits only.
                    if (annotation.Tag != null &&
                        annotation.Tag.GetType() == typeof(AnnotationTag) &&
                        annotation.YAxisKey == axis.Key)
                    {
                        var tag = (AnnotationTag)annotation.Tag;
                        if(tag.MaxY > maxS)
                        {
                            maxS = tag.MaxY;
                        }

                        if (tag.MinY < minS)
                        {
                            minS = tag.MinY;
                        }
                    }
                }

                // If minimum equals maximum, as with a flat curve and no markers, the axis keeps
                // its automatic range after the reset.
                if (minS != maxS)
                {
                    if (axis.IsVertical())
                    {
                        // For data from 0 to 10 the span is 10, so the axis runs from -0.2 to
                        // 10.2. On the x axis the same data gives -0.1 to 10.1.
                        axis.Minimum = minS - (maxS - minS) * 0.02;
                        axis.Maximum = maxS + (maxS - minS) * 0.02;
                    }
                    else
                    {
                        axis.Minimum = minS - (maxS - minS) * 0.01;
                        axis.Maximum = maxS + (maxS - minS) * 0.01;
                    }
                }
            }

            KickThePlot();
        }

        private bool CanResetZoomExecute()
        {
            return true;
        }

        private void SaveGraphAsExecute()
        {
            ViewModelHelpers.saveGraphAsCommonExecute(VmPlotModel, MainViewModel.Instance.Dialogs);
        }

        private bool CanSaveGraphAsExecute()
        {
            return true;
        }

        private void PrintGraphExecute()
        {
            ViewModelHelpers.printGraphCommonExecute(VmPlotModel);
        }

        private bool CanPrintGraphExecute()
        {
            return true;
        }

        // Highlights the current step on the graph
        private void HighlightStep()
        {
            // Removes the previous highlight rectangle, then draws a translucent rectangle over
            // the selected step's time span. The start is the sum of the earlier steps' total
            // durations.
            double startTime = 0;

            // Only the first annotation tagged with highLightTag is removed. Since each call adds
            // at most one, that is the one left by the previous call.
            if (VmPlotModel.Annotations.Count > 0)
            {
                int index = -1;
                for (int i = 0; i < VmPlotModel.Annotations.Count; i++)
                {
                    if (VmPlotModel.Annotations[i].Tag != null &&
                        VmPlotModel.Annotations[i].Tag.GetType() == typeof(string) &&
                        (string)VmPlotModel.Annotations[i].Tag == highLightTag)
                    {
                        index = i;
                        break;
                    }
                }
                if (index >= 0)
                {
                    VmPlotModel.Annotations.RemoveAt(index);
                }
            }

            // With no valid selection, the old highlight is gone and only a redraw is needed.
            if(Steps == null || Steps.Count < 1 ||
                SelectedStep < 0 || SelectedStep >= Steps.Count)
            {
                KickThePlot();
                return;
            }

            // If the earlier steps last 2 s and 3 s, the third step starts at 5 s.
            for (int i = 0; i < SelectedStep; i++)
            {
                startTime = startTime + Steps[i].GetTotalDuration();
            }

            OxyColor color = OxyColor.FromArgb(32, 0, 255, 0);


            // Uses the colour of the selected parameter's series at alpha 48 of 255, so the curve
            // shows through.
            color = linesDictionary[sequenceParameter].ActualColor;
            color = OxyColor.FromArgb(48, color.R, color.G, color.B);

            // Vertically it spans the primary axis's AbsoluteMinimum to AbsoluteMaximum, covering
            // the whole plot height.
            VmPlotModel.Annotations.Add(new RectangleAnnotation
            {
                MinimumX = startTime,
                MaximumX = startTime + Steps[SelectedStep].GetTotalDuration(),
                MinimumY = yMainAxis.AbsoluteMinimum,
                MaximumY = yMainAxis.AbsoluteMaximum,
                TextRotation = 10,
                Text = "",
                Fill = color,
                Stroke = OxyColors.Black,
                StrokeThickness = 0,
                Tag = highLightTag
            });

            KickThePlot();
        }

        


        /// <summary>
        /// Rebuilds the graph. Every series and annotation is cleared, each parameter list of the
        /// selected channel is re-plotted, event markers are added for event lists, the highlight
        /// is restored, the axis titles are set from the unit names and the axes are refitted.
        /// </summary>
        private void UpdateGraph()
        {
            // Raised here because every path that changes steps ends in this method.
            RaisePropertyChanged("CanChangeInst");
            // Clearing everything means HighlightStep and AddStepAnnotation must run again below,
            // or the highlight and the markers would disappear.
            VmPlotModel.Series.Clear();
            VmPlotModel.Annotations.Clear();

            double durationTotal;

            // A series is added back only when its list has steps, so empty parameters drop out of
            // the plot and its legend.
            foreach (SequenceParameterType parameterType in Enum.GetValues(typeof(SequenceParameterType)))
            {
                linesDictionary[parameterType].Points.Clear();

                // The title is refreshed every time, because the unit names may have changed since
                // the last draw.
                linesDictionary[parameterType].Title = GetSeriesName(parameterType);
                var stepStartTimes = new List<double>();
                var stepsStartLevels = new List<double>();
                var stepEndTimes = new List<double>();

                

                durationTotal = 0;
                double startTime = 0;

                // All three conditions must hold before GetSteps is indexed. Otherwise the series
                // stays empty and out of the plot.
                if (selectedInst >= 0 && selectedInst < mainModel.InstrumentsBase.Count &&
                    selectedChannel >= 0 && selectedChannel < mainModel.InstrumentsBase[selectedInst].Channels.Count &&
                    mainModel.InstrumentsBase[selectedInst].GetSteps(selectedChannel, parameterType).Count > 0)
                {
                    var steps = mainModel.InstrumentsBase[selectedInst].GetSteps(selectedChannel, parameterType);
                    // Iterate through the first set of steps
                    for (int i = 0; i < steps.Count; i++)
                    {
                        StepBase step = steps[i];

                        // durationTotal carries the running end time, so each step starts where
                        // the previous one ended, repeats included.
                        startTime = durationTotal;
                        stepStartTimes.Add(startTime);
                        stepsStartLevels.Add(step.GetPoint(0, 1));

                        switch (step.StepType)
                        {
                            case SequenceStepType.Ramp:
                                // j <= RepeatCount makes RepeatCount + 1 passes, so RepeatCount 2
                                // draws three copies. With delay 1, rise 2, duration 5, start 0
                                // and end 10, one pass from t=0 gives the points (0,0), (1,0),
                                // (3,10) and (5,10).
                                for (int j = 0; j <= step.RepeatCount; j++)
                                {
                                    linesDictionary[parameterType].Points.Add(new DataPoint(durationTotal, (step as RampStep).StartAmplitude));
                                    linesDictionary[parameterType].Points.Add(new DataPoint(durationTotal + (step as RampStep).Delay, (step as RampStep).StartAmplitude));
                                    linesDictionary[parameterType].Points.Add(new DataPoint(durationTotal + (step as RampStep).Delay + (step as RampStep).RiseTime, (step as RampStep).EndAmplitude));
                                    linesDictionary[parameterType].Points.Add(new DataPoint(durationTotal + (step as RampStep).GetDuration(), (step as RampStep).EndAmplitude));
                                    durationTotal += (step as RampStep).GetDuration();
                                }
                                break;
                            case SequenceStepType.Saw:
                                for (int j = 0; j <= step.RepeatCount; j++)
                                {
                                    // Sampled every 0.25 s. A duration of 1 gives samples at 0,
                                    // 0.25, 0.5, 0.75 and 1. A duration that is not a multiple of
                                    // 0.25 ends with a sample short of the step's end.
                                    for (double timePos = 0; timePos <= (step as SawStep).GetDuration(); timePos += 0.25)
                                    {
                                        linesDictionary[parameterType].Points.Add(new DataPoint(
                                            durationTotal + timePos,
                                            (step as SawStep).GetPoint(timePos, 1)
                                        ));
                                    }
                                    durationTotal += (step as SawStep).GetDuration();
                                }
                                break;
                            case SequenceStepType.Sine:
                                for (int j = 0; j <= step.RepeatCount; j++)
                                {
                                    // Same 0.25 s sampling as the saw case, using the sine step's
                                    // own GetPoint.
                                    for (double timePos = 0; timePos <= (step as SineStep).GetDuration(); timePos += 0.25)
                                    {
                                        linesDictionary[parameterType].Points.Add(new DataPoint(
                                            durationTotal + timePos,
                                            (step as SineStep).GetPoint(timePos, 1)
                                        ));
                                    }
                                    durationTotal += (step as SineStep).GetDuration();
                                }
                                break;
                            // Two points at the same x, Delay, draw the jump from start to end
                            // amplitude as a vertical edge.
                            case SequenceStepType.Step:
                                for (int j = 0; j <= step.RepeatCount; j++)
                                {
                                    linesDictionary[parameterType].Points.Add(new DataPoint(durationTotal, (step as StepStep).StartAmplitude));
                                    linesDictionary[parameterType].Points.Add(new DataPoint(durationTotal + (step as StepStep).Delay, (step as StepStep).StartAmplitude));
                                    linesDictionary[parameterType].Points.Add(new DataPoint(durationTotal + (step as StepStep).Delay, (step as StepStep).EndAmplitude));
                                    linesDictionary[parameterType].Points.Add(new DataPoint(durationTotal + (step as StepStep).GetDuration(), (step as StepStep).EndAmplitude));
                                    durationTotal += (step as StepStep).GetDuration();
                                }
                                break;
                            // Sampled every 0.25 s, but a point is kept only where the level
                            // changes, as two points at the same x: the old level, then the new
                            // one. A level of 0 that becomes 5 at 0.5 s gives (0,0), then (0.5,0)
                            // and (0.5,5).
                            case SequenceStepType.Square:
                                for (int j = 0; j <= step.RepeatCount; j++)
                                {
                                    bool first = true;
                                    double initialLevel = 0;
                                    double stepLength = step.GetDuration();
                                    // The closing point at stepLength is added only when the 0.25
                                    // s steps land exactly on it.
                                    for (double time = 0; time <= stepLength * 1; time = time + 0.25)
                                    {
                                        double l = step.GetPoint(time, 1);
                                        if (first)
                                        {
                                            first = false;
                                            initialLevel = l;
                                            linesDictionary[parameterType].Points.Add(new DataPoint(durationTotal + time, l));
                                        }
                                        else if (initialLevel != l || time == stepLength)
                                        {
                                            linesDictionary[parameterType].Points.Add(new DataPoint(durationTotal + time, initialLevel));
                                            linesDictionary[parameterType].Points.Add(new DataPoint(durationTotal + time, l));
                                            initialLevel = l;
                                        }
                                    }
                                    durationTotal += stepLength;
                                }
                                break;
                        }

                        // Recorded after all repeats, so the stored end time covers the whole
                        // repeated step.
                        stepEndTimes.Add(durationTotal);
                    }

                    //Iterate again to add annotation after the plots

                    for (int i = 0; i < steps.Count; i++)
                    {
                        StepBase step = steps[i];
                        // Event markers are drawn only for the two event parameter lists, after
                        // all points, using the times collected in the first pass.
                        if (parameterType == SequenceParameterType.EventPrimary || parameterType == SequenceParameterType.EventSecondary)
                        {
                            AddStepAnnotation(step, linesDictionary[parameterType], i, stepStartTimes, stepsStartLevels, stepEndTimes, parameterType);
                        }
                    }

                    VmPlotModel.Series.Add(linesDictionary[parameterType]);
                }
            }

            // Restores the highlight that the Annotations.Clear above removed.
            HighlightStep();



            // Uses the unit name as the axis title, or the default title while the name is still
            // "-".
            if (VmPlotModel.Axes.Contains(yMainAxis))
            {
                if (PrimaryChannelName.Trim() != "-")
                {
                    yMainAxis.Title = PrimaryChannelName;
                }
                else
                {
                    yMainAxis.Title = "Primary";
                }
            }

            if (VmPlotModel.Axes.Contains(ySecondaryAxis))
            {
                if (SecondaryChannelName.Trim() != "-")
                {
                    ySecondaryAxis.Title = SecondaryChannelName;
                }
                else
                {
                    ySecondaryAxis.Title = "Secondary";
                }
            }


            // Fits the axes to the new series and markers.
            ResetZoomExecute();
            KickThePlot();
        }

        /// <summary>
        /// For a step whose ShowEventAction is set, draws a tent: one line from the step's starting
        /// level to a marker at the middle of its time span, one from its ending level to the same
        /// marker, and a labelled point at the marker. Each piece gets an AnnotationTag that
        /// ResetZoomExecute uses to fit the axes.
        /// </summary>
        private void AddStepAnnotation(StepBase step, LineSeries line, int stepIndex, List<double> stepStartTimes, List<double> stepsStartLevels, List<double> stepEndTimes, SequenceParameterType currentLine)
        {
            double stepStartTime = stepStartTimes[stepIndex];
            double stepEndTime = stepEndTimes[stepIndex];




            if (step.ShowEventAction)
            {
                // The series colour at alpha 144 of 255, denser than the step highlight.
                OxyColor color = line.ActualColor;

                color = OxyColor.FromArgb(144, color.R, color.G, color.B);

                double rampStart = stepStartTime + 0;
                // The midpoint uses the recorded end time, which includes repeats. A step from 4 s
                // to 10 s puts the marker at 7 s.
                double rampMid = stepStartTime + (stepEndTime - stepStartTime) / 2;

                double stepStart = step.GetPoint(0, 1);
                double stepEnd = step.GetPoint(step.GetTotalDuration(), 1);


                double levelMax = step.GetMaxLevel();
                double levelMin = step.GetMinLevel();
                double stepRange = levelMax - levelMin;

                double pointLevel;

                // With max level 10 and min level 0, the range is 10. AboveMax gives 10 + 1 + 0.5
                // = 11.5, BelowMax 8.5, BelowMin -1.5, AboveMin 1.5 and Centre 5. Any other value
                // is treated as AboveMax.
                switch (step.EventActionPosition)
                {
                    case SequenceEventActionPosition.AboveMax:
                        pointLevel = levelMax + stepRange * 0.1 + 0.5;
                        break;
                    case SequenceEventActionPosition.BelowMax:
                        pointLevel = levelMax - stepRange * 0.1 - 0.5;
                        break;
                    case SequenceEventActionPosition.BelowMin:
                        pointLevel = levelMin - stepRange * 0.1 - 0.5;
                        break;
                    case SequenceEventActionPosition.AboveMin:
                        pointLevel = levelMin + stepRange * 0.1 + 0.5;
                        break;
                    case SequenceEventActionPosition.Centre:
                        pointLevel = (levelMin + levelMax) / 2;
                        break;
                    default:
                        pointLevel = levelMax + stepRange * 0.1 + 0.5;
                        break;
                }


                // Add first line annotation

                double slope = 0;
                double intercept = 0;
                // The argument order is x1, x2, y1, y2, so this line runs through (rampStart,
                // stepStart) and (rampMid, pointLevel). A step of zero length makes rampMid equal
                // rampStart, and the double division gives an infinite or NaN slope rather than an
                // exception.
                CalculateLine(rampStart, rampMid, stepStart, pointLevel,
                    ref slope, ref intercept);


                double slope2 = 0;
                double intercept2 = 0;
                // The second line runs through (stepEndTime, stepEnd) and (rampMid, pointLevel).
                CalculateLine(stepEndTime, rampMid, stepEnd, pointLevel,
                    ref slope2, ref intercept2);



                string yKey = "";

                // Same axis mapping as MainGraphInitialize, so the markers share their series' y
                // axis.
                switch (currentLine)
                {
                    case SequenceParameterType.Primary:
                    case SequenceParameterType.EventPrimary:
                        yKey = "yMain";
                        break;
                    case SequenceParameterType.Secondary:
                    case SequenceParameterType.EventSecondary:
                        yKey = "ySecondary";
                        break;
                }

                // The segment's values at its two x limits. Their larger and smaller values go
                // into the tag, so ResetZoomExecute can fit the axis around the segment.
                double annotationV1 = slope * rampMid + intercept;
                double annotationV2 = slope * rampStart + intercept;

                VmPlotModel.Annotations.Add(new LineAnnotation
                {
                    XAxisKey = "xMainAxis",
                    YAxisKey = yKey,
                    MinimumX = rampStart,
                    MaximumX = rampMid,
                    Slope = slope,
                    Intercept = intercept,
                    Color = color,
                    Tag = new AnnotationTag
                    {
                        MaxX = stepEndTime,
                        MinX = rampStart,
                        MaxY = annotationV1 > annotationV2 ? annotationV1 : annotationV2,
                        MinY = annotationV1 > annotationV2 ? annotationV2 : annotationV1,
                    }
                });


                annotationV1 = slope2 * stepEndTime + intercept2;
                annotationV2 = slope2 * rampMid + intercept2;

                VmPlotModel.Annotations.Add(new LineAnnotation
                {
                    XAxisKey = "xMainAxis",
                    YAxisKey = yKey,
                    MinimumX = stepEndTime,
                    MaximumX = rampMid,
                    Slope = slope2,
                    Intercept = intercept2,
                    Color = color,
                    Tag = new AnnotationTag
                    {
                        MaxX = stepEndTime,
                        MinX = rampStart,
                        MaxY = annotationV1 > annotationV2 ? annotationV1 : annotationV2,
                        MinY = annotationV1 > annotationV2 ? annotationV2 : annotationV1,
                    }
                });

                // Only these three actions get text. Any other action leaves the label empty apart
                // from the suffix below.
                string annotationText = "";
                switch (step.SelectedAction)
                {
                    case EventAction.TurnOffChannel:
                        annotationText = "Turn Off Channel";
                        break;
                    case EventAction.TurnOffThisInstrument:
                        annotationText = "Turn Off Instrument";
                        break;
                    case EventAction.JumpToStep:
                        annotationText = string.Format("Jump to {0}", step.JumpToStep);
                        break;
                }


                // Adds which channels the jump applies to, for example "Jump to 3 (All)".
                switch (step.JumpChannels)
                {
                    case JumpChannels.ThisChannel:
                        annotationText = annotationText + " (This)";
                        break;
                    case JumpChannels.AllChannels:
                        annotationText = annotationText + " (All)";
                        break;
                }


                // The tag gives the marker a y range of ±0.2 around its level, so the refit keeps
                // a small margin above and below the label.
                VmPlotModel.Annotations.Add(new PointAnnotation
                {
                    XAxisKey = "xMainAxis",
                    YAxisKey = yKey,
                    X = rampMid,
                    Y = pointLevel,
                    Size = 2,
                    Text = annotationText,
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle,
                    Fill = color,
                    Tag = new AnnotationTag
                    {
                        MaxX = rampMid,
                        MinX = rampMid,
                        MaxY = pointLevel + 0.2,
                        MinY = pointLevel - 0.2,
                    }

                });



            }
        }

        /// <summary>
        /// Returns through the ref arguments the slope and intercept of the line through (x1, y1)
        /// and (x2, y2). For (0,2) and (4,10), the slope is 2 and the intercept 2.
        /// </summary>
        private void CalculateLine(double x1, double x2, double y1, double y2,
            ref double slope, ref double intercept)
        {
            slope = (y2 - y1) / (x2 - x1);
            intercept = y1 - slope * x1;

        }

        /// <summary>
        /// Builds a series title from the unit name, or from "Primary" or "Secondary" while the
        /// name is null or "-". Event types get " Events" appended, so unit "V" gives "V Events". A
        /// type that neither switch covers returns "Unknown".
        /// </summary>
        string GetSeriesName(SequenceParameterType type)
        {
            string retVal = "Unknown";

            switch (type)
            {
                case SequenceParameterType.Primary:
                case SequenceParameterType.EventPrimary:
                    if (PrimaryChannelName == null || PrimaryChannelName.Trim() == "-")
                    {
                        retVal = "Primary";
                    }
                    else
                    {
                        retVal = PrimaryChannelName;
                    }
                    break;
                case SequenceParameterType.Secondary:
                case SequenceParameterType.EventSecondary:
                    if (SecondaryChannelName == null || SecondaryChannelName.Trim() == "-")
                    {
                        retVal = "Secondary";
                    }
                    else
                    {
                        retVal = SecondaryChannelName;
                    }
                    break;
            }

            switch (type)
            {
                case SequenceParameterType.EventPrimary:
                case SequenceParameterType.EventSecondary:
                    retVal += " Events";
                    break;
            }

            return retVal;
        }






        #endregion

    }



}
