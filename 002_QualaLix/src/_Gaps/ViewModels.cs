// TEMPORARY compile stubs (throw null) for issue 8 (view models); the owner of that work replaces them with real code and deletes this file.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Instrument;
using MvvmDialogs.ViewModels;
using QualaLix.Model;

namespace QualaLix.ViewModel
{
    public class MainViewModel
    {
        public static MainViewModel Instance { get { throw null; } }
        public ObservableCollection<IDialogViewModel> Dialogs { get { throw null; } }
        public string Platform { get { throw null; } }
        public ICommand CloseHandler { get { throw null; } }
        public void CheckPortsOnStartUp() { throw null; }
    }

    // Only used as a cast target of ChannelPickerModel.PlotNumber and as a Dictionary key; no member names used.
    public enum Lines { }

    // Namespace not fixed by callers (GraphViewModel.cs imports QualaLix.Model, QualaLix.ViewModel, QualaLix.View, Utility, ...).
    public class ChannelPickerModel
    {
        public int PlotNumber { get { throw null; } }
        public System.Windows.Media.Color LineColor { get { throw null; } }
        public GraphSelection PlotSelection { get { throw null; } set { throw null; } }
        public int SelectedInst { get { throw null; } }
        public int SelectedChannel { get { throw null; } }
        public int SelectedMeasurement { get { throw null; } }
        public IList<string> MeasurementNames { get { throw null; } }
    }

    public static class ViewModelHelpers
    {
        public static void saveGraphAsCommonExecute(OxyPlot.PlotModel plotModel, ObservableCollection<IDialogViewModel> dialogs) { throw null; }
        public static void printGraphCommonExecute(OxyPlot.PlotModel plotModel) { throw null; }
    }

    public class NumericInputViewModel
    {
        public NumericInputViewModel(InstrumentHolderViewModel owner, bool primary, bool isModal) { throw null; }
        public string LabelText { get { throw null; } set { throw null; } }
        public double SetPoint { get { throw null; } set { throw null; } }
        public double Increment { get { throw null; } set { throw null; } }
        public Action<NumericInputViewModel> OnClose { get { throw null; } set { throw null; } }
        public Action<NumericInputViewModel> OnCloseRequest { get { throw null; } set { throw null; } }
        public void Close() { throw null; }
        public void Show(IList<IDialogViewModel> collection) { throw null; }
    }

    public class OtherMenuViewModel
    {
        public OtherMenuViewModel(InstrumentBase instrumentBase, ShowControls showControls, bool isModal) { throw null; }
        public Action<OtherMenuViewModel> OnCloseRequest { get { throw null; } set { throw null; } }
        public void Close() { throw null; }
        public void Show(IList<IDialogViewModel> collection) { throw null; }
    }

    public class OtherMenu2ViewModel
    {
        public OtherMenu2ViewModel(InstrumentBase instrumentBase, ShowControls showControls, bool isModal) { throw null; }
        public Action<OtherMenu2ViewModel> OnCloseRequest { get { throw null; } set { throw null; } }
        public void Close() { throw null; }
        public void Show(IList<IDialogViewModel> collection) { throw null; }
    }

    public class RampSettingViewModel : StepViewModelBase
    {
        public RampSettingViewModel(RampStep step, int jumpToStepMax, bool isModal = true) : base(isModal) { throw null; }
        public Action<RampSettingViewModel> OnUpdate { get { throw null; } set { throw null; } }
        public string Name { get { throw null; } set { throw null; } }
        public override EventCondition SelectedCondition { get { throw null; } set { throw null; } }
        public override EventAction SelectedAction { get { throw null; } set { throw null; } }
        public override bool ShowEventAction { get { throw null; } set { throw null; } }
        public override SequenceEventActionPosition EventActionPosition { get { throw null; } set { throw null; } }
    }

    public class SawSettingViewModel : StepViewModelBase
    {
        public SawSettingViewModel(SawStep step, int jumpToStepMax, bool isModal = true) : base(isModal) { throw null; }
        public Action<SawSettingViewModel> OnUpdate { get { throw null; } set { throw null; } }
        public string Name { get { throw null; } set { throw null; } }
        public override EventCondition SelectedCondition { get { throw null; } set { throw null; } }
        public override EventAction SelectedAction { get { throw null; } set { throw null; } }
        public override bool ShowEventAction { get { throw null; } set { throw null; } }
        public override SequenceEventActionPosition EventActionPosition { get { throw null; } set { throw null; } }
    }
}

