/*
 * Unpacks an integer standard event register value into named boolean flags, decoding once in the
 * constructor; the setters are private, so each new register reading needs a new instance.
 */
namespace QualaLix.Model
{
    public class ESRStatus
    {
        public ESRStatus(int ESRValue)
        {
            // Each flag is true only when every bit of its StandardEventRegisterBit mask is set in
            // ESRValue; any other bits in the value are ignored.
            PowerOn = (ESRValue & (int)StandardEventRegisterBit.PowerOn) == (int)StandardEventRegisterBit.PowerOn;
            CmdError = (ESRValue & (int)StandardEventRegisterBit.CmdError) == (int)StandardEventRegisterBit.CmdError;
            CmdExecutionError = (ESRValue & (int)StandardEventRegisterBit.ExecutionError) == (int)StandardEventRegisterBit.ExecutionError;
            VeriftTimeout = (ESRValue & (int)StandardEventRegisterBit.VerifyTimeout) == (int)StandardEventRegisterBit.VerifyTimeout;
            QueryError = (ESRValue & (int)StandardEventRegisterBit.QueryError) == (int)StandardEventRegisterBit.QueryError;
            OperationComplete = (ESRValue & (int)StandardEventRegisterBit.OperationComplete) == (int)StandardEventRegisterBit.OperationComplete;
        }

        public bool CmdExecutionError { get; private set; }
        public bool CmdError { get; private set; }
        public bool VeriftTimeout { get; private set; }
        public bool QueryError { get; private set; }
        public bool OperationComplete { get; private set; }
        public bool PowerOn { get; private set; }
    }
}
