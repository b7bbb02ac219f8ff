namespace CreationEngine.States
{
    /// <summary>
    /// A screen of the application (menu, level, dance...). The state manager it was added to
    /// runs it; the protected methods switch states through that manager.
    /// </summary>
    public abstract class State
    {
        private readonly string name;
        internal StateManager manager;

        protected State(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }

        public abstract void Enter();
        public abstract void Exit();
        /// <summary>
        /// Called when the state pushed above this one pops.
        /// </summary>
        public abstract void Resume();
        /// <summary>
        /// Called once, when the state is added to the manager.
        /// </summary>
        public abstract void Init();

        protected State FindByName(string name)
        {
            return manager.FindByName(name);
        }

        protected void ChangeState(State state)
        {
            manager.ChangeState(state);
        }

        protected void ChangeState(string name)
        {
            manager.ChangeState(name);
        }

        protected void PushState(State state)
        {
            manager.PushState(state);
        }

        protected void PopState()
        {
            manager.PopState();
        }
    }
}
