using System;
using Stateless;

namespace ObveRio.Command
{
    /// <summary>
    /// Commands that fire a trigger of a state machine; they can run while the machine can fire it.
    /// </summary>
    public static class StateMachineExtensions
    {
        public static RelayCommand CreateCommand<TState, TTrigger>(this StateMachine<TState, TTrigger> stateMachine, TTrigger trigger)
        {
            return new RelayCommand(() => stateMachine.Fire(trigger), () => stateMachine.CanFire(trigger));
        }

        /// <summary>
        /// The action gets the command parameter before the trigger fires.
        /// </summary>
        public static RelayCommand<TParam> CreateCommand<TState, TTrigger, TParam>(this StateMachine<TState, TTrigger> stateMachine, TTrigger trigger, Action<TParam> action)
        {
            return new RelayCommand<TParam>(param =>
            {
                action(param);
                stateMachine.Fire(trigger);
            }, param => stateMachine.CanFire(trigger));
        }
    }
}
