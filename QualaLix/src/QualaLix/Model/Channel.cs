using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using MvvmHelper;

namespace QualaLix.Model
{
    /// <summary>
    /// One output channel of an instrument: the last readings, set points, units and status flags
    /// read back by the poll loop, the channel's four step lists and its sequence run state.
    /// Each value raises its change only when it changes, because the poll loop assigns them again
    /// on every pass and InstrumentBase logs each flag change.
    /// </summary>
    public class Channel : ObservableObject
    {
        #region Members
        /// <summary>
        /// Channel number, starting at 1.
        /// </summary>
        private readonly int number;

        private bool isOn;

        /// <summary>
        /// A channel counts as enabled until the instrument says otherwise.
        /// </summary>
        private bool isEnabled = true;

        private double primaryValue;
        private double secondaryValue;
        private double setPrimary;
        private double setSecondary;
        private string primaryUnits = "";
        private string secondaryUnits = "";

        private bool isCV;
        private bool isCC;
        private bool isCP;
        private bool isOVP;
        private bool isOCP;
        private bool isOTP;
        private bool isOPP;
        private bool isFault;
        private bool isTrip;
        private bool isTripLink;
        private bool isSenseTrip;
        private bool isDropOut;
        private bool isInputLimiting;
        private bool isInputSaturated;
        private bool isInputDisabled;
        private bool isPower600WWarning;

