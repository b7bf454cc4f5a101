/*
 * Checks two helpers from QualaLix.Model: ESRStatus decoding an event status register value into
 * separate boolean flags, and the GetStringValue extension giving an enum member's display text.
 */
using QualaLix.Model;
using Xunit;

namespace QualaLix.Tests
{
    public class ModelStatusTests
    {
        [Fact]
        public void EsrValueDecodesIntoItsFlags()
        {
            // 227 = PowerOn 128 + CmdError 32 + OperationComplete 1, plus the unmapped bits 64 and 2.
            var esr = new ESRStatus(227);
            Assert.True(esr.PowerOn);
            Assert.True(esr.CmdError);
            Assert.True(esr.OperationComplete);
            // Flags whose bits are clear in 227 stay false; the unmapped bits 64 and 2 set no flag
            // that is checked here.
            Assert.False(esr.CmdExecutionError);
            Assert.False(esr.VeriftTimeout);
            Assert.False(esr.QueryError);

            // 28 = ExecutionError 16 + VerifyTimeout 8 + QueryError 4.
            esr = new ESRStatus(28);
            Assert.True(esr.CmdExecutionError);
            Assert.True(esr.VeriftTimeout);
            Assert.True(esr.QueryError);
            Assert.False(esr.PowerOn);
            Assert.False(esr.CmdError);
            Assert.False(esr.OperationComplete);
        }

        [Fact]
        public void GetStringValueGivesTheDisplayTextOrNull()
        {
            // Date gives "Time", so the text comes from a value attached to the member, not from
            // its name.
            Assert.Equal("Time", XAxisType.Date.GetStringValue());
            Assert.Equal("Greater Than or Equal To", EventCondition.GreaterThanOrEqual.GetStringValue());
            // A member with no display text gives null rather than falling back to its name.
            Assert.Null(PortType.None.GetStringValue());
        }
    }
}
