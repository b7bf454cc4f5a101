/*
 * Edits one ramp step, either a new RampStep (create mode) or one passed in by the caller (edit
 * mode). All model properties forward to the single stepParams field. The Insert, Update and Add
 * commands are enabled only while that step's duration is positive. Each command passes the dialog
 * to its OnInsert, OnUpdate or OnAppend callback, and if that callback is null it closes the
 * dialog instead. The callbacks must therefore be set before the dialog is shown for the step to
 * be handed on. Cancel always goes through RequestClose.
 */
using MvvmDialogs.ViewModels;
using MvvmHelper;
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows.Input;
using QualaLix.Model;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// Dialog view model for a ramp segment; every editable property reads and writes the wrapped
    /// RampStep directly, so edits change that object immediately.
    /// </summary>
    public class RampSettingViewModel : StepViewModelBase
    {
        /// <summary>
        /// The condition passes straight to stepParams, and its setter raises no notification.
        /// </summary>
        override public EventCondition SelectedCondition { get => stepParams.SelectedCondition; set => stepParams.SelectedCondition = value; }
        override public EventAction SelectedAction
        {
            get => stepParams.SelectedAction;
            set
            {
                stepParams.SelectedAction = value;
                // Changing the action also notifies IsJumpToStepEvent, so bindings that depend on
                // it read it again.
                RaisePropertyChanged("IsJumpToStepEvent");
            }
        }

        /// <summary>
        /// The one RampStep that every model property reads and writes. It is replaced only by the
        /// constructors or the StepParams setter.
        /// </summary>
        private RampStep stepParams;

        /// <summary>
        /// Create mode: starts from a fresh RampStep, so only the edit flags and jump limits need
        /// refreshing.
        /// </summary>
        public RampSettingViewModel(int jumpToStepMax, bool isModal = true) : base(isModal) 
        {
            // Only the edit flags and jump-limit properties are notified here. The value
            // properties are read from the new RampStep's own initial values.
            JumpToStepMax = jumpToStepMax;
            stepParams = new RampStep();
            IsEdit = false;
            RaisePropertyChanged(nameof(IsEdit));
            RaisePropertyChanged(nameof(IsNotEdit));
            RaisePropertyChanged(nameof(JumpToStepMax));
            RaisePropertyChanged(nameof(JumpToStepToolTip));
        }

        /// <summary>
        /// Edit mode: wraps the caller's RampStep without copying it, so changes reach that object
        /// even if the dialog is cancelled.
        /// </summary>
        public RampSettingViewModel(RampStep rampStep, int jumpToStepMax,  bool isModal = true) :base(isModal)
        {
            // Every shown value property is raised so the view picks up the values already in
            // rampStep. JumpChannels, ShowEventAction and EventActionPosition are not in this
            // list.
            JumpToStepMax = jumpToStepMax;
            stepParams = rampStep;
            IsEdit = true;
            RaisePropertyChanged(nameof(IsEdit));
            RaisePropertyChanged(nameof(IsNotEdit));
            RaisePropertyChanged(nameof(StartAmplitude));
            RaisePropertyChanged(nameof(EndAmplitude));
            RaisePropertyChanged(nameof(Delay));
            RaisePropertyChanged(nameof(RiseTime));
            RaisePropertyChanged(nameof(EndTime));
            RaisePropertyChanged(nameof(SelectedCondition));
            RaisePropertyChanged(nameof(SelectedAction));
            RaisePropertyChanged(nameof(Name));
            RaisePropertyChanged(nameof(JumpToStep));
            RaisePropertyChanged(nameof(JumpToStepToolTip));
            RaisePropertyChanged(nameof(JumpToStepMax));
            RaisePropertyChanged(nameof(RepeatCount));
        }

        /// <summary>
        /// Each read builds a new RelayCommand. CanExecute for this command and the next two calls
        /// GetDuration on the current stepParams.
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

        /// <summary>
        /// When a callback is null, its action only closes the dialog, and the edits stay in
        /// stepParams.
        /// </summary>
        public Action<RampSettingViewModel> OnInsert { get; set; }

        public Action<RampSettingViewModel> OnUpdate { get; set; }

        public Action<RampSettingViewModel> OnAppend { get; set; }
        

        /// <summary>
        /// These setters write to stepParams and raise no PropertyChanged themselves.
        /// </summary>
        public double StartAmplitude
        {
            get => stepParams.StartAmplitude;
            set { stepParams.StartAmplitude = value; }
        }
        public double EndAmplitude
        {
            get => stepParams.EndAmplitude;
            set { stepParams.EndAmplitude = value; }
        }

        public double Delay
        {
            get => stepParams.Delay;
            set { stepParams.Delay = value; }
        }

        public double RiseTime
        {
            get => stepParams.RiseTime;
            set { stepParams.RiseTime = value; }
        }

        public double EndTime
        {
            get => stepParams.EndTime;
            set { stepParams.EndTime = value; }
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

        public RampStep StepParams 
        {
            get => stepParams;
            // Swapping the step raises no notification, so bound values keep showing the old step
            // until they are raised.
            set => stepParams = value;
        }

        #endregion Model data

        #region Executes

        private void InsertStepExecute()
        {
            // Update also sets InsertStep to true before its callback runs. Append leaves the flag
            // as it is.
            stepParams.InsertStep = true;
            Insert();
        }

        private bool CanInsertStepExecute()
        {
            // A zero or negative duration disables Insert, Update and Add alike. Cancel stays
            // enabled.
            return 0.0 < stepParams.GetDuration();
        }

        private void UpdateStepExecute()
        {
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
            // Cancel goes through RequestClose instead of Close, so the dialog closes in whatever
            // way RequestClose decides.
            RequestClose();
        }

        private bool CanCancelExecute()
        {
            return true;
        }
        #endregion

        #region action handling

        /// <summary>
        /// The callback receives this dialog, so it can read StepParams. The method is virtual, so
        /// a subclass can route it differently.
        /// </summary>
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

        /// <summary>
        /// Unlike Insert and Update, appending does not touch the InsertStep flag first.
        /// </summary>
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
