namespace QualaLix.Model
{
    using System.Windows.Controls;

    /// <summary>
    /// This is the base class that the USB or Ethernet classes derive from.
    /// </summary>
    public abstract class InstrumentInterface : UserControl
    {
        /// <summary>
        /// Abstract with a protected constructor, so only the USB or Ethernet derived controls are
        /// ever created.
        /// </summary>
        protected InstrumentInterface()
        { 
        }
    }
}
