/*
 * Shares dialog handling for the step editors: modality, closing through DialogClosing, adding
 * itself to a dialog collection, and a close request that defers to OnCloseRequest when set.
 * Subclasses supply the condition, action and event-action placement from their own step, and this
 * class derives edit and jump flags from them.
 */
using MvvmDialogs.ViewModels;
using MvvmHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using QualaLix.Model;

namespace QualaLix.ViewModel
{
    public abstract class StepViewModelBase : ObservableObject, IUserDialogViewModel
    {
        public Action<StepViewModelBase> OnCloseRequest { get; set; }

        int jumpToStepMax;
        public int JumpToStepMax
        {
            // Values below 1, including the default 0, read back as 1, e.g. jumpToStepMax -2 reads
            // as 1 while 5 reads as 5.
            get 
            { if (jumpToStepMax < 1) return 1;
                return jumpToStepMax; }
            set => jumpToStepMax = value;
        }
        
        public string JumpToStepToolTip
        {
            // Built from the clamped maximum, e.g. JumpToStepMax 5 gives "Step number (1 to 5)"
            // with the jump text on a second line.
            get => $"Step number (1 to {JumpToStepMax})\r\nJumps to the start of the step.";
        }
      
        public bool IsEdit
        {
            get;
            // Only code in the same assembly can change edit mode; the step editors set it in
            // their constructors.
            internal set;
        }

        public bool IsNotEdit
        {
            get => !IsEdit;
        }

        public bool IsEvent
        {
            get;
            set;
        }

        public bool IsNotEvent
        {
            get => !IsEvent;
        }
        public abstract EventCondition SelectedCondition { get; set; }
        public abstract EventAction SelectedAction { get; set; }
        public bool IsJumpToStepEvent
        {
            // True only for the JumpToStep action; it has no setter, so subclasses raise its
            // change when SelectedAction is set.
            get => SelectedAction == EventAction.JumpToStep;
        }

        public StepViewModelBase(bool isModal = true) 
        {
            IsModal = isModal;
        }

        #region IUserDialogViewModel implementation

        public void Close()
        {
            DialogClosing?.Invoke(this, new EventArgs());
        }

        public void Show(IList<IDialogViewModel> collection)
        {
            collection.Add(this);
        }

        public bool IsModal { get; private set; }
        #endregion IDialogViewModel

        #region IRequestCloseOwner implementation

        public virtual void RequestClose()
        {
            if (OnCloseRequest != null)
            {
                OnCloseRequest(this);
            } else
            {
                this.Close();
            }
        }


        #endregion IRequestCloseOwner

    
        public abstract bool ShowEventAction { get; set; }
        public abstract SequenceEventActionPosition EventActionPosition { get; set; }

        
        #region event handling

        public event EventHandler DialogClosing;

        #endregion
    }
}
