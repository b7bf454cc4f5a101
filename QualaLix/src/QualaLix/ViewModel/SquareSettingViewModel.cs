/*
 * Edits one square-wave step, exposing the two amplitudes, their durations, the total time and the
 * start phase of a SquareStep as bindable properties that read and write it directly. A new
 * SquareStep backs the adding constructor; the editing constructor wraps a given step, recomputes
 * its cycle count and raises change notifications. Changing either amplitude time or the total
 * time recomputes NumCycles as the number of full two-level periods in the total time. Insert,
 * update and add commands need a positive step duration, and each passes the view model to its
 * callback or closes the dialog.
 */
using MvvmDialogs.ViewModels;
using MvvmHelper;
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows.Input;
using QualaLix.Model;

namespace QualaLix.ViewModel
{
    public class SquareSettingViewModel : StepViewModelBase
    {
        override public EventCondition SelectedCondition { get => stepParams.SelectedCondition; set => stepParams.SelectedCondition = value; }
        override public EventAction SelectedAction
        {
            get => stepParams.SelectedAction;
            set
            {
                // IsJumpToStepEvent in the base class is computed from SelectedAction, so it is
                // re-raised on every change.
                stepParams.SelectedAction = value;
                RaisePropertyChanged("IsJumpToStepEvent");
            }
        }

        /// <summary>
        /// The step being edited; all model properties below read and write this object.
        /// </summary>
        private SquareStep stepParams;

        public SquareSettingViewModel(int jumpToStepMax, bool isModal = true) : base(isModal)
        {
            JumpToStepMax = jumpToStepMax;
            stepParams = new SquareStep();
            IsEdit = false;
            // IsNotEdit has no backing value of its own, so it is raised together with IsEdit.
            RaisePropertyChanged(nameof(IsEdit));
            RaisePropertyChanged(nameof(IsNotEdit));
            RaisePropertyChanged(nameof(JumpToStepMax));
            RaisePropertyChanged(nameof(JumpToStepToolTip));
        }

        public SquareSettingViewModel(SquareStep squareStep, int jumpToStepMax,  bool isModal = true) :base(isModal)
        {
            JumpToStepMax = jumpToStepMax;
            stepParams = squareStep;
            IsEdit = true;
            // NumCycles is rebuilt from the loaded times before the notifications below, so a
            // stored count that disagrees with them is replaced.
            UpdateNumCycles();
            RaisePropertyChanged(nameof(IsEdit));
            RaisePropertyChanged(nameof(IsNotEdit));
            RaisePropertyChanged(nameof(Amplitude1));
            RaisePropertyChanged(nameof(Amplitude2));
            RaisePropertyChanged(nameof(Amplitude1Time));
            RaisePropertyChanged(nameof(Time));
            RaisePropertyChanged(nameof(StartPhase));
            RaisePropertyChanged(nameof(Amplitude2Time));
            RaisePropertyChanged(nameof(SelectedCondition));
            RaisePropertyChanged(nameof(SelectedAction));
            RaisePropertyChanged(nameof(Name));
            RaisePropertyChanged(nameof(JumpToStep));
            RaisePropertyChanged(nameof(RepeatCount));
            RaisePropertyChanged(nameof(JumpToStepMax));
            RaisePropertyChanged(nameof(JumpToStepToolTip));
        }

        /// <summary>
        /// Each read builds a new RelayCommand whose can-execute check reads the current step
        /// duration.
        /// </summary>
        public ICommand InsertStep
        {
            get => new RelayCommand(InsertStepExecute, CanInsertStepExecute);
        }
        public ICommand UpdateStep
        {
            get => new RelayCommand(UpdateStepExecute, CanUpdateStepExecute);
        }
        public ICommand AddStep
        {
            get => new RelayCommand(AddStepExecute, CanAddStepExecute);
        }
        public ICommand CancelStep
        {
            get => new RelayCommand(CancelExecute, CanCancelExecute);
        }

        #region Model data

        public Action<SquareSettingViewModel> OnInsert { get; set; }

        public Action<SquareSettingViewModel> OnUpdate { get; set; }

        public Action<SquareSettingViewModel> OnAppend { get; set; }
        

