/*
 * Extends Step with a repeat limit and a counter that Repeat advances until it reaches that limit;
 * XML serialization skips the counter.
 */
using System.Xml.Serialization;

namespace QualaLix.Model
{
    public class StepRepeat : Step
    {
        private int repeatCount;
        private int activeRepeatCount;
        public StepRepeat(double stepTime, int repeatCount) : base(stepTime)
        {
            this.repeatCount = repeatCount;
            activeRepeatCount = 0;
        }

        public int RepeatCount
        {
            get { return repeatCount; }
            set { repeatCount = value; }
        }

        [XmlIgnore]
        public int ActiveRepeatCount
        {
            get { return activeRepeatCount; }
            private set { activeRepeatCount = value; }
        }

        /// <summary>
        /// With RepeatCount 2, calls give true, true, then false; nothing here resets the counter.
        /// </summary>
        public bool Repeat()
        {
            if (ActiveRepeatCount < RepeatCount)
            {
                ++ActiveRepeatCount;
                return true;
            }
            return false;
        }
    }
}
