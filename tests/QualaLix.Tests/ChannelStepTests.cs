/*
 * Checks step sequence handling in the model. SequenceModel appends and inserts steps while
 * InstrumentBase edits and deletes them in the same list. CanDeleteStep names the event steps that
 * jump to a step, and a saved sequence opens into another channel by appending or replacing. Ramp
 * and square steps are checked against their points and cues, and a channel flag is logged each
 * time it becomes set. The first test works on the shared TopLevelModel slot and clears its steps
 * in finally, while the other tests build their own InstrumentBase.
 */
using System.IO;
using System.Linq;
using QualaLix.Model;
using Xunit;

namespace QualaLix.Tests
{
    // Shares instrument slot MAX_INST - 1 and the model's NewStepFlag with TopLevelModelTests, so
    // the two classes do not run at once.
    [Collection(nameof(TopLevelModel))]
    public class ChannelStepTests
    {
        /// <summary>
        /// Each helper step ends at amplitude 5 after one unit of time; only the name and, for
        /// Jump, the target differ, so the asserts compare steps by Number and Name.
        /// </summary>
        private static StepStep Step(string name) => new StepStep { Name = name, EndAmplitude = 5, EndTime = 1 };

        /// <summary>
        /// JumpToStep holds the 1-based Number shown in the list, not a list index: a jump to 2
        /// refers to the step at index 1.
        /// </summary>
        private static StepStep Jump(string name, int toStep) =>
            new StepStep { Name = name, EndAmplitude = 5, EndTime = 1, SelectedAction = EventAction.JumpToStep, JumpToStep = toStep };

        [Fact]
        public void SequenceModelAppendsAndInsertsStepsThenTheViewEditsAndDeletesThem()
        {
            // The last slot of the program's model, channel index 0, primary list.
            var model = new SequenceModel(TopLevelModel.Instance) { SelectedInst = SydaNiaInstControlConstants.MAX_INST - 1 };
            // These pick the list that AddStep and Steps use; the test then reaches the same list
            // directly on inst as channel 0, Primary.
            model.SelectedChannel = 0;
            model.SelectedMeasurement = SequenceParameterType.Primary;
            InstrumentBase inst = TopLevelModel.Instance.InstrumentsBase[model.SelectedInst];
            try
            {
                model.AddStep(Step("A"));
                model.AddStep(Step("B"));
                // After two appends the selection is on the last step, index 1 (B).
                Assert.Equal(1, model.SelectedStep);
                // Insert (the dialog sets InsertStep) goes in at the selected step.
                StepStep c = Step("C");
                c.InsertStep = true;
                model.AddStep(c);
                // Inserting at index 1 pushes B to index 2 and leaves the inserted C selected;
                // Number is renumbered from 1 after the change.
                Assert.Equal(1, model.SelectedStep);
                Assert.Equal(new[] { "1: A", "2: C", "3: B" }, model.Steps.Select(s => $"{s.Number}: {s.Name}"));

                // The view edits a duplicate and finds it again by reference.
                StepStep edited = Step("C2");
                // EditStep puts the given object in place of the step at index 1 (C), so the
                // model's list holds that very instance, which Assert.Same checks.
                inst.EditStep(0, SequenceParameterType.Primary, edited, 1);
                Assert.Same(edited, model.Steps[1]);
                // Deleting index 0 removes A, and the rest are renumbered from 1.
                inst.DeleteStep(0, SequenceParameterType.Primary, 0);
                Assert.Equal(new[] { "1: C2", "2: B" }, model.Steps.Select(s => $"{s.Number}: {s.Name}"));

                // With no step selected (the bound list deselects), Insert adds at the end.
                model.SelectedStep = -1;
                StepStep d = Step("D");
                d.InsertStep = true;
                model.AddStep(d);
                // D goes in at index 2, the end of the two-step list, and becomes the selected
                // step.
                Assert.Equal(2, model.SelectedStep);
                Assert.Equal(new[] { "1: C2", "2: B", "3: D" }, model.Steps.Select(s => $"{s.Number}: {s.Name}"));
            }
            finally
            {
                // Clearing in finally leaves the shared slot without steps for the other test
                // class, even when an assertion fails.
                model.DeleteSteps();
            }
            Assert.Empty(model.Steps);

            // With the channel kept and no instrument selected, the repeat count reads 0 and a
            // set is ignored.
            model.SelectedInst = -1;
            model.RepeatCount = 2;
            Assert.Equal(0, model.RepeatCount);
        }

