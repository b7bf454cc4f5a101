/*
 * Extends Step with a command string and a primary flag, both passed to the constructor alongside
 * the step time, which the base class stores.
 */
namespace QualaLix.Model
{
    public class StepAction : Step
    {
        private string stepCommand;
        private bool primary;

        public StepAction(double stepTime, string stepCommand, bool primary)
            : base(stepTime)
        {
            this.stepCommand = stepCommand;
            this.primary = primary;
        }

        public string StepCommand
        {
            get { return stepCommand; }
            set { stepCommand = value; }
        }

        public bool Primary
        {
            get { return primary; }
            set { primary = value; }

        }
    }
}
