/*
 * Exercises the shared TopLevelModel.Instance: the instrument types loaded from the shipped
 * configuration, adding a network device from an IDN reply, the connection dialog's command state,
 * step notifications and the serial port scan. Listen hooks PropertyChanged so a test can check
 * which notifications its actions raised. Every test works on one process-wide object, so changes
 * one test makes stay visible to the others.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Instrument;
using QualaLix.Model;
using QualaLix.ViewModel;
using Xunit;

namespace QualaLix.Tests
{
    /// <summary>
    /// xUnit runs tests in the same named collection one at a time, which keeps these tests from
    /// touching the singleton at once.
    /// </summary>
    [Collection(nameof(TopLevelModel))]
    public class TopLevelModelTests
    {
        private static TopLevelModel Model => TopLevelModel.Instance;

        /// <summary>
        /// Single throws unless exactly one known type has the IdnKey "SIM-PSU2".
        /// </summary>
        private static GenericInstrument SimPsu2 => Model.KnownInstrumentTypes.Single(i => i.IdnKey == "SIM-PSU2");

        private static List<string> Listen()
        {
            var names = new List<string>();
            // Adds and reads both lock the list, so names raised on another thread are not lost or
            // read halfway through.
            Model.PropertyChanged += (s, e) => { lock (names) names.Add(e.PropertyName); };
            return names;
        }

        [Fact]
        public void ShippedConfigurationGivesTheTwoChannelSupplyWithItsCommands()
        {
            GenericInstrument inst = SimPsu2;
            Assert.Equal(InstrumentType.DcPsu, inst.Type);
            Assert.Equal(2, inst.NumChannels);
            Assert.Equal("V{0}O?", inst.GetPrimaryValue);
            Assert.Equal("I{0}O?", inst.GetSecondaryValue);
            Assert.Equal("OP{0} {1}", inst.ToggleChannelCommand);
            Assert.Equal("V{0} {1}", inst.SoftKeyOne.Command);
            Assert.Equal("I{0} {1}", inst.SoftKeyTwo.Command);
            Assert.Equal("LOCAL", inst.DisconnectCommand);
        }

        [Fact]
        public void AddNetworkDeviceSplitsTheIdnReplyAndAnnouncesThePort()
        {
            List<string> names = Listen();
            GenericInstrument inst = SimPsu2;
            // The IDN reply is split on commas: the second field becomes Model, the third
            // SerialNumber and the fourth Firmware.
            Model.AddNetworkDevice("127.0.0.1", 9321, inst, inst.Type, inst.Name, "SIMCO,SIM-PSU2,000123,1.00");

            // Last takes the newest port with this number if the list already holds one from an
            // earlier call.
            var port = Model.ComPortsAll.OfType<EthernetPortInterface>().Last(p => p.PortNumber == 9321);
            Assert.Equal(PortType.Ethernet, port.PortType);
            Assert.Equal("127.0.0.1", port.PortName);
            Assert.Equal("SIM-PSU2", port.Model);
            Assert.Equal("000123", port.SerialNumber);
            Assert.Equal("1.00", port.Firmware);
            Assert.Same(inst, port.InstSettings);
            lock (names) Assert.Contains("FlagPortsUpdated", names);
        }

        [Fact]
        public void AddNetworkInstrumentWaitsForANewPingAfterTheAddressIsEdited()
        {
            // As a ping of 127.0.0.1 leaves the dialog (the ping itself shows errors through WPF).
            var dialog = new ConfigureConnectionViewModel(Model) { AddressText = "127.0.0.1", FoundType = SimPsu2.Type };
            Assert.True(dialog.UseDevice.CanExecute(null));
            dialog.AddressText = "127.0.0.2";
            // Editing the address drops the found state, so UseDevice stays disabled until a new
            // ping succeeds.
            Assert.False(dialog.UseDevice.CanExecute(null));
        }

        [Fact]
        public void StepChangesOnAnInstrumentReachTheModelsListeners()
        {
            List<string> names = Listen();
            // AddStep and ClearAllChannelSteps must each raise NewStepFlag on the model, which
            // gives exactly two.
            InstrumentBase slot = Model.InstrumentsBase[SydaNiaInstControlConstants.MAX_INST - 1];
            slot.AddStep(0, SequenceParameterType.Primary, new StepStep(), 0);
            slot.ClearAllChannelSteps();
            lock (names) Assert.Equal(2, names.Count(n => n == "NewStepFlag"));
        }

        [Fact]
        public void PortScanSkipsPortsInUseAndEndsWithFlagPortsUpdated()
        {
            // Each serial port here is marked as used by a slot, as a holder does on connect, so
            // the scan must leave it alone (and writes to no real port).
            string[] inUse = SerialPort.GetPortNames().Take(SydaNiaInstControlConstants.MAX_INST).ToArray();
            // The old ports are saved so that the finally block restores the shared slots even if
            // CheckPorts throws.
            string[] saved = Model.InstrumentsBase.Select(i => i.Port).ToArray();
            List<string> names = Listen();
            try
            {
                for (int i = 0; i < inUse.Length; i++)
                    Model.InstrumentsBase[i].Port = inUse[i];
                // Clearing the messages first means the check below sees only this scan's output.
                Model.CheckPortsMessages = "";
                Model.CheckPorts();
            }
            finally
            {
                for (int i = 0; i < inUse.Length; i++)
                    Model.InstrumentsBase[i].Port = saved[i];
            }
            Assert.Equal(100, Model.CheckPortsProgress);
            // No in-use port name appears in the scan messages, which shows each one was skipped.
            Assert.All(inUse, p => Assert.DoesNotContain(p, Model.CheckPortsMessages));
            lock (names) Assert.Contains("FlagPortsUpdated", names);
        }
    }
}