        [Fact]
        public void CanDeleteStepRefusesAStepThatAnEventStepJumpsTo()
        {
            var inst = new InstrumentBase();
            // The EventPrimary list gets A (number 1), B (2), then C (3) and D (4), which both
            // jump to number 2.
            inst.AddStep(0, SequenceParameterType.EventPrimary, Step("A"), 0);
            inst.AddStep(0, SequenceParameterType.EventPrimary, Step("B"), 0);
            inst.AddStep(0, SequenceParameterType.EventPrimary, Jump("C", 2), 0);
            inst.AddStep(0, SequenceParameterType.EventPrimary, Jump("D", 2), 0);

            string referencing = "";
            // Index 1 is B, number 2, which C and D jump to, so the delete is refused and their
            // numbers come back comma-separated.
            Assert.False(inst.CanDeleteStep(0, SequenceParameterType.EventPrimary, 1, ref referencing));
            Assert.Equal("3, 4", referencing);
            // No step jumps to A at index 0, so its delete is allowed and referencing is reset to
            // empty rather than keeping "3, 4".
            Assert.True(inst.CanDeleteStep(0, SequenceParameterType.EventPrimary, 0, ref referencing));
            Assert.Equal("", referencing);
            // The same index in another list is not referenced.
            inst.AddStep(0, SequenceParameterType.EventSecondary, Step("X"), 0);
            inst.AddStep(0, SequenceParameterType.EventSecondary, Step("Y"), 0);
            Assert.True(inst.CanDeleteStep(0, SequenceParameterType.EventSecondary, 1, ref referencing));
        }

