using System;
namespace StateMachine{
    /// <summary>
    /// Callback for state changes; receives the previous and new state names and the trigger value
    /// that caused the change.
    /// </summary>
    public delegate void ActionHandler(string from, string to, Enum trigger);
}
