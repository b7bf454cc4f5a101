// TEMPORARY compile stubs (throw null) for issue 4 (Channel, ChannelChanges); the owner of that work replaces them with real code and deletes this file.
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
    // Raises PropertyChanged with the names of its properties (see InstrumentBase.cs:95-182, ChannelViewModel.cs:62-170).
    public class Channel
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public Channel(int number) { throw null; }
        public int Number { get { throw null; } }
        public bool IsOn { get { throw null; } set { throw null; } }
        public bool IsEnabled { get { throw null; } set { throw null; } }
        public bool IsCV { get { throw null; } set { throw null; } }
        public bool IsCC { get { throw null; } set { throw null; } }
        public bool IsCP { get { throw null; } set { throw null; } }
        public bool IsOVP { get { throw null; } set { throw null; } }
        public bool IsOCP { get { throw null; } set { throw null; } }
        public bool IsOTP { get { throw null; } set { throw null; } }
        public bool IsOPP { get { throw null; } set { throw null; } }
        public bool IsFault { get { throw null; } set { throw null; } }
        public bool IsTrip { get { throw null; } set { throw null; } }
        public bool IsTripLink { get { throw null; } set { throw null; } }
        public bool IsSenseTrip { get { throw null; } set { throw null; } }
        public bool IsDropOut { get { throw null; } set { throw null; } }
        public bool IsInputLimiting { get { throw null; } set { throw null; } }
        public bool IsInputSaturated { get { throw null; } set { throw null; } }
        public bool IsInputDisabled { get { throw null; } set { throw null; } }
        public bool IsPower600WWarning { get { throw null; } set { throw null; } }
        public bool Reset { get { throw null; } }
        public double PrimaryValue { get { throw null; } set { throw null; } }
        public double SecondaryValue { get { throw null; } set { throw null; } }
        public double SetPrimary { get { throw null; } set { throw null; } }
        public double SetSecondary { get { throw null; } set { throw null; } }
        public string PrimaryUnits { get { throw null; } set { throw null; } }
        public string SecondaryUnits { get { throw null; } set { throw null; } }
        public DateTime LsrLastUpdate { get { throw null; } set { throw null; } }
        public DateTime IsrLastUpdate { get { throw null; } set { throw null; } }
        public DateTime ItrLastUpdate { get { throw null; } set { throw null; } }
        public List<Step> PrimaryEventList { get { throw null; } }
        public List<Step> SecondaryEventList { get { throw null; } }
        public List<Step> CueList { get { throw null; } }
        public int CurrentPrimaryEventStep { get { throw null; } set { throw null; } }
        public int CurrentSecondaryEventStep { get { throw null; } set { throw null; } }
        public int CurrentSequenceStep { get { throw null; } set { throw null; } }
        public DateTime SequenceStartTime { get { throw null; } set { throw null; } }
        public DateTime OriginalSequenceStartTime { get { throw null; } set { throw null; } }
        public DateTime SequencePauseTime { get { throw null; } set { throw null; } }
        public int SequenceRepeatCount { get { throw null; } set { throw null; } }
        public bool HasPrimarySteps { get { throw null; } }
        public bool HasSecondarySteps { get { throw null; } }
        public List<StepBase> GetSteps(SequenceParameterType parameterType) { throw null; }
        public int AddStep(SequenceParameterType parameterType, StepBase stepParams, int selectedStep) { throw null; }
        public void EditStep(SequenceParameterType parameterType, StepBase stepParams, int selectedStep) { throw null; }
        public void DeleteStep(SequenceParameterType parameterType, int selectedStep) { throw null; }
        public bool CanDeleteStep(SequenceParameterType parameterType, int selectedStep, ref string referencedSteps) { throw null; }
        public void SaveSequence(string fileName, SequenceParameterType parameterType) { throw null; }
        public void OpenSequence(string fileName, bool append) { throw null; }
        public void ClearAllSteps() { throw null; }
        public void ClearSteps(SequenceParameterType parameterType) { throw null; }
        public bool IsAnySteps() { throw null; }
        public void ResetFlags() { throw null; }
        public void SendReset() { throw null; }
    }

    public class ChannelChanges
    {
        public ChannelChanges(int channelNumber) { throw null; }
        public bool AnyChanges { get { throw null; } }
        public void Reset() { throw null; }
        public bool Enabled { get { throw null; } set { throw null; } }
        public bool IsOn { get { throw null; } set { throw null; } }
        public bool PrimaryValue { get { throw null; } set { throw null; } }
        public bool SecondaryValue { get { throw null; } set { throw null; } }
        public bool IsCV { get { throw null; } set { throw null; } }
        public bool IsCC { get { throw null; } set { throw null; } }
        public bool IsCP { get { throw null; } set { throw null; } }
        public bool IsOVP { get { throw null; } set { throw null; } }
        public bool IsOCP { get { throw null; } set { throw null; } }
        public bool IsOTP { get { throw null; } set { throw null; } }
        public bool IsOPP { get { throw null; } set { throw null; } }
        public bool IsTrip { get { throw null; } set { throw null; } }
        public bool IsTripLink { get { throw null; } set { throw null; } }
        public bool IsSenseTrip { get { throw null; } set { throw null; } }
        public bool IsDropOut { get { throw null; } set { throw null; } }
        public bool IsInputLimiting { get { throw null; } set { throw null; } }
        public bool IsInputSaturated { get { throw null; } set { throw null; } }
        public bool IsInputDisabled { get { throw null; } set { throw null; } }
        public bool IsPower600WWarning { get { throw null; } set { throw null; } }
    }

}