        /// <summary>
        /// The step lists, one per sequence parameter type.
        /// </summary>
        private readonly Dictionary<SequenceParameterType, List<StepBase>> steps = new Dictionary<SequenceParameterType, List<StepBase>>
        {
            { SequenceParameterType.Primary, new List<StepBase>() },
            { SequenceParameterType.Secondary, new List<StepBase>() },
            { SequenceParameterType.EventPrimary, new List<StepBase>() },
            { SequenceParameterType.EventSecondary, new List<StepBase>() }
        };
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the Channel class.
        /// </summary>
        /// <param name="number">The channel number, starting at 1.</param>
        public Channel(int number)
        {
            this.number = number;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the channel number, starting at 1.
        /// </summary>
        public int Number
        {
            get { return number; }
        }

        /// <summary>
        /// Gets or sets whether the output is on.
        /// </summary>
        public bool IsOn
        {
            get { return isOn; }
            set
            {
                if (isOn != value)
                {
                    isOn = value;
                    RaisePropertyChanged(nameof(IsOn));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the channel is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    RaisePropertyChanged(nameof(IsEnabled));
                }
            }
        }

        /// <summary>
        /// Gets or sets the last measured primary value.
        /// </summary>
        public double PrimaryValue
        {
            get { return primaryValue; }
            set
            {
                if (primaryValue != value)
                {
                    primaryValue = value;
                    RaisePropertyChanged(nameof(PrimaryValue));
                }
            }
        }

        /// <summary>
        /// Gets or sets the last measured secondary value.
        /// </summary>
        public double SecondaryValue
        {
            get { return secondaryValue; }
            set
            {
                if (secondaryValue != value)
                {
                    secondaryValue = value;
                    RaisePropertyChanged(nameof(SecondaryValue));
                }
            }
        }

        /// <summary>
        /// Gets or sets the primary set point read back from the instrument.
        /// </summary>
        public double SetPrimary
        {
            get { return setPrimary; }
            set
            {
                if (setPrimary != value)
                {
                    setPrimary = value;
                    RaisePropertyChanged(nameof(SetPrimary));
                }
            }
        }

        /// <summary>
        /// Gets or sets the secondary set point read back from the instrument.
        /// </summary>
        public double SetSecondary
        {
            get { return setSecondary; }
            set
            {
                if (setSecondary != value)
                {
                    setSecondary = value;
                    RaisePropertyChanged(nameof(SetSecondary));
                }
            }
        }

        /// <summary>
        /// Gets or sets the primary units read back from the instrument; empty until then.
        /// </summary>
        public string PrimaryUnits
        {
            get { return primaryUnits; }
            set
            {
                if (primaryUnits != value)
                {
                    primaryUnits = value;
                    RaisePropertyChanged(nameof(PrimaryUnits));
                }
            }
        }

        /// <summary>
        /// Gets or sets the secondary units read back from the instrument; empty until then.
        /// </summary>
        public string SecondaryUnits
        {
            get { return secondaryUnits; }
            set
            {
                if (secondaryUnits != value)
                {
                    secondaryUnits = value;
                    RaisePropertyChanged(nameof(SecondaryUnits));
                }
            }
        }

        /// <summary>
        /// Always reads false. Only its change notification is used: SendReset raises it and the
        /// instrument answers with its reset command.
        /// </summary>
        public bool Reset
        {
            get { return false; }
        }

        /// <summary>
        /// Times the LSR, ISR and ITR status registers were last read.
        /// </summary>
        public DateTime LsrLastUpdate { get; set; }
        public DateTime IsrLastUpdate { get; set; }
        public DateTime ItrLastUpdate { get; set; }
        #endregion

        #region Status Flags
        // Status flags decoded from the LSR, ISR and ITR registers.
        public bool IsCV
        {
            get { return isCV; }
            set
            {
                if (isCV != value)
                {
                    isCV = value;
                    RaisePropertyChanged(nameof(IsCV));
                }
            }
        }

        public bool IsCC
        {
            get { return isCC; }
            set
            {
                if (isCC != value)
                {
                    isCC = value;
                    RaisePropertyChanged(nameof(IsCC));
                }
            }
        }

        public bool IsCP
        {
            get { return isCP; }
            set
            {
                if (isCP != value)
                {
                    isCP = value;
                    RaisePropertyChanged(nameof(IsCP));
                }
            }
        }

        public bool IsOVP
        {
            get { return isOVP; }
            set
            {
                if (isOVP != value)
                {
                    isOVP = value;
                    RaisePropertyChanged(nameof(IsOVP));
                }
            }
        }

        public bool IsOCP
        {
            get { return isOCP; }
            set
            {
                if (isOCP != value)
                {
                    isOCP = value;
                    RaisePropertyChanged(nameof(IsOCP));
                }
            }
        }

        public bool IsOTP
        {
            get { return isOTP; }
            set
            {
                if (isOTP != value)
                {
                    isOTP = value;
                    RaisePropertyChanged(nameof(IsOTP));
                }
            }
        }

        public bool IsOPP
        {
            get { return isOPP; }
            set
            {
                if (isOPP != value)
                {
                    isOPP = value;
                    RaisePropertyChanged(nameof(IsOPP));
                }
            }
        }

        public bool IsFault
        {
            get { return isFault; }
            set
            {
                if (isFault != value)
                {
                    isFault = value;
                    RaisePropertyChanged(nameof(IsFault));
                }
            }
        }

        public bool IsTrip
        {
            get { return isTrip; }
            set
            {
                if (isTrip != value)
                {
                    isTrip = value;
                    RaisePropertyChanged(nameof(IsTrip));
                }
            }
        }

        public bool IsTripLink
        {
            get { return isTripLink; }
            set
            {
                if (isTripLink != value)
                {
                    isTripLink = value;
                    RaisePropertyChanged(nameof(IsTripLink));
                }
            }
        }

        public bool IsSenseTrip
        {
            get { return isSenseTrip; }
            set
            {
                if (isSenseTrip != value)
                {
                    isSenseTrip = value;
                    RaisePropertyChanged(nameof(IsSenseTrip));
                }
            }
        }

        public bool IsDropOut
        {
            get { return isDropOut; }
            set
            {
                if (isDropOut != value)
                {
                    isDropOut = value;
                    RaisePropertyChanged(nameof(IsDropOut));
                }
            }
        }

        public bool IsInputLimiting
        {
            get { return isInputLimiting; }
            set
            {
                if (isInputLimiting != value)
                {
                    isInputLimiting = value;
                    RaisePropertyChanged(nameof(IsInputLimiting));
                }
            }
        }

        public bool IsInputSaturated
        {
            get { return isInputSaturated; }
            set
            {
                if (isInputSaturated != value)
                {
                    isInputSaturated = value;
                    RaisePropertyChanged(nameof(IsInputSaturated));
                }
            }
        }

        public bool IsInputDisabled
        {
            get { return isInputDisabled; }
            set
            {
                if (isInputDisabled != value)
                {
                    isInputDisabled = value;
                    RaisePropertyChanged(nameof(IsInputDisabled));
                }
            }
        }

        public bool IsPower600WWarning
        {
            get { return isPower600WWarning; }
            set
            {
                if (isPower600WWarning != value)
                {
                    isPower600WWarning = value;
                    RaisePropertyChanged(nameof(IsPower600WWarning));
                }
            }
        }
        #endregion

        #region Sequence State
        /// <summary>
        /// Gets the timed cues built by PrepareSequence, sorted by time in ms.
        /// </summary>
        public List<Step> CueList { get; } = new List<Step>();

        /// <summary>
        /// Gets the timed primary events built by PrepareSequence.
        /// </summary>
        public List<Step> PrimaryEventList { get; } = new List<Step>();

        /// <summary>
        /// Gets the timed secondary events built by PrepareSequence.
        /// </summary>
        public List<Step> SecondaryEventList { get; } = new List<Step>();

        /// <summary>
        /// Run-time indexes into CueList and the two event lists.
        /// </summary>
        public int CurrentSequenceStep { get; set; }
        public int CurrentPrimaryEventStep { get; set; }
        public int CurrentSecondaryEventStep { get; set; }

        /// <summary>
        /// Run timing; the elapsed time is measured from SequenceStartTime.
        /// </summary>
        public DateTime SequenceStartTime { get; set; }
        public DateTime OriginalSequenceStartTime { get; set; }
        public DateTime SequencePauseTime { get; set; }

        /// <summary>
        /// Gets or sets how often the whole channel sequence is repeated.
        /// </summary>
        public int SequenceRepeatCount { get; set; }

        /// <summary>
        /// Gets whether the primary step list, which gives primary cues, has any steps.
        /// </summary>
        public bool HasPrimarySteps
        {
            get { return steps[SequenceParameterType.Primary].Count > 0; }
        }

        /// <summary>
        /// Gets whether the secondary step list, which gives secondary cues, has any steps.
        /// </summary>
        public bool HasSecondarySteps
        {
            get { return steps[SequenceParameterType.Secondary].Count > 0; }
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Clears every status flag.
        /// </summary>
        public void ResetFlags()
        {
            IsCV = false;
            IsCC = false;
            IsCP = false;
            IsOVP = false;
            IsOCP = false;
            IsOTP = false;
            IsOPP = false;
            IsFault = false;
            IsTrip = false;
            IsTripLink = false;
            IsSenseTrip = false;
            IsDropOut = false;
            IsInputLimiting = false;
            IsInputSaturated = false;
            IsInputDisabled = false;
            IsPower600WWarning = false;
        }

        /// <summary>
        /// Asks the instrument to reset the channel's protection, through the Reset change.
        /// </summary>
        public void SendReset()
        {
            RaisePropertyChanged(nameof(Reset));
        }

        /// <summary>
        /// Gets the step list of a parameter type.
        /// </summary>
        public List<StepBase> GetSteps(SequenceParameterType parameterType)
        {
            return steps[parameterType];
        }

        /// <summary>
        /// Adds a step: inserted at selectedStep when the step's InsertStep is set and a step is
        /// selected (selectedStep is not -1), else appended.
        /// </summary>
        /// <returns>The index of the new step.</returns>
        public int AddStep(SequenceParameterType parameterType, StepBase stepParams, int selectedStep)
        {
            List<StepBase> list = steps[parameterType];
            int index = list.Count;
            if (stepParams.InsertStep && selectedStep >= 0)
                index = selectedStep;
            list.Insert(index, stepParams);
            Renumber(list);
            return index;
        }

        /// <summary>
        /// Replaces the step at index selectedStep.
        /// </summary>
        public void EditStep(SequenceParameterType parameterType, StepBase stepParams, int selectedStep)
        {
            List<StepBase> list = steps[parameterType];
            list[selectedStep] = stepParams;
            Renumber(list);
        }

        /// <summary>
        /// Removes the step at index selectedStep.
        /// </summary>
        public void DeleteStep(SequenceParameterType parameterType, int selectedStep)
        {
            List<StepBase> list = steps[parameterType];
            list.RemoveAt(selectedStep);
            Renumber(list);
        }

        /// <summary>
        /// A step cannot be removed while other steps of its list jump to it.
        /// </summary>
        /// <param name="referencedSteps">Receives the numbers of the steps that jump to it.</param>
        /// <returns>true if it can be removed</returns>
        public bool CanDeleteStep(SequenceParameterType parameterType, int selectedStep, ref string referencedSteps)
        {
            List<StepBase> list = steps[parameterType];
            List<string> referencing = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                // JumpToStep is a step number, starting at 1.
                if (i != selectedStep && list[i].SelectedAction == EventAction.JumpToStep && list[i].JumpToStep == selectedStep + 1)
                    referencing.Add((i + 1).ToString());
            }
            referencedSteps = string.Join(", ", referencing);
            return referencing.Count == 0;
        }

        /// <summary>
        /// Writes one step list, with its type and the channel's repeat count, to a sequence file.
        /// </summary>
        public void SaveSequence(string fileName, SequenceParameterType parameterType)
        {
            SequenceFile file = new SequenceFile
            {
                ParameterType = parameterType.ToString(),
                RepeatCount = SequenceRepeatCount,
                Steps = steps[parameterType]
            };
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                new XmlSerializer(typeof(SequenceFile)).Serialize(writer, file);
            }
        }

