namespace QualaLix.Model
{
    /// <summary>
    /// Types of ports possible
    /// </summary>
    public enum PortType
    {
        /// <summary>
        /// The explicit values keep the numbers fixed if members are added or reordered.
        /// </summary>
        Usb = 0,
        Ethernet = 1,
        None = 2,
    }
}
