/*
 * Steps through the state manager's states on a timer with input paused, as a benchmark pass. Each
 * loop waits, asks for the next state and applies it. It stops after a fixed number of changes or,
 * when no count is given, at the first state that repeats one already visited.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerBenchmarkRunner
    {
        private readonly MgInputManager _inputManager;

        private readonly StateManager _stateManager;

        private HashSet<Guid> _visitedStates = new HashSet<Guid>();

        public ExplorerPlayerBenchmarkRunner(
            MgInputManager inputManager,
            StateManager stateManager)
        {
            _inputManager = inputManager;
            _stateManager = stateManager;
        }

        public async Task RunBenchmark(float stateDelaySeconds, int maxStateChanges = 0)
        {
            _inputManager.IsPaused = true;
            _visitedStates.Clear();

            var stateChangeCount = 0;

            // Seconds become whole milliseconds by truncation, so 0.25 gives 250 and 0.0015 gives
            // 1, and a negative delay is clamped to 0.
            var stateDelayMilliseconds = (int)(stateDelaySeconds * 1000);
            stateDelayMilliseconds = Math.Max(0, stateDelayMilliseconds);

            StateData nextState;

            var initialState = _stateManager.ActiveState;
            // Seeding the set with the starting state means a cycle back to it also ends a run in
            // the unlimited mode.
            _visitedStates.Add(initialState.Id);

            while (true)
            {
                await Task.Delay(stateDelayMilliseconds);

                nextState = _stateManager.GetNextState();
                var nextStateId = nextState.Id;

                // With maxStateChanges = 3, changes happen at counts 0, 1 and 2. The fourth pass
                // breaks after one more delay and GetNextState call, so exactly three states are
                // applied.
                if (maxStateChanges > 0 && stateChangeCount >= maxStateChanges ||
                    maxStateChanges == 0 && !_visitedStates.Add(nextStateId))
                    break;

                _stateManager.SetState(nextState, false, false);
                stateChangeCount++;
            }

            _inputManager.IsPaused = false;
        }
    }
}
