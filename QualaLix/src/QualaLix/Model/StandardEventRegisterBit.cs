namespace QualaLix.Model
{
    /// <summary>
    /// The IEEE-488.2 standard event status register bits.
    /// </summary>
    public enum StandardEventRegisterBit
    {
        OperationComplete = 1,
        QueryError = 4,
        VerifyTimeout = 8,
        ExecutionError = 16,
        CmdError = 32,
        PowerOn = 128
    }
}
