using System;
using System.Collections.Generic;
namespace StateMachine{
    /// <summary>
    /// Callback for state changes; receives the previous and new state names and the trigger value
    /// that caused the change.
    /// </summary>
    public delegate void ActionHandler(string from, string to, Enum trigger);

    /// <summary>
    /// Named states joined by transitions. A trigger moves the machine from its current state along
    /// the transition added for that state and trigger, then runs the transition's actions in order.
    /// </summary>
    public class StateMachine
    {
        private readonly object syncLock = new object();

        private readonly Dictionary<(string, Enum), (string to, List<ActionHandler> actions)> transitions =
            new Dictionary<(string, Enum), (string, List<ActionHandler>)>();

        public string CurrentState { get; private set; } = "Initial";

        public void AddTransition(string from, string to, Enum trigger)
        {
            AddTransition(from, to, trigger, new List<ActionHandler>());
        }

        public void AddTransition(string from, string to, Enum trigger, ActionHandler action)
        {
            AddTransition(from, to, trigger, new List<ActionHandler> { action });
        }

        /// <summary>
        /// A null destination keeps the current state. Adding the same state and trigger again
        /// replaces the earlier transition.
        /// </summary>
        public void AddTransition(string from, string to, Enum trigger, List<ActionHandler> actions)
        {
            lock (syncLock)
            {
                transitions[(from, trigger)] = (to, actions);
            }
        }

        /// <summary>
        /// A trigger with no transition from the current state does nothing. The actions run after
        /// the lock is released, so they may trigger the machine again.
        /// </summary>
        public void Trigger(Enum trigger)
        {
            string from, to;
            List<ActionHandler> actions;
            lock (syncLock)
            {
                if (!transitions.TryGetValue((CurrentState, trigger), out var transition))
                    return;

                from = CurrentState;
                to = transition.to ?? from;
                actions = transition.actions;
                CurrentState = to;
            }

            foreach (var action in actions)
                action(from, to, trigger);
        }
    }
}
