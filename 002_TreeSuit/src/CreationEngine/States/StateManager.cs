using System;
using System.Collections.Generic;

namespace CreationEngine.States
{
    /// <summary>
    /// Holds the added states and the stack of entered ones; the top of the stack is the running
    /// state.
    /// </summary>
    public class StateManager
    {
        private readonly List<State> states = new List<State>();
        private readonly List<State> stack = new List<State>();

        public State Current
        {
            get { return stack.Count > 0 ? stack[stack.Count - 1] : null; }
        }

        public void AddState(State state)
        {
            if (states.Contains(state)) return;
            states.Add(state);
            state.manager = this;
            state.Init();
        }

        public void Start(State state)
        {
            ChangeState(state);
        }

        public State FindByName(string name)
        {
            return states.Find(s => s.Name == name);
        }

        /// <summary>
        /// Exits every entered state, top first, then enters the given one (even if it was the
        /// state that just exited).
        /// </summary>
        public void ChangeState(State state)
        {
            if (state == null) throw new ArgumentNullException("state");
            AddState(state);
            while (stack.Count > 0)
            {
                State top = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                top.Exit();
            }
            stack.Add(state);
            state.Enter();
        }

        public void ChangeState(string name)
        {
            State state = FindByName(name);
            if (state == null) throw new ArgumentException("No state named " + name);
            ChangeState(state);
        }

        /// <summary>
        /// Enters the state above the running one, which stays entered.
        /// </summary>
        public void PushState(State state)
        {
            AddState(state);
            stack.Add(state);
            state.Enter();
        }

        /// <summary>
        /// Exits the running state and resumes the one below it.
        /// </summary>
        public void PopState()
        {
            if (stack.Count == 0) return;
            State top = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            top.Exit();
            if (stack.Count > 0) stack[stack.Count - 1].Resume();
        }
    }
}
