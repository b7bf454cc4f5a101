using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using MvvmHelper;
using QualaLix.ViewModel;
using Utility;


namespace QualaLix.Model
{
    using System.Xml;

    using Instrument;

    /// <summary>
    /// The Sequence Model class.
    /// </summary>
    public class SequenceModel : ObservableObject
    {
        #region Members
        /// <summary>
        /// Main Top Level Model
        /// </summary>
        private TopLevelModel mainModel;

        /// <summary>
        /// Sequence ID for this sequence model
        /// </summary>
        private int sequenceID;

        /// <summary>
        /// List of instrument names
        /// </summary>
        private ObservableCollection<String> instrumentNames;

        /// <summary>
        /// Selected output channel number
        /// </summary>
        private int selectedChannel = -1;

        /// <summary>
        /// List of channel numbers
        /// </summary>
        private ObservableCollection<int> channelNumbers;

        /// <summary>
        /// List of Measurement Names
        /// </summary>
        private ObservableCollection<String> measurementNames;

        /// <summary>
        /// Measurement Type
        /// </summary>
        private SequenceParameterType selectedMeasurement;

        /// <summary>
        /// Selected Row in the Graph Data Grid
        /// </summary>
        private int selectedStep;

        /// <summary>
        /// Currently selected instrument.
        /// </summary>
        private int selectedInst = -1;




        #endregion

        #region Constructors

        /// <summary>
        ///  Initializes a new instance of the SequenceModel class.
        /// </summary>
        public SequenceModel()
            : this(TopLevelModel.Instance)
        { }

        /// <summary>
        /// Initializes a new instance of the SequenceModel class.
        /// </summary>
        /// <param name="pMainModel">Main Top Level Model</param>
        public SequenceModel(TopLevelModel pMainModel)
        {
            mainModel = pMainModel;
            // Each sequence model takes a new ID from the main model at construction.
            sequenceID = mainModel.GetNextSequenceNumber();
            
            InstrumentNames = new ObservableCollection<String>();
            ChannelNumbers = new ObservableCollection<int>();
            MeasurementNames = new ObservableCollection<String>();
            // Fills the instrument list before the handlers are hooked, which in turn fills
            // channels and measurements when an instrument is selected.
            UpdateInstrumentNames();

            mainModel.PropertyChanged += this.MainModel_PropertyChanged;
            ((INotifyPropertyChanged)InstrumentsBase).PropertyChanged += this.Instruments_Changed;
            
            // Removes then re-adds each handler, so an instrument is never subscribed twice.
            UpdateHandlers();
            // Instruments added later get the handler and removed ones lose it, so removed items
            // are not kept alive by this model.
            InstrumentsBase.CollectionChanged += this.InstrumentsBase_CollectionChanged;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Change to instrument collection
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Property Changed Event Args</param>
        private void Instruments_Changed(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Collection changed event for Instruments
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">collection changed event arguments</param>
        private void InstrumentsBase_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (InstrumentBase item in e.NewItems)
                {
                    item.PropertyChanged += this.Instruments_Changed;
                }
            }

            if (e.OldItems != null)
            {
                foreach (InstrumentBase item in e.OldItems)
                {
                    item.PropertyChanged -= this.Instruments_Changed;
                }
            }
        }

        /// <summary>
        /// Property changed event for the main model
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Property Changed Event Args</param>
        private void MainModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the Sequence ID
        /// </summary>
        public int SequenceID
        {
            get { return sequenceID; }
        }

        /// <summary>
        /// Gets the list of powersupplies.
        /// </summary>
        private ObservableCollection<InstrumentBase> InstrumentsBase
        {
            get
            {
                return mainModel.InstrumentsBase;
            }
        }

        /// <summary>
        /// Gets or sets the list of instruments.
        /// </summary>
        public ObservableCollection<string> InstrumentNames
        {
            get { return instrumentNames; }
            set { instrumentNames = value; }
        }


