/*
 * Drives the model's instrument jobs on slot 0 of the shared TopLevelModel against a PsuSimulator
 * over TCP, and once over a socat pseudo-terminal. The tests check readback on connect, set
 * points, outputs, menu soft keys, timed sequence cues, event steps, disconnect, comms errors and
 * command errors. The constructor starts a fresh simulator and hooks CheckState so that state is
 * read back as the holder does, and Dispose stops any sequence, disconnects and stops the
 * simulator so the next test finds slot 0 idle. Because the poll loop runs on its own and passes
 * are 250 ms apart, assertions on readings and received commands wait through WaitFor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Instrument;
using InstrumentSimulator;
using QualaLix.Model;
using QualaLix.ViewModel;
using Xunit;

namespace QualaLix.Tests
{
    /// <summary>
    /// These tests share the program's instrument slot 0, so they run apart from all other tests.
    /// </summary>
    [CollectionDefinition(nameof(InstrumentJobTests), DisableParallelization = true)]
    public class InstrumentJobCollection { }

    /// <summary>
    /// The model's instrument jobs against the simulated supply, driven as InstrumentHolderViewModel
    /// drives its InstrumentBase. Each test has its own simulator on a free port of 127.0.0.1.
    /// </summary>
    [Collection(nameof(InstrumentJobTests))]
    public class InstrumentJobTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one class instance for each test, so every test gets its own simulator.
        /// </summary>
        private readonly PsuSimulator sim = new PsuSimulator();
        /// <summary>
        /// This is the same shared object in every test; the collection keeps the tests from using
        /// it at the same time.
        /// </summary>
        private readonly InstrumentBase inst = TopLevelModel.Instance.InstrumentsBase[0];
        /// <summary>
        /// Single throws unless exactly one known type has this IDN key.
        /// </summary>
        private readonly GenericInstrument def = TopLevelModel.Instance.KnownInstrumentTypes.Single(i => i.IdnKey == "SIM-PSU2");

        public InstrumentJobTests()
        {
            // The poll loop paces its passes with thread-pool tasks. The test threads block on
            // the pool, which the program's UI thread does not, so keep pool threads free.
            ThreadPool.SetMinThreads(8, 8);
            // Port 0 lets the simulator take a free port, which is then read back through
            // sim.Port.
            sim.Start(0);
            inst.PropertyChanged += Holder_PropertyChanged;
        }

        public void Dispose()
        {
            try
            {
                // Stopping the sequence and disconnecting, the latter only when connected, leave
                // slot 0 idle; finally unhooks and stops the simulator even if either of these
                // throws.
                inst.StopSequence();
                if (inst.Connected)
                    inst.Disconnect();
            }
            finally
            {
                inst.PropertyChanged -= Holder_PropertyChanged;
                sim.Stop();
            }
        }

        /// <summary>
        /// As the holder does: the poll loop's CheckState asks for the state to be read back.
        /// </summary>
        private void Holder_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InstrumentBase.CheckState))
                inst.CheckInstrument();
        }

        private EthernetPortInterface SimPort() => new EthernetPortInterface
        {
            PortName = "127.0.0.1", PortNumber = sim.Port, InstSettings = def, InstType = def.Type, InstName = def.Name, InstFullname = sim.Execute("*IDN?")
        };

        /// <summary>
        /// As the holder does when a port is picked (InstrumentHolderViewModel.SelectedPort).
        /// </summary>
        private void Connect(PortInterfaceBase port)
        {
            // The settings go on before SetPortAndConnect, which connects with them;
            // ConnectingThePortAloneTakesItsChannelCount shows that the port's settings still
            // decide the channel count when they differ.
            inst.InstrumentSettings = port.InstSettings;
            inst.Port = port.PortName;
            inst.Name = port.InstName;
            inst.Fullname = port.InstFullname;
            inst.Type = port.InstType;
            inst.SetPortAndConnect(port);
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            // Four seconds covers many 250 ms poll passes, and the condition is checked once more
            // after the loop so that a timeout fails with the given text.
            DateTime deadline = DateTime.Now.AddSeconds(4);
            while (!condition() && DateTime.Now < deadline)
                Thread.Sleep(20);
            Assert.True(condition(), what);
        }

        private void AddSteps(SequenceParameterType list, params StepBase[] steps)
        {
            var model = new SequenceModel(TopLevelModel.Instance) { SelectedInst = 0 };
            model.SelectedChannel = 0;
            model.SelectedMeasurement = list;
            foreach (StepBase step in steps)
                model.AddStep(step);
        }

        /// <summary>
        /// Sequence cues are channel 1 voltage commands, "V1 " followed by a value; the space
        /// leaves out the "V1?" queries.
        /// </summary>
        private List<ReceivedCommand> Cues() => sim.Received.Where(c => c.Command.StartsWith("V1 ")).ToList();

        [Fact]
        public void ConnectReadsBothChannelsSetPointsOutputsAndReadings()
        {
            // These are set before connecting, so the values can reach the model only through its
            // readback on connect.
            foreach (string command in new[] { "V1 5", "OP1 1", "V2 3", "I2 0.2", "OP2 1" })
                sim.Execute(command);
            Connect(SimPort());
            Channel ch1 = inst.Channels[0], ch2 = inst.Channels[1];
            Assert.Equal(2, inst.Channels.Count);
            // The tuples are (SetPrimary, SetSecondary, IsOn); channel 1's current limit was never
            // set, so its 1.0 is the simulator's own value.
            Assert.Equal((5.0, 1.0, true), (ch1.SetPrimary, ch1.SetSecondary, ch1.IsOn));
            Assert.Equal((3.0, 0.2, true), (ch2.SetPrimary, ch2.SetSecondary, ch2.IsOn));
            // Channel 1 is voltage-limited; channel 2 reaches its current limit (2 V across 10 ohm).
            WaitFor(() => ch1.PrimaryValue == 5 && ch1.SecondaryValue == 0.5 && ch1.IsCV, "channel 1 readings");
            WaitFor(() => ch2.PrimaryValue == 2 && ch2.SecondaryValue == 0.2 && ch2.IsCC, "channel 2 readings");
            Assert.False(inst.CommsError);
        }

        [Fact]
        public void ConnectingThePortAloneTakesItsChannelCount()
        {
            inst.InstrumentSettings = TopLevelModel.Instance.GetDefaultInstrument();
            inst.SetPortAndConnect(SimPort());
            // The two channels come from the port's settings, not from the default instrument that
            // was set first.
            Assert.Equal(2, inst.Channels.Count);
        }

        [Fact]
        public void SetVoltageAndCurrentLimitAreReadBack()
        {
            Connect(SimPort());
            // SetPrimary and SetSecondary take the 1-based channel number, while Channels is
            // indexed from 0.
            Assert.True(inst.SetPrimary(1, 4.5));
            Assert.True(inst.SetSecondary(2, 0.25));
            Assert.Equal(4.5, inst.Channels[0].SetPrimary);
            Assert.Equal(0.25, inst.Channels[1].SetSecondary);
            // The simulator echoes set points with three decimals.
            Assert.Equal("V1 4.500", sim.Execute("V1?"));
            Assert.Equal("I2 0.250", sim.Execute("I2?"));
        }

        [Fact]
        public void OneOutputAndAllOutputsSwitch()
        {
            sim.Execute("V1 4");
            sim.Execute("V2 2");
            Connect(SimPort());
            Assert.True(inst.SetChannelIsOn(1, true));
            Assert.True(inst.Channels[0].IsOn);
            // Once channel 1 is on, its reading follows its 4 V set point.
            WaitFor(() => inst.Channels[0].PrimaryValue == 4, "channel 1 reading follows its output");
            Assert.True(inst.SetOpAll(true));
            Assert.True(inst.Channels[1].IsOn);
            Assert.True(inst.SetOpAll(false));
            // SetOpAll(false) switches both outputs off.
            Assert.False(inst.Channels[0].IsOn || inst.Channels[1].IsOn);
            WaitFor(() => inst.Channels[0].PrimaryValue == 0 && inst.Channels[1].PrimaryValue == 0, "readings 0 with outputs off");
        }

        [Fact]
        public void MenuDialogSendsTheShippedSoftKeysAndExamples()
        {
            Connect(SimPort());
            // As the holder does on connect; the dialog starts on the holder's channel.
            inst.SelectedChannel = ChannelNumber.Channel1;
            // ShowHelp is set, so the holder's Menu opens the dialog with examples.
            Assert.True(inst.InstrumentSettings.ShowHelp);
            var menu = new OtherMenu2ViewModel(inst, ShowControls.Menu);
            // Single requires exactly one soft key with one parameter and exactly one query key;
            // the test uses them as the output switch and as its state query.
            List<SoftKey> keys = ((SubMenu)menu.Items.Single()).OtherSettings;
            SoftKey toggle = keys.Single(k => k.NumParams == 1), state = keys.Single(k => k.Query);
            menu.SelectedItem = toggle;
            menu.SelectedExample = toggle.ExampleList[0];
            menu.SendExample.Execute(null);
            // The first example switches channel 1's output on, which the simulator then reports
            // as 1.
            Assert.Equal("1", sim.Execute("OP1?"));
            menu.SelectedItem = state;
            menu.SendCommand.Execute(null);
            // The answer to the query is kept in Reply.
            Assert.Equal("1", menu.Reply);

            var settings = new OtherMenu2ViewModel(inst, ShowControls.Settings);
            // Settings mode lists exactly one command, which the wait below shows to be the trip
            // reset.
            settings.SelectedItem = ((SubMenu)settings.Items.Single()).OtherSettings.Single();
            settings.SendCommand.Execute(null);
            // The command may reach the simulator later, so Received is polled; a command with no
            // answer leaves Reply empty.
            WaitFor(() => sim.Received.Any(c => c.Command == "TRIPRST"), "the trip reset");
            Assert.Equal("", settings.Reply);
        }

        [Fact]
        public void SequenceCuesArriveInOrderOnTimeAndPauseAndStopHoldThem()
        {
            Connect(SimPort());
            AddSteps(SequenceParameterType.Primary,
                new StepStep { EndAmplitude = 2, EndTime = 0.5 },
                new RampStep { StartAmplitude = 2, EndAmplitude = 4, RiseTime = 2 });
            // PrepareSequence builds the cue list that StartSequence then plays, timed from
            // SequenceStartTime.
            inst.PrepareSequence();
            // The step at 0 ms; the ramp's start at 500 ms, then a cue every 250 ms to its end.
            double[] times = { 0, 500, 500, 750, 1000, 1250, 1500, 1750, 2000, 2250, 2500 };
            // The ramp values follow 2 + 2 × (t − 500) / 2000, so 750 ms gives 2.25 and 2500 ms
            // gives 4. Three cues of 2 come first, at 0, 500 and 500 ms.
            string[] values = { "2", "2", "2", "2.25", "2.5", "2.75", "3", "3.25", "3.5", "3.75", "4" };

            inst.StartSequence();
            DateTime start = inst.Channels[0].SequenceStartTime;
            WaitFor(() => Cues().Count >= 5, "cues up to 1 s");
            // The count is taken 300 ms after the pause, so a cue already on its way is counted;
            // it must then stay the same for 600 ms more.
            inst.PauseSequence();
            Thread.Sleep(300);
            int paused = Cues().Count;
            Thread.Sleep(600);
            Assert.Equal(paused, Cues().Count);
            // Each cue is sent by the first poll pass after its time (passes are 250 ms apart).
            List<ReceivedCommand> sent = Cues();
            for (int i = 0; i < paused; i++)
                Assert.InRange((sent[i].Time - start).TotalMilliseconds - times[i], 0, 400);

            // StartSequence after a pause resumes the sequence, and at least two more cues must
            // follow.
            inst.StartSequence();
            WaitFor(() => Cues().Count >= paused + 2, "cues after resuming");
            inst.StopSequence();
            Thread.Sleep(300);
            int stopped = Cues().Count;
            Thread.Sleep(600);
            Assert.Equal(stopped, Cues().Count);
            Assert.True(stopped < values.Length);
            // The whole run that was sent matches the planned values in order, so resuming neither
            // repeated nor skipped a cue, and the stop came before the 4 V end.
            Assert.Equal(values.Take(stopped), Cues().Select(c => c.Command.Substring(3)));
        }

        [Fact]
        public void EventStepSwitchesChannel1OffOnceItsReadingPassesTheThreshold()
        {
            sim.Execute("V1 2");
            sim.Execute("OP1 1");
            Connect(SimPort());
            AddSteps(SequenceParameterType.EventPrimary,
                new StepStep { EndAmplitude = 3, EndTime = 10, SelectedCondition = EventCondition.GreaterThan, SelectedAction = EventAction.TurnOffChannel });
            inst.PrepareSequence();
            inst.StartSequence();
            // At 2 V the condition is false, so the channel must still be on after several more
            // passes.
            WaitFor(() => inst.Channels[0].PrimaryValue == 2, "reading below the threshold");
            Thread.Sleep(600);
            Assert.True(inst.Channels[0].IsOn);
            // Raising the set point to 5 V takes the reading past 3 V.
            inst.SetPrimary(1, 5);
            WaitFor(() => !inst.Channels[0].IsOn, "channel 1 switched off");
            Assert.Equal("0", sim.Execute("OP1?"));
        }

        [Fact]
        public void EventStepJumpWithNoCuesRestartsTheSequence()
        {
            sim.Execute("V1 2");
            sim.Execute("OP1 1");
            Connect(SimPort());
            // Only an event step, so the cue list is empty; its reading is above the threshold.
            AddSteps(SequenceParameterType.EventPrimary,
                new StepStep { EndAmplitude = 1, EndTime = 10, SelectedCondition = EventCondition.GreaterThan, SelectedAction = EventAction.JumpToStep, JumpToStep = 1 });
            // The 2 V reading is above 1 V, so the jump to number 1 fires, which shows as a later
            // SequenceStartTime.
            inst.PrepareSequence();
            inst.StartSequence();
            DateTime start = inst.Channels[0].SequenceStartTime;
            WaitFor(() => inst.Channels[0].SequenceStartTime > start, "the jump back to the start");
            Assert.False(inst.CommsError);
        }

        [Fact]
        public void DisconnectReturnsToTheDefaultSettingsAndClearsTheChannels()
        {
            sim.Execute("V1 4");
            sim.Execute("OP1 1");
            Connect(SimPort());
            WaitFor(() => inst.Channels[0].IsCV, "channel 1 in CV");
            // The holder re-points its channels when Connected changes: by then the channels
            // must be the rebuilt, cleared ones.
            int channelsSeen = 0;
            // The channel count is captured at the moment Connected changes.
            inst.PropertyChanged += (s, e) => { if (e.PropertyName == "Connected") channelsSeen = inst.Channels.Count; };
            inst.Disconnect();
            Assert.Equal(SydaNiaInstControlConstants.MAX_CHANNELS, channelsSeen);
            Assert.False(inst.Connected);
            // Disconnect restores the default settings: "Not Connected" as the port, MAX_CHANNELS
            // channels and "-" as the soft key label.
            Assert.Equal("Not Connected", inst.Port);
            Assert.Equal(SydaNiaInstControlConstants.MAX_CHANNELS, inst.InstrumentSettings.NumChannels);
            Assert.Equal("-", inst.InstrumentSettings.SoftKeyOne.Label);
            Assert.All(inst.Channels, c => Assert.False(c.IsCV || c.IsOn));
            // LOCAL must be the last command received, and no more may arrive over the next 400
            // ms, so polling has stopped.
            WaitFor(() => sim.Received.Last().Command == "LOCAL", "the disconnect command, last");
            int count = sim.Received.Count;
            Thread.Sleep(400);
            Assert.Equal(count, sim.Received.Count);
        }

        [Fact]
        public void CommsErrorIsSetWhileTheSupplyIsSilentOrGoneAndClearedWhenItAnswersAgain()
        {
            Connect(SimPort());
            // Waiting for *ESR? makes sure a whole pass has run before the simulator goes silent.
            WaitFor(() => sim.Received.Any(c => c.Command == "*ESR?"), "a whole poll pass");
            // Silent keeps the connection open but sends no answers, so the reads time out.
            sim.Silent = true;
            WaitFor(() => inst.CommsError, "read timeout");
            sim.Silent = false;
            WaitFor(() => !inst.CommsError, "answering again");

            int port = sim.Port;
            // Stopping the simulator drops the connection; restarting it on the same port lets the
            // model reconnect by itself, and a 1 V reading with the output on proves the link
            // works again.
            sim.Stop();
            WaitFor(() => inst.CommsError, "connection lost");
            sim.Start(port);
            sim.Execute("V1 1");
            sim.Execute("OP1 1");
            WaitFor(() => !inst.CommsError && inst.Channels[0].PrimaryValue == 1, "reconnected and reading");
        }

        [Fact]
        public void UnknownCommandIsLoggedByNameAndThePeriodicCheckOnlyFlagsIt()
        {
            Connect(SimPort());
            bool flagged = false;
            // flagged records whether a change notification ever showed CmdError set to true.
            PropertyChangedEventHandler watch = (s, e) => flagged |= e.PropertyName == nameof(InstrumentBase.CmdError) && inst.CmdError;
            inst.PropertyChanged += watch;
            try
            {
                // The holder's Send: the command, then *ESR?.
                inst.SendCommand("BOGUS");
                Assert.Equal(new[] { "CME BOGUS" }, inst.MessagesESR.Where(m => m.StartsWith("CME")));
                // The next poll pass clears CmdError again.
                WaitFor(() => !inst.CmdError, "cleared by the next pass");
                flagged = false;
                // With false no *ESR? follows the command, so only the pass's own *ESR? flags the
                // error, and nothing new is logged by name.
                inst.SendCommand("BOGUS2", false);
                WaitFor(() => flagged, "the pass's *ESR? flags it");
                WaitFor(() => !inst.CmdError, "cleared by the next pass");
                Assert.Equal(new[] { "CME BOGUS" }, inst.MessagesESR.Where(m => m.StartsWith("CME")));
            }
            finally
            {
                inst.PropertyChanged -= watch;
            }
        }

        [Fact]
        public void ReadingAfterATextHeaderKeepsItsDecimals()
        {
            var channel = new Channel(1);
            // Index 0 with a one-channel PollChanges addresses the only channel; the text header
            // is skipped and "12.500" is read as 12.5.
            InstrumentBase.ProcessPrimaryValue("VOUT 12.500", 0, new PollChanges(1), channel, def);
            Assert.Equal(12.5, channel.PrimaryValue);
        }

        [Fact]
        public void SerialPingOverAPseudoTerminalFindsTheSupplyAndConnects()
        {
            // The link path includes the simulator port to keep runs apart. socat bridges a raw
            // pseudo-terminal with no echo at that path to the simulator's TCP port, so the serial
            // code talks to it as it would to a device.
            string link = $"/tmp/qualalix-sim-{sim.Port}";
            using Process socat = Process.Start("socat", $"pty,link={link},raw,echo=0 tcp:127.0.0.1:{sim.Port}");
            try
            {
                // socat creates the link some time after it starts, so the test waits for it.
                WaitFor(() => File.Exists(link), "pseudo-terminal link");
                var port = new UsbPortInterface { PortName = link };
                // Ping finds the supply, leaving the baud rate it answered at (9600) and its
                // reply, which holds the IDN key, in LastReply.
                Assert.True(port.Ping());
                Assert.Equal(9600, port.Baud);
                Assert.Contains(def.IdnKey, port.LastReply);
                // As the port scan identifies it.
                port.InstSettings = def;
                port.InstType = def.Type;
                port.InstName = def.Name;
                port.InstFullname = port.LastReply;
                sim.Execute("V1 5");
                sim.Execute("OP1 1");
                Connect(port);
                WaitFor(() => inst.Channels[0].PrimaryValue == 5 && inst.Channels[0].SecondaryValue == 0.5, "readings over the serial link");
                inst.Disconnect();
            }
            finally
            {
                // socat is killed even when an assertion fails, so it does not outlive the test.
                socat.Kill();
            }
        }
    }
}
