/*
 * Holds one current state and drives it. ChangeState runs the old state's OnExit, then stores the
 * new state and calls its OnEnter. Update forwards to the current state, and ClearState exits it
 * and leaves no state. StateMachine is the same machine fixed to the base State type.
 */
using ModestTree;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Util
{
    public abstract class State
    {
        public virtual void Update() { }
        public virtual void OnExit() { }
        public virtual void OnEnter() { }
    }

    public class StateMachineCustom<TState> where TState : State
    {
        TState _currentState;

        [Inject]
        public StateMachineCustom()
        {
        }

        public void Update()
        {
            if (_currentState != null)
            {
                _currentState.Update();
            }
        }

        public void ChangeState(TState newState)
        {
            if (_currentState != null)
            {
                _currentState.OnExit();
            }

            _currentState = newState;
            // newState must not be null, because it is stored before OnEnter is called on it.
            // Passing the current state again runs its OnExit and then its OnEnter.
            _currentState.OnEnter();
        }

        public TState CurrentState
        {
            get
            {
                return _currentState;
            }
        }

        public void ClearState()
        {
            if (_currentState != null)
            {
                _currentState.OnExit();
                _currentState = null;
            }
        }
    }

    public class StateMachine : StateMachineCustom<State>
    {
        [Inject]
        public StateMachine()
        {
        }
    }
}