        /// <summary>
        /// Gets or sets the selected InstrumentName.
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
                }
            }
        }

        /// <summary>
        /// Gets or Sets the list of channels.
        /// </summary>
        public ObservableCollection<int> ChannelNumbers
        {
            get { return channelNumbers; }
            set { channelNumbers = value; }
        }

        /// <summary>
        /// Gets or Sets the selected channel
        /// </summary>
        public int SelectedChannel
        {
            get { return selectedChannel; }
            set
            {
                if (selectedChannel != value)
                {
                    selectedChannel = value;
                    RaisePropertyChanged("SelectedChannel");
                }
            }
        }

        /// <summary>
        /// Gets or Sets the Measurement Names.
        /// </summary>
        public ObservableCollection<string> MeasurementNames
        {
            get { return measurementNames; }
            set { measurementNames = value; }
        }

        /// <summary>
        /// Gets or Sets the selected Measurement
        /// </summary>
        public SequenceParameterType SelectedMeasurement
        {
            get { return selectedMeasurement; }
            set
            {
                if (selectedMeasurement != value)
                {
                    selectedMeasurement = value;
                    RaisePropertyChanged("SelectedMeasurement");
                }
            }
        }

        /// <summary>
        /// Gets or Sets the selected Step.
        /// </summary>
        public int SelectedStep
        {
            get { return selectedStep; }
            set
            {
                if (selectedStep != value)
                {
                    selectedStep = value;
                    RaisePropertyChanged("SelectedStep");
                }
            }
        }

        /// <summary>
        /// Gets the Steps
        /// </summary>
        public ObservableCollection<StepBase> Steps
        {
            get
            {
                // Returns null unless the instrument, channel and measurement are all selected and
                // in range; callers must allow for null.
                if (selectedInst >= 0 && mainModel.InstrumentsBase.Count > 0 && selectedInst < mainModel.InstrumentsBase.Count && selectedChannel >= 0 && selectedMeasurement >= 0)
                {
                    return mainModel.InstrumentsBase[selectedInst].GetSteps(selectedChannel, selectedMeasurement );
                }
                return null;
            }
        }

        /// <summary>
        /// Gets or sets a value indication whether new data has arrived
        /// </summary>
        [XmlIgnore]
        public bool NewDataFlag { get; set; }

        /// <summary>
        /// Gets and Sets the RepeatCount for the current selections
        /// </summary>
        public int RepeatCount
        {
            get
            {
                // With no instrument in range, or no channel, the count reads 0 and a set is
                // ignored.
                if (selectedInst >= 0 && selectedInst < mainModel.InstrumentsBase.Count && selectedChannel >= 0)
                {
                    return mainModel.InstrumentsBase[selectedInst].GetSequenceRepeatCount(selectedChannel);
                }
                return 0;
            }
            set
            {
                if (selectedInst >= 0 && selectedInst < mainModel.InstrumentsBase.Count)
                    mainModel.InstrumentsBase[selectedInst].SetSequenceRepeatCount(selectedChannel, value);
                RaisePropertyChanged("RepeatCount");
            }
        }

        #endregion

        #region Internal Functions

        /// <summary>
        /// Update the list of instrument handler functions
        /// </summary>
        private void UpdateHandlers()
        {
            foreach (InstrumentBase instrument in this.InstrumentsBase)
            {

                instrument.PropertyChanged -= this.Instruments_Changed;
            }

            foreach (InstrumentBase instrument in this.InstrumentsBase)
            {

                instrument.PropertyChanged += this.Instruments_Changed;
            }
        }

        /// <summary>
        /// Update the power supply names
        /// </summary>
        public void UpdateInstrumentNames()
        {
            // Saved because clearing the names may reset the selection through the bound list.
            int Selected = selectedInst;
            instrumentNames.Clear();

            foreach (InstrumentBase psu in this.InstrumentsBase)
            {

                instrumentNames.Add(psu.Name);
            }

            RaisePropertyChanged("InstrumentNames");
            // Setting the same value does nothing, so channels are refreshed on the next line
            // anyway.
            SelectedInst = Selected;
            UpdateChannels();
        }

        /// <summary>
        /// Update the Channels list
        /// </summary>
        private void UpdateChannels()
        {
            // With no valid instrument selected, channel and measurement lists keep their old
            // contents.
            if (selectedInst < 0 || selectedInst >= InstrumentsBase.Count)
            {
                return;
            }

            int Selected = selectedChannel;

            channelNumbers.Clear();
            foreach (Channel Channel in InstrumentsBase[SelectedInst].Channels)
            {
                channelNumbers.Add(Channel.Number);
            }
            RaisePropertyChanged("ChannelNumbers");

            // Falls back to channel 0 when the old index is beyond the new list, for example index
            // 3 on a two-channel instrument.
            if (Selected < channelNumbers.Count)
            {
                SelectedChannel = Selected;
            }
            else
            {
                SelectedChannel = 0;
            }
       
            UpdateMeasurementType();
}

        /// <summary>
        /// Update the measurements combo list on initial load
        /// </summary>
        private void UpdateMeasurementType()
        {
            // The channel index is used directly as a position in the Channels list.
            if (selectedInst < 0 || selectedInst >= InstrumentsBase.Count || selectedChannel >= InstrumentsBase[selectedInst].Channels.Count || selectedChannel < 0)
            {
                return;
            }

            // Saved so the selected measurement survives rebuilding the list.
            SequenceParameterType Selected = selectedMeasurement;
            MeasurementNames.Clear();

            // A channel's own units take precedence; otherwise the instrument-wide units are used.
            if (InstrumentsBase[selectedInst].Channels[selectedChannel].PrimaryUnits != "")
            {
                measurementNames.Add(InstrumentsBase[selectedInst].Channels[selectedChannel].PrimaryUnits);

            }
            else
            {
                measurementNames.Add(InstrumentsBase[selectedInst].InstrumentSettings.PrimaryUnits);
            }


            if (InstrumentsBase[selectedInst].Channels[selectedChannel].SecondaryUnits != "")
            {
                measurementNames.Add(InstrumentsBase[selectedInst].Channels[selectedChannel].SecondaryUnits);

            }
            else
            {
                measurementNames.Add(InstrumentsBase[selectedInst].InstrumentSettings.SecondaryUnits);
            }

            RaisePropertyChanged("MeasurementNames");
            SelectedMeasurement = Selected;
           }

        #endregion

        #region Public Functions

        /// <summary>
        /// Add a measurement step to the list
        /// </summary>
        /// <param name="stepParams"></param>
        public void AddStep(StepBase stepParams)
        {
            // The instrument returns the index of the new step, which becomes the selection.
            SelectedStep = mainModel.InstrumentsBase[selectedInst].AddStep(selectedChannel, selectedMeasurement, stepParams, selectedStep);
            // Tells the instrument that its steps changed.
            mainModel.InstrumentsBase[selectedInst].SendNewStepFlag();
            RaisePropertyChanged("NewDataFlag");
            RaisePropertyChanged("Steps"); 

        }

        /// <summary>
        /// Delete all the steps for the currently selected instrument and channel.
        /// </summary>
        public void DeleteSteps()
        {
            // An out-of-range instrument or channel index is ignored, so deleting with nothing
            // selected does nothing.
            try
            {
                mainModel.InstrumentsBase[selectedInst].ClearChannelSteps(selectedChannel);
                // Steps may be null when the selection is incomplete.
                Steps?.Clear();
                
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentOutOfRangeException)
            {
                //nothing to do
            }
           // Raised even after a failed delete, so bound views always refresh.
           RaisePropertyChanged("NewDataFlag");
            RaisePropertyChanged("Steps");
            
        }
        #endregion




    }

    /// <summary>
    /// Base Class incorporating Generic properties and functions
    /// </summary>
    [Serializable()]
    [System.Xml.Serialization.XmlInclude(typeof(StepStep))]
    [System.Xml.Serialization.XmlInclude(typeof(RampStep))]
    [System.Xml.Serialization.XmlInclude(typeof(SineStep))]
    [System.Xml.Serialization.XmlInclude(typeof(SawStep))]
    [System.Xml.Serialization.XmlInclude(typeof(SquareStep))]
    public abstract class StepBase : ObservableObject
    {
        #region Members
        /// <summary>
        /// Start Amplitude for all step types.
        /// </summary>
        private double startAmplitude;

        /// <summary>
        /// Jump to Step Step Number
        /// </summary>
        private int jumpToStep = 1;

        /// <summary>
        /// End Amplitude for all step types
        /// </summary>
        private double endAmplitude;

        /// <summary>
        /// repeat copunt.
        /// </summary>
        private int repeatCount;

        /// <summary>
        /// The Number of the current step
        /// </summary>
        private int number;

        /// <summary>
        /// The duration of the step.
        /// </summary>
        private double duration;

        /// <summary>
        /// The name of the step.
        /// </summary>
        private string name;

        /// <summary>
        /// Step Type
        /// </summary>
        private SequenceStepType stepType;

        /// <summary>
        /// Insert new step on next event or at end of row.
        /// </summary>
        private bool insertStep;

        /// <summary>
        /// Declare that the step has an event action.
        /// </summary>
        private bool showEventAction = true;

        /// <summary>
        /// Specifies which event action position a step is using
        /// </summary>
        private SequenceEventActionPosition eventActionPosition;

        /// <summary>
        /// Event Condition
        /// </summary>
        private EventCondition selectedCondition;

        /// <summary>
        /// Event action
        /// </summary>
        private EventAction selectedAction;

        /// <summary>
        /// Jump channels
        /// </summary>
        private JumpChannels jumpChannels;

        #endregion

        /// <summary>
        /// Parameterless constructor required by the XML serialiser.
        /// </summary>
        public StepBase()
        {
        }

        /// <summary>
        /// Copy constructor to create a new instance as a duplicate of another step.
        /// </summary>
        /// <param name="source">Object to base properties on.</param>
        public StepBase(StepBase source)
        {
            // Copies only the common fields; Number, StepType and duration are not copied and are
            // set by the subclass or caller.
            StartAmplitude = source.StartAmplitude;
            EndAmplitude = source.EndAmplitude;
            Name = source.Name;
            SelectedCondition = source.SelectedCondition;
            SelectedAction = source.SelectedAction;
            InsertStep = source.InsertStep;
            JumpToStep = source.JumpToStep;
            RepeatCount = source.RepeatCount;
            ShowEventAction = source.ShowEventAction;
            EventActionPosition = source.EventActionPosition;
            JumpChannels = source.JumpChannels;
        }


        #region Public Properties
        /// <summary>
        /// Get or Sets the Starting Amplitude
        /// </summary>
        public virtual double StartAmplitude
        {
            get { return startAmplitude; }
            set { startAmplitude = value; }
        }

        /// <summary>
        /// Gets or Sets the Ending Amplitude
        /// </summary>
        public virtual double EndAmplitude
        {
            get { return endAmplitude; }
            set { endAmplitude = value; }
        }

        /// <summary>
        /// Gets or Sets the Jump to Step Step
        /// </summary>
        public int JumpToStep 
        {
            get { return jumpToStep; }
            set { jumpToStep = value; }
        }
        
        /// <summary>
        /// Gets or Sets the Repeat Count
        /// </summary>
        public int RepeatCount 
        {
            get { return repeatCount; }
            set { repeatCount = value; }
        }

        /// <summary>
        /// Gets or Sets the Step Number
        /// </summary>
        public int Number
        {
            get { return number; }
            set { number = value; }
        }

        public SequenceStepType StepType 
        {
            get { return stepType; }
            set { stepType = value; }
        }

        /// <summary>
        /// Gets or Sets the status of the Show Event Action
        /// </summary>
        public bool ShowEventAction 
        { 
            get { return showEventAction; }
            set { showEventAction = value; }
        }

        public SequenceEventActionPosition EventActionPosition 
        {
            get { return eventActionPosition; }
            set { eventActionPosition = value; }
        }

        /// <summary>
        /// Gets or Sets the Insert Step flag.
        /// </summary>
        [XmlIgnore()]
        public bool InsertStep
        {
            get { return insertStep; }
            set { insertStep = value; }
        }

        /// <summary>
        /// Gets or Sets the Selected Condition
        /// </summary>
        public EventCondition SelectedCondition
        {
            get { return selectedCondition; }
            set { selectedCondition = value; }
        }
        
        /// <summary>
        /// Gets or Sets the Selected Action
        /// </summary>
        public EventAction SelectedAction
        {
            get { return selectedAction; }
            set { selectedAction = value; }
        }
        
        /// <summary>
        /// Gets or Sets the name
        /// </summary>
        public string Name 
        {
            get { return name; }
            set { name = value; }
        }

        public JumpChannels JumpChannels
        {
            get { return jumpChannels; }
            set { jumpChannels = value; }
        }
        #endregion

        /// <summary>
        /// Interface for generic functions
        /// </summary>
        /// <param name="time">time</param>
        /// <param name="timeDivider">A divider to convert between ms and s. Default of 1000 to keep it uniform across the code.</param>
        /// <returns>Precise value of the measurement at the specified time.</returns>
        public abstract double GetPoint(double time, double timeDivider = 1000);

        /// <summary>
        /// Gets the maximum level.
        /// </summary>
        /// <returns>The maximum measurement value.</returns>
        public abstract double GetMaxLevel();

        /// <summary>
        /// Gets the minimum level.
        /// </summary>
        /// <returns>The minimum measurement value.</returns>
        public abstract double GetMinLevel();

        /// <summary>
        /// Gets the duration of a step
        /// </summary>
        /// <returns>The duration of the step</returns>
        public virtual double GetDuration()
        {
            return duration;
        }

        /// <summary>
        /// Gets the total duration of a step repeated up to RepeatCount
        /// </summary>
        /// <returns>The duration of the step</returns>
        public double GetTotalDuration()
        {
            // RepeatCount counts extra runs, so a 2 s step with RepeatCount 3 lasts 2 × 4 = 8 s.
            double duration = GetDuration();
            return duration * (RepeatCount + 1);
        }

        /// <summary>
        /// ToString override.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Shows the total duration including repeats, for example "1: Ramp: 8s".
            return string.Format("{0}: {1}: {2}s", Number, Name, GetTotalDuration());
        }


    }

    /// <summary>
    /// The Step class, inherits from the Step Base class.
    /// </summary>
    public class StepStep: StepBase
    {
        /// <summary>
        /// Delay before the step.
        /// </summary>
        private double delay;

        /// <summary>
        /// End Time
        /// </summary>
        private double endTime;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the StepStep class.
        /// </summary>
        public StepStep()
        {
            this.StepType = SequenceStepType.Step;
        }

        /// <summary>
        /// Copy constructor to create a new instance as a duplicate of another step.
        /// </summary>
        /// <param name="source">Object to base properties on.</param>
        public StepStep(StepBase source): base(source)
        {
            this.StepType = SequenceStepType.Step;
            // Exact type match only; copying from a different step kind keeps just the common
            // fields, with the type-specific ones at their defaults.
            if (source.GetType() == typeof(StepStep))
            {
                StepStep downCast = (StepStep)source;
                this.Delay = downCast.Delay;
                this.EndTime = downCast.EndTime;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or Sets the delay properties.
        /// </summary>
        public double Delay
        {
            get { return delay; }
            set { delay = value; }
        }

        /// <summary>
        /// Gets or Sets the EndTime properties.
        /// </summary>
        public double EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }
        

        #endregion

        /// <summary>
        /// Gets the duration of a step
        /// </summary>
        /// <returns>The duration of the step</returns>
        public override double GetDuration()
        {
            return Delay + EndTime;
        }

        /// <summary>
        /// Duplicates the class 
        /// </summary>
        /// <returns>Copy of class</returns>
        public StepStep Duplicate()
        {
            // Delay and EndTime were already copied by the copy constructor; the initialiser sets
            // them again.
            return new StepStep(this) { Delay = delay, EndTime = endTime };
        }

        /// <summary>
        /// Get the measured value at the specified time
        /// </summary>
        /// <returns>The measured value</returns>
        public override double GetPoint(double time, double timeDivider = 1000d)
        {

            // Holds StartAmplitude up to and including Delay, then EndAmplitude for the rest of
            // the step.
            if (time <= Delay)
            {
                return StartAmplitude;
            }
            else
            {
                return EndAmplitude;
            }
        }

        /// <summary>
        /// Gets the maximum level.
        /// </summary>
        /// <returns>The maximum measurement value.</returns>
        public override double GetMaxLevel()
        {
            if (StartAmplitude > EndAmplitude)
            {
                return StartAmplitude;
            }
            else
            {
                return EndAmplitude;
            }
        }

        /// <summary>
        /// Gets the minimum level.
        /// </summary>
        /// <returns>The minimum measurement value.</returns>
        public override double GetMinLevel()
        {
            if (StartAmplitude > EndAmplitude)
            {
                return EndAmplitude;
            }
            else
            {
                return StartAmplitude;
            }
        }
    }

    /// <summary>
    /// The Ramp class, inherits from the Step Base class.
    /// </summary>
    public class RampStep : StepBase
    {
        #region Members
        /// <summary>
        /// Delay before the ramp starts.
        /// </summary>
        private double delay;

        /// <summary>
        /// Length of time for the ramp to complete
        /// </summary>
        private double riseTime;

        /// <summary>
        /// End Time
        /// </summary>
        private double endTime;

        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the Ramp class.
        /// </summary>
        public RampStep()
        {
            StepType = SequenceStepType.Ramp;
        }

        /// <summary>
        /// Copy constructor to create a new instance as a duplicate of another step.
        /// </summary>
        /// <param name="source">Object to base properties on.</param>
        public RampStep(StepBase source): base(source)
        {
            this.StepType = SequenceStepType.Ramp;
            if (source.GetType() == typeof(RampStep))
            {
                RampStep downCast = (RampStep)source;
                this.Delay = downCast.Delay;
                this.EndTime = downCast.EndTime;
                this.RiseTime = downCast.RiseTime;
            }
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or Sets the delay properties.
        /// </summary>
        public double Delay
        {
            get { return delay; }
            set { delay = value; }
        }

        /// <summary>
        /// Gets or Sets the EndTime properties.
        /// </summary>
        public double EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }
        
        /// <summary>
        /// Gets or Sets the RiseTime properties.
        /// </summary>
        public double RiseTime
        {
            get { return riseTime; }
            set { riseTime = value; }
        }

        #endregion

        /// <summary>
        /// Gets the duration of a step
        /// </summary>
        /// <returns>The duration of the step</returns>
        public override double GetDuration()
        {
            // Total is delay, then rise, then hold; for example 1 + 2 + 3 = 6.
            return Delay + RiseTime + EndTime;
        }

        /// <summary>
        /// Duplicates the class 
        /// </summary>
        /// <returns>Copy of class</returns>
        public RampStep Duplicate()
        {
            return new RampStep(this) { Delay = delay, EndTime = endTime, RiseTime = riseTime };
        }

        /// <summary>
        /// Get the measured value at the specified time
        /// </summary>
        /// <returns>The measured value</returns>
        public override double GetPoint(double time, double timeDivider = 1000d)
        {

            // Before and at Delay the start level holds; after the rise the end level holds.
            if (time / timeDivider <= Delay)
            {
                return StartAmplitude;
            }
            else if (time / timeDivider <= Delay+RiseTime)
            {
                return StartAmplitude + (EndAmplitude - StartAmplitude) * (time / timeDivider - Delay) / RiseTime;
            }
            else
            {
                return EndAmplitude;
            }
        }

        /// <summary>
        /// Gets the maximum level.
        /// </summary>
        /// <returns>The maximum measurement value.</returns>
        public override double GetMaxLevel()
        {
            if (StartAmplitude > EndAmplitude)
            {
                return StartAmplitude;
            }
            else
            {
                return EndAmplitude;
            }
        }

        /// <summary>
        /// Gets the minimum level.
        /// </summary>
        /// <returns>The minimum measurement value.</returns>
        public override double GetMinLevel()
        {
            if (StartAmplitude > EndAmplitude)
            {
                return EndAmplitude;
            }
            else
            {
                return StartAmplitude;
            }
        }


    }
    
    /// <summary>
    /// The Sine class, inherits from the Step Base class.
    /// </summary>
    public class SineStep: StepBase
    {
        #region Members
        /// <summary>
        /// Frequency of the waveform.
        /// </summary>
        private double frequency = 1;

        /// <summary>
        /// Start phase in degrees.
        /// </summary>
        private double startPhase;

        /// <summary>
        /// Step duration.
        /// </summary>
        private double time;

        /// <summary>
        /// Number of cycles in a step.
        /// </summary>
        private double numCycles;

        /// <summary>
        /// Amplitude of the waveform.
        /// </summary>
        private double amplitude;

        /// <summary>
        /// Offset of the waveform.
        /// </summary>
        private double offset;

        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the SineStep class.
        /// </summary>
        public SineStep()
        {
            StepType = SequenceStepType.Sine;
        }

        /// <summary>
        /// Copy constructor to create a new instance as a duplicate of another step.
        /// </summary>
        /// <param name="source">Object to base properties on.</param>
        public SineStep(StepBase source): base(source)
        {
            this.StepType = SequenceStepType.Sine;
            if (source.GetType() == typeof(SineStep))
            {
                SineStep downCast = (SineStep)source;
                this.StartPhase = downCast.StartPhase;
                this.Time = downCast.Time;
                this.NumCycles = downCast.NumCycles;
                this.Frequency = downCast.Frequency;
                this.Amplitude = downCast.Amplitude;
                this.Offset = downCast.Offset;
            }
        }

        #endregion
        #region Public Properties


        /// <summary>
        /// Gets or Sets the StartPhase properties.
        /// </summary>
        public double StartPhase
        {
            get { return startPhase; }
            set { startPhase = value; }
        }

        /// <summary>
        /// Gets or Sets the Time properties.
        /// </summary>
        public double Time
        {
            get { return time; }
            set { time = value; }
        }

        /// <summary>
        /// Gets or Sets the NumCycles properties.
        /// </summary>
        public double NumCycles
        {
            get { return numCycles; }
            set { numCycles = value; }
        }

        /// <summary>
        /// Gets or Sets the Frequency properties.
        /// </summary>
        public double Frequency
        {
            get { return frequency; }
            set { frequency = value; }
        }

        /// <summary>
        /// Gets or Sets the Amplitude properties.
        /// </summary>
        public double Amplitude
        {
            get { return amplitude; }
            set { amplitude = value; }
        }

        /// <summary>
        /// Gets or Sets the Offset properties.
        /// </summary>
        public double Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        /// <summary>
        /// Gets the Starting Amplitude
        /// </summary>
        public override double StartAmplitude
        {
            // Adding 2π does not change the sine, so this is the waveform value at the start phase
            // in degrees; for example a 90° phase gives Offset plus Amplitude.
            get { return offset + (amplitude * Math.Sin(((startPhase*Math.PI)/180) + (2*Math.PI))) ; }
          }

        #endregion
        /// <summary>
        /// Gets the duration of a step
        /// </summary>
        /// <returns>The duration of the step</returns>
        public override double GetDuration()
        {
            return Time;
        }

        /// <summary>
        /// Duplicates the class 
        /// </summary>
        /// <returns>Copy of class</returns>
        public SineStep Duplicate()
        {
            return new SineStep(this) { StartPhase = StartPhase, Time = Time, NumCycles = NumCycles, Frequency = Frequency, Amplitude = Amplitude, Offset = Offset };
        }

        /// <summary>
        /// Get the measured value at the specified time
        /// </summary>
        /// <returns>The measured value</returns>
        public override double GetPoint(double time, double timeDivider = 1000d)
        {
            // time is divided by timeDivider (default 1000), so a time of 500 at 1 Hz is half a
            // cycle.
            return Offset + Amplitude * Math.Sin(StartPhase * Math.PI / 180 + 2 * Math.PI * (time / timeDivider) * Frequency);
        }

        /// <summary>
        /// Gets the maximum level.
        /// </summary>
        /// <returns>The maximum measurement value.</returns>
        public override double GetMaxLevel()
        {
            // A negative Amplitude swaps the peaks, so the larger of Offset plus or minus
            // Amplitude is returned.
            if (Amplitude + Offset > Offset - Amplitude)
            {
                return Amplitude + Offset;
            }
            else
            {
                return Offset - Amplitude;
            }
        }

        /// <summary>
        /// Gets the minimum level.
        /// </summary>
        /// <returns>The minimum measurement value.</returns>
        public override double GetMinLevel()
        {
            if (Amplitude + Offset > Offset - Amplitude)
            {
                return Offset - Amplitude;
            }
            else
            {
                return Amplitude + Offset;
            }
        }


    }
    /// <summary>
    /// The SAW class, inherits from the Step Base class.
    /// </summary>
    public class SawStep: StepBase
    {
        #region Members
        /// <summary>
        /// Frequency of the waveform.
        /// </summary>
        private double frequency = 1;

        /// <summary>
        /// Start phase in degrees.
        /// </summary>
        private double startPhase;

        /// <summary>
        /// Step duration.
        /// </summary>
        private double time;

        /// <summary>
        /// Number of cycles in a step.
        /// </summary>
        private double numCycles;

        /// <summary>
        /// Amplitude of the waveform.
        /// </summary>
        private double amplitude;

        /// <summary>
        /// Offset of the waveform.
        /// </summary>
        private double offset;

        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the SawStep class.
        /// </summary>
        public SawStep()
        {
            StepType = SequenceStepType.Saw;
        }

        /// <summary>
        /// Copy constructor to create a new instance as a duplicate of another step.
        /// </summary>
        /// <param name="source">Object to base properties on.</param>
        public SawStep(StepBase source): base(source)
        {
            this.StepType = SequenceStepType.Saw;
            if (source.GetType() == typeof(SawStep))
            {
                SawStep downCast = (SawStep)source;
                this.StartPhase = downCast.StartPhase;
                this.Time = downCast.Time;
                this.NumCycles = downCast.NumCycles;
                this.Frequency = downCast.Frequency;
                this.Amplitude = downCast.Amplitude;
                this.Offset = downCast.Offset;
            }
        }

        #endregion
        #region Public Properties


        /// <summary>
        /// Gets or Sets the StartPhase properties.
        /// </summary>
        public double StartPhase
        {
            get { return startPhase; }
            set { startPhase = value; }
        }

        /// <summary>
        /// Gets or Sets the Time properties.
        /// </summary>
        public double Time
        {
            get { return time; }
            set { time = value; }
        }

        /// <summary>
        /// Gets or Sets the NumCycles properties.
        /// </summary>
        public double NumCycles
        {
            get { return numCycles; }
            set { numCycles = value; }
        }

        /// <summary>
        /// Gets or Sets the Frequency properties.
        /// </summary>
        public double Frequency
        {
            get { return frequency; }
            set { frequency = value; }
        }

        /// <summary>
        /// Gets or Sets the Amplitude properties.
        /// </summary>
        public double Amplitude
        {
            get { return amplitude; }
            set { amplitude = value; }
        }

        /// <summary>
        /// Gets or Sets the Offset properties.
        /// </summary>
        public double Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        /// <summary>
        /// Gets the Starting Amplitude
        /// </summary>
        public override double StartAmplitude
        {
            // Taken as the waveform value at time 0, with a divider of 1.
            get { return GetPoint(0, 1); }
        }

        #endregion
        /// <summary>
        /// Gets the duration of a step
        /// </summary>
        /// <returns>The duration of the step</returns>
        public override double GetDuration()
        {
            return Time;
        }

        /// <summary>
        /// Duplicates the class 
        /// </summary>
        /// <returns>Copy of class</returns>
        public SawStep Duplicate()
        {
            return new SawStep(this) { StartPhase = StartPhase, Time = Time, NumCycles = NumCycles, Frequency = Frequency, Amplitude = Amplitude, Offset = Offset };
        }

        /// <summary>
        /// Get the measured value at the specified time
        /// </summary>
        /// <returns>The measured value</returns>
        public override double GetPoint(double time, double timeDivider = 1000d)
        {
           // The 270° phase shift plus the absolute value of the remainder minus half a period
           // form a triangle between Offset minus Amplitude and Offset plus Amplitude; for example
           // 1 Hz, phase 0 and time 0 gives Offset.
           return Offset + Amplitude * (4 * Frequency * Math.Abs((((StartPhase + 270) / (360 * Frequency)) + time / timeDivider) % ((1d / (Frequency))) - (0.5d / Frequency))) - (1 * Amplitude);

        }

        /// <summary>
        /// Gets the maximum level.
        /// </summary>
        /// <returns>The maximum measurement value.</returns>
        public override double GetMaxLevel()
        {
            if (Amplitude + Offset > Offset - Amplitude)
            {
                return Amplitude + Offset;
            }
            else
            {
                return Offset - Amplitude;
            }
        }

        /// <summary>
        /// Gets the minimum level.
        /// </summary>
        /// <returns>The minimum measurement value.</returns>
        public override double GetMinLevel()
        {
            if (Amplitude + Offset > Offset - Amplitude)
            {
                return Offset - Amplitude;
            }
            else
            {
                return Amplitude + Offset;
            }
        }
    }

    /// <summary>
    /// The Square class, inherits from the Step Base class.
    /// </summary>
    public class SquareStep: StepBase
    {
        #region Members
        /// <summary>
        /// Start phase in degrees.
        /// </summary>
        private double startPhase;

        /// <summary>
        /// First amplitude level.
        /// </summary>
        private double amplitude1;

        /// <summary>
        /// Second amplitude level.
        /// </summary>
        private double amplitude2;

        /// <summary>
        /// Time spent at the first amplitude.
        /// </summary>
        private double amplitude1Time;


        /// <summary>
        /// Time spent at the second amplitude.
        /// </summary>
        private double amplitude2Time;

        /// <summary>
        /// Step duration.
        /// </summary>
        private double time;

        /// <summary>
        /// Number of cycles in a step.
        /// </summary>
        private double numCycles;

        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the SquareStep class.
        /// </summary>
        public SquareStep()
        {
            StepType = SequenceStepType.Square;
        }

        /// <summary>
        /// Copy constructor to create a new instance as a duplicate of another step.
        /// </summary>
        /// <param name="source">Object to base properties on.</param>
        public SquareStep(StepBase source): base(source)
        {
            this.StepType = SequenceStepType.Square;
            if (source.GetType() == typeof(SquareStep))
            {
                SquareStep downCast = (SquareStep)source;
                this.StartPhase = downCast.StartPhase;
                this.Amplitude1 = downCast.Amplitude1;
                this.Amplitude2 = downCast.Amplitude2;
                this.Amplitude1Time = downCast.Amplitude1Time;
                this.Amplitude2Time = downCast.Amplitude2Time;
                this.Time = downCast.Time;
                this.NumCycles = downCast.NumCycles;
            }
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or Sets the StartPhase properties.
        /// </summary>
        public double StartPhase
        {
            get { return startPhase; }
            set { startPhase = value; }
        }

        /// <summary>
        /// Gets or Sets the Amplitude1 properties.
        /// </summary>
        public double Amplitude1
        {
            get { return amplitude1; }
            set { amplitude1 = value; }
        }

        /// <summary>
        /// Gets or Sets the Amplitude2 properties.
        /// </summary>
        public double Amplitude2
        {
            get { return amplitude2; }
            set { amplitude2 = value; }
        }

        /// <summary>
        /// Gets or Sets the Amplitude1Time properties.
        /// </summary>
        public double Amplitude1Time
        {
            get { return amplitude1Time; }
            set { amplitude1Time = value; }
        }

        /// <summary>
        /// Gets or Sets the Amplitude2Time properties.
        /// </summary>
        public double Amplitude2Time
        {
            get { return amplitude2Time; }
            set { amplitude2Time = value; }
        }
        
        /// <summary>
        /// Gets or Sets the Time properties.
        /// </summary>
        public double Time
        {
            get { return time; }
            set { time = value; }
        }

        /// <summary>
        /// Gets or Sets the NumCycles properties.
        /// </summary>
        public double NumCycles
        {
            get { return numCycles; }
            set { numCycles = value; }
        }
        #endregion
        /// <summary>
        /// Gets the duration of a step
        /// </summary>
        /// <returns>The duration of the step</returns>
        public override double GetDuration()
        {
            return Time;
        }

        /// <summary>
        /// Gets the Starting Amplitude
        /// </summary>
        public override double StartAmplitude
        {
            // Taken as the waveform value at time 0, with a divider of 1.
            get { return GetPoint(0, 1); }
        }
        
        /// <summary>
        /// Duplicates the class 
        /// </summary>
        /// <returns>Copy of class</returns>
        public SquareStep Duplicate()
        {
            return new SquareStep(this) { StartPhase = StartPhase, Time = Time, Amplitude1 = Amplitude1, Amplitude2 = Amplitude2, Amplitude1Time=Amplitude1Time,Amplitude2Time=Amplitude2Time };
        }

        /// <summary>
        /// Get the measured value at the specified time
        /// </summary>
        /// <returns>The measured value</returns>
        public override double GetPoint(double time, double timeDivider = 1000d)
        {
            // The remainder keeps the sign of StartPhase, so negative phases stay negative.
            double starPhase = StartPhase % 360; //first constrain to a cycle;
            // One period is the time at the first level plus the time at the second.
            double squarePeriod = amplitude1Time + amplitude2Time; //get period
            // The phase becomes a time offset inside the period; for example 90° with a 4 s period
            // gives 1 s.
            double constrainedStartPhase = (starPhase / 360d) * squarePeriod; //constrain start phase to this period in seconds

            if (((time / timeDivider + constrainedStartPhase) % squarePeriod) < amplitude1Time)
            {
                return amplitude1;
            }
            else
            {
                return amplitude2;
            }
        }

        /// <summary>
        /// Gets the maximum level.
        /// </summary>
        /// <returns>The maximum measurement value.</returns>
        public override double GetMaxLevel()
        {
            // Ties return Amplitude2, which is the same value.
            if (Amplitude1 > Amplitude2)
            {
                return Amplitude1;
            }
            else
            {
                return Amplitude2;
            }
        }

        /// <summary>
        /// Gets the minimum level.
        /// </summary>
        /// <returns>The minimum measurement value.</returns>
        public override double GetMinLevel()
        {
            if (Amplitude1 > Amplitude2)
            {
                return Amplitude2;
            }
            else
            {
                return Amplitude1;
            }
        }


    }
    /// <summary>
    /// Class to store event details for on the fly update to the steps
    /// </summary>
    class StepEvent : Step
    {
        /// <summary>
        /// The channel the event is for
        /// </summary>
        private int channelNumber;

        /// <summary>
        /// The type of measurement
        /// </summary>
        private SequenceParameterType measurementType;

        /// <summary>
        /// The threshold value of the event
        /// </summary>
        private double threshold;

        /// <summary>
        /// The step or time to jump to if the condition is met.
        /// </summary>
        private double jumpToTime;

        /// <summary>
        /// Selected condition to trigger the event
        /// </summary>
        private EventCondition selectedCondition;

        /// <summary>
        /// Selected action to perform when the event is triggered.
        /// </summary>
        private EventAction selectedAction;

        /// <summary>
        /// Jump Channels
        /// </summary>
        private JumpChannels jumpChannels;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="stepTime">The step time</param>
        /// <param name="channelNumber">The event channel</param>
        /// <param name="measurementType">Measurement being handled</param>
        /// <param name="threshold">The threshold value</param>
        /// <param name="jumpToTime">Step or time to jump to</param>
        /// <param name="selectedCondition">Event condition</param>
        /// <param name="selectedAction">Event action</param>
        /// <param name="jumpChannels">Jump channels</param>
    public StepEvent(double stepTime, int channelNumber, SequenceParameterType measurementType, double threshold, EventCondition selectedCondition, EventAction selectedAction, double jumpToTime, JumpChannels jumpChannels)
            : base(stepTime)
        {
            // Holds one event's trigger rule: when the measurement on the channel meets the
            // condition against the threshold, the action runs, with jumpToTime as its target.
            this.channelNumber = channelNumber;
            this.measurementType = measurementType;
            this.threshold = threshold;
            this.jumpToTime = jumpToTime;
            this.selectedCondition = selectedCondition;
            this.selectedAction = selectedAction;
            this.jumpChannels = jumpChannels;
            // Logs every event at creation so each trigger rule can be traced.
            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "NewStepEvent", string.Format("StepTime: {0} Channel: {1} MeasType: {2} Threshold: {3} Condition: {4} Action: {5} JumpToTime: {6} JumpChs {7}", stepTime, channelNumber, measurementType, threshold, selectedCondition, selectedAction, jumpToTime, this.jumpChannels));
        }

        #region Public Properties
        /// <summary>
        /// Gets or sets the Channel number.
        /// </summary>
        public int ChannelNumber
        {
            get { return channelNumber; }
            set { channelNumber = value; }
        }

        /// <summary>
        /// Gets or sets the measurement type.
        /// </summary>
        public SequenceParameterType MeasurementType
        {
            get { return measurementType; }
            set { measurementType = value; }
        }

        /// <summary>
        /// The threshold for the event conditions.
        /// </summary>
        public double Threshold
        {
            get { return threshold; }
            set { threshold = value; }
        }

        /// <summary>
        /// The step or time to jump to if the event occurs
        /// </summary>
        public double JumpToTime
        {
            get { return jumpToTime; }
            set { jumpToTime = value; }
        }
        
        /// <summary>
        /// What sort of condition to check for
        /// </summary>
        public EventCondition SelectedCondition
        {
            get { return selectedCondition; }
            set { selectedCondition = value; }
        }
        
        /// <summary>
        /// The action to take if the event occurs
        /// </summary>
        public EventAction SelectedAction
        {
            get { return selectedAction; }
            set { selectedAction = value; }
        }
        
        public JumpChannels JumpChannels
        {
            get { return jumpChannels; }
            set { jumpChannels = value; }
        }
        #endregion
    }
}
