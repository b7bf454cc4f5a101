/*
 * Edits one sine step, exposing the fields of a SineStep as bindable properties that read and
 * write the step directly. One constructor starts from a new SineStep for adding; the other wraps
 * an existing step, marks the view model as editing and raises change notifications for the loaded
 * values. Insert, update and add commands are enabled only while the step's duration is positive,
 * and each hands the view model to its callback, or closes the dialog when no callback is set.
 * Setting Period or Time recomputes NumCycles.
 */
using MvvmDialogs.ViewModels;
using MvvmHelper;
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows.Input;
using QualaLix.Model;

namespace QualaLix.ViewModel
{
    public class SineSettingViewModel : StepViewModelBase
    {
        override public EventCondition SelectedCondition { get => stepParams.SelectedCondition; set => stepParams.SelectedCondition = value; }
        override public EventAction SelectedAction
        {
            get => stepParams.SelectedAction;
            set
            {
                // The base class derives IsJumpToStepEvent from SelectedAction, so it must be
                // re-announced whenever the action changes.
                stepParams.SelectedAction = value;
                RaisePropertyChanged("IsJumpToStepEvent");
            }
        }

        /// <summary>
        /// The step being edited; every model property below reads and writes this object.
        /// </summary>
        private SineStep stepParams;

        public SineSettingViewModel(int jumpToStepMax, bool isModal = true) : base(isModal)
        {
            JumpToStepMax = jumpToStepMax;
            stepParams = new SineStep();
            IsEdit = false;
            // IsNotEdit is computed from IsEdit and has no setter of its own, so both names are
            // raised after IsEdit is assigned.
            RaisePropertyChanged(nameof(IsEdit));
            RaisePropertyChanged(nameof(IsNotEdit));
            RaisePropertyChanged(nameof(JumpToStepMax));
            RaisePropertyChanged(nameof(JumpToStepToolTip));
        }

        public SineSettingViewModel(SineStep sineStep, int jumpToStepMax,  bool isModal = true) :base(isModal)
        {
            JumpToStepMax = jumpToStepMax;
            stepParams = sineStep;
            IsEdit = true;
            RaisePropertyChanged(nameof(IsEdit));
            RaisePropertyChanged(nameof(IsNotEdit));
            RaisePropertyChanged(nameof(Amplitude));
            RaisePropertyChanged(nameof(Offset));
            RaisePropertyChanged(nameof(Period));
            RaisePropertyChanged(nameof(Time));
            RaisePropertyChanged(nameof(StartPhase));
            RaisePropertyChanged(nameof(NumCycles));
            RaisePropertyChanged(nameof(SelectedCondition));
            RaisePropertyChanged(nameof(SelectedAction));
            RaisePropertyChanged(nameof(Name));
            RaisePropertyChanged(nameof(JumpToStep));
            RaisePropertyChanged(nameof(RepeatCount));
            RaisePropertyChanged(nameof(JumpToStepMax));
            RaisePropertyChanged(nameof(JumpToStepToolTip));
        }

        /// <summary>
        /// A new RelayCommand is created on each read; its can-execute check is evaluated against
        /// the current step.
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

        public Action<SineSettingViewModel> OnInsert { get; set; }

        public Action<SineSettingViewModel> OnUpdate { get; set; }

        public Action<SineSettingViewModel> OnAppend { get; set; }
        

        public double Amplitude
        {
            get => stepParams.Amplitude;
            set { stepParams.Amplitude = value; }
        }
        public double Offset
        {
            get => stepParams.Offset;
            set { stepParams.Offset = value; }
        }

        public double Period
        {
            // Period is stored as a frequency; the getter inverts it, e.g. Frequency 4 gives
            // Period 0.25.
            get => 1 / stepParams.Frequency;
            // Non-positive periods are replaced by 1 before inverting, so -3 or 0 becomes
            // Frequency 1, while 0.5 becomes Frequency 2; NumCycles is then recomputed.
            set { if (value <= 0.0)  value = 1; stepParams.Frequency = 1 / value; UpdateNumCycles(); }
        }

        public double Time
        {
            get => stepParams.Time;
            // Changing the duration also recomputes NumCycles, which depends on both Time and
            // Period.
            set { stepParams.Time = value; UpdateNumCycles(); }
        }

        public double StartPhase
        {
            get => stepParams.StartPhase;
            set { stepParams.StartPhase = value; }
        }

        public double NumCycles
        {
            get => stepParams.NumCycles;
            // Also written by UpdateNumCycles, so a value set here is overwritten the next time
            // Period or Time changes.
            set { stepParams.NumCycles = value; }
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

        public SineStep StepParams 
        {
            get => stepParams;
            set => stepParams = value;
        }

        #endregion Model data

        #region Executes

        /// <summary>
        /// Derives the cycle count as Time divided by Period, e.g. Time 10 with Period 0.5 gives 20
        /// cycles; the notification is raised here because the NumCycles setter raises none.
        /// </summary>
        private void UpdateNumCycles()
        {
            NumCycles = Time / Period;
            RaisePropertyChanged(nameof(NumCycles));
        }

        private void InsertStepExecute()
        {
            // Marks the step with InsertStep before the callback receives the view model.
            stepParams.InsertStep = true;
            Insert();
        }

        private bool CanInsertStepExecute()
        {
            // Insert, update and add share this rule: a zero or negative duration from the step
            // keeps the command disabled.
            return 0.0 < stepParams.GetDuration();
        }

        private void UpdateStepExecute()
        {
            // Sets the same InsertStep flag as the insert path before the update callback runs.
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
            // Cancel goes through the base RequestClose, so OnCloseRequest decides how the dialog
            // closes.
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