        public double Amplitude1
        {
            get => stepParams.Amplitude1;
            set { stepParams.Amplitude1 = value; }
        }
        public double Amplitude2
        {
            get => stepParams.Amplitude2;
            set { stepParams.Amplitude2 = value; }
        }

        public double Amplitude1Time
        {
            get => stepParams.Amplitude1Time;
            // The first level's duration is one part of the period, so changing it recomputes
            // NumCycles.
            set { stepParams.Amplitude1Time = value; UpdateNumCycles(); }
        }

        public double Time
        {
            get => stepParams.Time;
            set { stepParams.Time = value; UpdateNumCycles(); }
        }

        public double NumCycles
        {
            get => stepParams.NumCycles;
            // Overwritten by UpdateNumCycles whenever Amplitude1Time, Amplitude2Time or Time
            // changes.
            set { stepParams.NumCycles = value; }
        }

        public double StartPhase
        {
            get => stepParams.StartPhase;
            set { stepParams.StartPhase = value; }
        }

        public double Amplitude2Time
        {
            get => stepParams.Amplitude2Time;
            set { stepParams.Amplitude2Time = value; UpdateNumCycles(); }
        }



        public int JumpToStep
        {
            get => stepParams.JumpToStep;
            set { stepParams.JumpToStep = value; }
        }

        public JumpChannels JumpChannels
        {
            get => stepParams.JumpChannels;
            set { stepParams.JumpChannels = value; }
        }

        public int RepeatCount
        {
            get => stepParams.RepeatCount;
            set { stepParams.RepeatCount = value; }
        }



        override public bool ShowEventAction
        {
            get => stepParams.ShowEventAction;
            set { stepParams.ShowEventAction = value; }
        }

        override public SequenceEventActionPosition EventActionPosition 
        {
            get => stepParams.EventActionPosition;
            set { stepParams.EventActionPosition = value; }
        }

        public string Name
        {
            get => stepParams.Name;
            set { stepParams.Name = value; }
        }

        public SquareStep StepParams 
        {
            get => stepParams;
            set => stepParams = value;
        }

        #endregion Model data

        #region Executes

        private void UpdateNumCycles()
        {
            // One period is the first level's time plus the second's, e.g. Time 6 with
            // Amplitude1Time 1 and Amplitude2Time 2 gives 6 / 3 = 2 cycles; the NumCycles setter
            // raises nothing, so the notification follows here.
            NumCycles = Time / (Amplitude1Time + Amplitude2Time);
            RaisePropertyChanged(nameof(NumCycles));
        }

        private void InsertStepExecute()
        {
            // The InsertStep flag is set on the step before the insert callback receives the view
            // model.
            stepParams.InsertStep = true;
            Insert();
        }

        private bool CanInsertStepExecute()
        {
            // Shared with update and add: a step whose duration is zero or negative keeps the
            // command disabled.
            return 0.0 < stepParams.GetDuration();
        }

        private void UpdateStepExecute()
        {
            // Update sets the same InsertStep flag as insert before its callback runs.
            stepParams.InsertStep = true;
            Update();
        }

        private bool CanUpdateStepExecute()
        {
            return 0.0 < stepParams.GetDuration();
        }

        private void AddStepExecute()
        {
            Append();
        }

        private bool CanAddStepExecute()
        {
            return 0.0 < stepParams.GetDuration();
        }

        private void CancelExecute()
        {
            // Cancel routes through the base RequestClose, letting OnCloseRequest decide how the
            // dialog closes.
            RequestClose();
        }

        private bool CanCancelExecute()
        {
            return true;
        }
        #endregion

        #region action handling

        protected virtual void Insert()
        {
            // When OnInsert is set, closing is left to that callback; otherwise the dialog closes
            // and no insert takes place here.
            if (OnInsert != null)
            {
                OnInsert(this);
            }
            else
            {
                this.Close();
            }
        }

        protected virtual void Append()
        {
            if (OnAppend != null)
            {
                OnAppend(this);
            }
            else
            {
                this.Close();
            }
        }

        protected virtual void Update()
        {
            if (OnUpdate != null)
            {
                OnUpdate(this);
            }
            else
            {
                this.Close();
            }
        }

        #endregion

    }
}