        /// <summary>
        /// Reads a sequence file into the step list it was saved from. Replacing also takes the
        /// file's repeat count; appending keeps the channel's and moves the loaded jump targets
        /// past the existing steps.
        /// </summary>
        public void OpenSequence(string fileName, bool append)
        {
            SequenceFile file;
            using (StreamReader reader = new StreamReader(fileName))
            {
                file = (SequenceFile)new XmlSerializer(typeof(SequenceFile)).Deserialize(reader);
            }
            List<StepBase> list = steps[(SequenceParameterType)Enum.Parse(typeof(SequenceParameterType), file.ParameterType)];
            if (append)
            {
                foreach (StepBase step in file.Steps)
                {
                    if (step.SelectedAction == EventAction.JumpToStep)
                        step.JumpToStep += list.Count;
                }
            }
            else
            {
                list.Clear();
                SequenceRepeatCount = file.RepeatCount;
            }
            list.AddRange(file.Steps);
            Renumber(list);
        }

        /// <summary>
        /// Clears all four step lists.
        /// </summary>
        public void ClearAllSteps()
        {
            foreach (List<StepBase> list in steps.Values)
                list.Clear();
        }

        /// <summary>
        /// Clears the step list of a parameter type.
        /// </summary>
        public void ClearSteps(SequenceParameterType parameterType)
        {
            steps[parameterType].Clear();
        }

        /// <summary>
        /// Returns true if any of the four step lists has steps.
        /// </summary>
        public bool IsAnySteps()
        {
            foreach (List<StepBase> list in steps.Values)
            {
                if (list.Count > 0)
                    return true;
            }
            return false;
        }
        #endregion

        #region Internal Functions
        /// <summary>
        /// Numbers the steps of a list from 1 in list order.
        /// </summary>
        private void Renumber(List<StepBase> list)
        {
            for (int i = 0; i < list.Count; i++)
                list[i].Number = i + 1;
        }
        #endregion
    }

    /// <summary>
    /// Contents of a sequence (.tbs) file: one step list, the list it belongs to and the channel's
    /// repeat count.
    /// </summary>
    public class SequenceFile
    {
        /// <summary>
        /// The SequenceParameterType name, written as XmlSerializer writes the enum. Kept as text
        /// because reflecting the enum loads its WPF colour attributes.
        /// </summary>
        public string ParameterType { get; set; }
        public int RepeatCount { get; set; }
        public List<StepBase> Steps { get; set; }
    }
}
