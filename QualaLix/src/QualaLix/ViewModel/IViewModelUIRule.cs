namespace QualaLix.ViewModel
{
    /// <summary>
    /// Handler type for UI validation events.
    /// </summary>
    public delegate void ViewModelValidationHandler(object sender, ViewModelUIValidationEventArgs e);

    /// <summary>
    /// Implemented by view models whose UI rules raise ValidationDone once validation finishes,
    /// passing the outcome in ViewModelUIValidationEventArgs.
    /// </summary>
    public interface IViewModelUIRule
    {
        /// <summary>
        /// Triggers when the UI completes its validation. Yields a bool and a string of error.
        /// </summary>
        event ViewModelValidationHandler ValidationDone;
    }
}