        [Fact]
        public void SavedSequenceOpensIntoItsListOnAnotherChannelAppendingOrReplacing()
        {
            // A random name in the temp folder keeps runs apart, and finally deletes the file.
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".tbs");
            try
            {
                var inst = new InstrumentBase();
                inst.AddStep(0, SequenceParameterType.EventSecondary, new RampStep { Name = "R", StartAmplitude = 1, EndAmplitude = 3, Delay = 1, RiseTime = 2, EndTime = 1 }, 0);
                inst.AddStep(0, SequenceParameterType.EventSecondary, Jump("J", 1), 0);
                // Channel 0 gets repeat count 3 before the save, so the replace case below can
                // show that the count is read back.
                inst.SetSequenceRepeatCount(0, 3);
                inst.SaveSequence(file, 0, SequenceParameterType.EventSecondary);

                inst.AddStep(1, SequenceParameterType.EventSecondary, Step("Old"), 0);
                inst.SetSequenceRepeatCount(1, 1);
                // With true the saved EventSecondary list is appended after channel 1's existing
                // Old step.
                inst.OpenSequence(file, 1, true);
                var steps = inst.GetSteps(1, SequenceParameterType.EventSecondary);
                Assert.Equal(new[] { "1: Old", "2: R", "3: J" }, steps.Select(s => $"{s.Number}: {s.Name}"));
                // The appended jump still targets the loaded ramp; the channel keeps its repeat count.
                Assert.Equal(2, steps[2].JumpToStep);
                Assert.Equal(1, inst.GetSequenceRepeatCount(1));
                // Only the list that was saved is filled.
                Assert.Empty(inst.GetSteps(1, SequenceParameterType.Primary));

                // With false the list is replaced: the loaded steps are numbered 1 and 2, the jump
                // points back at 1, and the saved repeat count 3 replaces 1.
                inst.OpenSequence(file, 1, false);
                steps = inst.GetSteps(1, SequenceParameterType.EventSecondary);
                Assert.Equal(new[] { "1: R", "2: J" }, steps.Select(s => $"{s.Number}: {s.Name}"));
                RampStep ramp = Assert.IsType<RampStep>(steps[0]);
                Assert.Equal((1d, 3d, 1d, 2d, 1d), (ramp.StartAmplitude, ramp.EndAmplitude, ramp.Delay, ramp.RiseTime, ramp.EndTime));
                Assert.Equal((EventAction.JumpToStep, 1), (steps[1].SelectedAction, steps[1].JumpToStep));
                Assert.Equal(3, inst.GetSequenceRepeatCount(1));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void RampGetPointIsLinearAfterTheDelayInMsAndSeconds()
        {
            var ramp = new RampStep { StartAmplitude = 2, EndAmplitude = 12, Delay = 1, RiseTime = 4, EndTime = 1 };
            // The ramp goes from 2 to 12 over a 4 s rise after a 1 s delay. At 500 ms (divisor
            // 1000, so 0.5 s) it is still in the delay and gives the start value 2. At 3000 ms it
            // is 2 s into the rise, half of 4, so 2 + 10 × 0.5 = 7, and the same time given in
            // seconds with divisor 1 also gives 7. At 5500 ms the rise is over and it holds 12.
            Assert.Equal(2, ramp.GetPoint(500, 1000));
            Assert.Equal(7, ramp.GetPoint(3000, 1000), 9);
            Assert.Equal(7, ramp.GetPoint(3, 1), 9);
            Assert.Equal(12, ramp.GetPoint(5500, 1000));
        }

        [Fact]
        public void SquareStartPhaseShiftsTheSequenceCuesAsItShiftsTheGraph()
        {
            var inst = new InstrumentBase();
            // With SendChannel set, the 1-based channel fills {0} and the value fills {1}, so a
            // cue for channel 1 at 5 reads "V1 5".
            inst.InstrumentSettings.SoftKeyOne.Command = "V{0} {1}";
            inst.InstrumentSettings.SoftKeyOne.SendChannel = true;
            // The step lasts 2 s with levels 1 and 5, each held for 1 s; 180 degrees is half of
            // this period.
            var square = new SquareStep { Amplitude1 = 1, Amplitude2 = 5, Amplitude1Time = 1, Amplitude2Time = 1, StartPhase = 180, Time = 2 };
            inst.AddStep(0, SequenceParameterType.Primary, square, 0);
            inst.PrepareSequence();

            // Half a period of phase starts the step at the second level, as the graph draws it.
            var cues = inst.Channels[0].CueList.Cast<StepAction>().Select(c => $"{c.StepTime} {c.StepCommand}");
            // The cues come at 0, 1000 and 2000 ms: 5 first, 1 after one level time, then 5 again.
            Assert.Equal(new[] { "0 V1 5", "1000 V1 1", "2000 V1 5" }, cues);
            // GetPoint at time 0 with divisor 1 also gives 5, so the cues and the graph agree.
            Assert.Equal(5, square.GetPoint(0, 1));
        }

        [Fact]
        public void AFlagLogsOnceEachTimeItBecomesSet()
        {
            var inst = new InstrumentBase();
            // Channels[1] is logged as CH2, so the messages use the 1-based channel number.
            Channel channel = inst.Channels[1];
            // The poll loop assigns the flags again on every pass.
            channel.IsOVP = true;
            channel.IsOVP = true;
            channel.IsOVP = false;
            channel.IsOVP = true;
            // Only a change from false to true logs a message: the repeated true and the false add
            // nothing, and the second rise logs again.
            Assert.Equal(new[] { "CH2 OVP trip detected.", "CH2 OVP trip detected." }, inst.MessagesESR);
        }
    }
}
