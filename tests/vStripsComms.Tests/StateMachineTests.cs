/*
 * Tests the state machine through AddTransition and Trigger: each test registers transitions,
 * fires triggers, then checks CurrentState and the order of recorded action calls. xUnit builds a
 * new instance per test, so machine and calls start fresh each time. The record helper logs the
 * machine's state when an action runs, showing whether the state moved before actions execute.
 */
using StateMachine;
using Xunit;

namespace vStripsComms.Tests
{
    public class StateMachineTests
    {
        enum Go { Next, Stay, Back, Unused }
        enum Other { Next }

        private readonly StateMachine.StateMachine machine = new StateMachine.StateMachine();
        private readonly List<string> calls = new List<string>();

        /// <summary>
        /// Each entry reads name:from&gt;to:trigger:current, so "a:Initial&gt;Next:Next:Next" means
        /// the state was already Next when action a ran.
        /// </summary>
        private ActionHandler record(string name)
        {
            return (from, to, trigger) => calls.Add(string.Format("{0}:{1}>{2}:{3}:{4}", name, from, to, trigger, machine.CurrentState));
        }

        [Fact]
        public void TransitionChangesTheStateThenRunsItsActionsInOrder()
        {
            machine.AddTransition("Initial", "Next", Go.Next, new List<ActionHandler> { record("a"), record("b") });

            machine.Trigger(Go.Next);

            Assert.Equal("Next", machine.CurrentState);
            Assert.Equal(new[] { "a:Initial>Next:Next:Next", "b:Initial>Next:Next:Next" }, calls);
        }

        [Fact]
        public void NullDestinationKeepsTheState()
        {
            machine.AddTransition("Initial", null, Go.Stay, record("a"));

            machine.Trigger(Go.Stay);

            Assert.Equal("Initial", machine.CurrentState);
            Assert.Equal(new[] { "a:Initial>Initial:Stay:Initial" }, calls);
        }

        [Fact]
        public void TriggerWithNoTransitionFromTheCurrentStateIsIgnored()
        {
            machine.AddTransition("Initial", "Next", Go.Next, record("a"));
            machine.AddTransition("Next", "Initial", Go.Back, record("b"));

            machine.Trigger(Go.Back);
            machine.Trigger(Go.Unused);
            // Other.Next shares a name with Go.Next but is another enum type, so no transition
            // matches it.
            machine.Trigger(Other.Next);

            Assert.Equal("Initial", machine.CurrentState);
            Assert.Empty(calls);
        }

        [Fact]
        public void TransitionAddedAgainReplacesTheOldOne()
        {
            machine.AddTransition("Initial", "Old", Go.Next, record("old"));
            // This second registration has no actions, so an empty calls list shows the old action
            // was dropped.
            machine.AddTransition("Initial", "New", Go.Next);

            machine.Trigger(Go.Next);

            Assert.Equal("New", machine.CurrentState);
            Assert.Empty(calls);
        }

        [Fact]
        public async Task ActionMayTriggerTheMachineAgain()
        {
            machine.AddTransition("Initial", "Next", Go.Next, (from, to, trigger) => machine.Trigger(Go.Back));
            machine.AddTransition("Next", "Last", Go.Back, record("b"));

            // If the nested Trigger blocks, WaitAsync fails the test after five seconds instead of
            // hanging it.
            await Task.Run(() => machine.Trigger(Go.Next)).WaitAsync(TimeSpan.FromSeconds(5));

            Assert.Equal("Last", machine.CurrentState);
            // The nested trigger matched from Next, so the state had changed before the first
            // action ran.
            Assert.Equal(new[] { "b:Next>Last:Back:Last" }, calls);
        }
    }
}
