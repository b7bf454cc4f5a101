/*
 * Base for timed steps, holding a step time given at construction and changeable afterwards.
 */
namespace QualaLix.Model
{
    public class Step
    {
        private double stepTime;

        public Step(double stepTime)
        {
            this.stepTime = stepTime;
        }

        public double StepTime
        {
            get { return stepTime; }
            set { stepTime = value; }
        }
    }
}
