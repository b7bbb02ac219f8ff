using System.Collections.Generic;

namespace CreationEngine.Events
{
    /// <summary>
    /// One step of an event sequence. Go runs it; while Waiting is true the sequence waits.
    /// </summary>
    public class EventBase
    {
        public EventSequence Sequence { get; internal set; }
        public bool Waiting { get; protected set; }

        public EventBase()
        {
        }

        public virtual void Go(string param)
        {
        }
    }

    /// <summary>
    /// Holds its sequence until the next left click in the running game.
    /// </summary>
    public class EventWaitForClick : EventBase
    {
        public override void Go(string param)
        {
            Waiting = true;
        }

        internal void Clicked()
        {
            Waiting = false;
        }
    }

    /// <summary>
    /// Ends its sequence with a value.
    /// </summary>
    public class EventReturn : EventBase
    {
        private readonly string value;

        public EventReturn(string value)
        {
            this.value = value;
        }

        public override void Go(string param)
        {
            Sequence.Return(value);
        }
    }

    /// <summary>
    /// Events run one after another with the parameter the sequence was started with.
    /// </summary>
    public class EventSequence
    {
        private readonly EventManager manager;
        private readonly List<EventBase> events = new List<EventBase>();
        private int next = -1;
        private string param;
        internal bool ReportsReturn;

        public EventSequence(EventManager manager)
        {
            this.manager = manager;
        }

        public bool Running
        {
            get { return next >= 0; }
        }

        public void AddEvent(EventBase e)
        {
            e.Sequence = this;
            events.Add(e);
        }

        /// <summary>
        /// Starts (or restarts) the sequence and runs it up to its first waiting event.
        /// </summary>
        public void Start(string callerID, string param)
        {
            this.param = param;
            next = 0;
            manager.Started(this);
            manager.GameState.EventSequence_Started(callerID, param);
            Run();
        }

        private void Run()
        {
            while (next >= 0)
            {
                if (next >= events.Count)
                {
                    Stop();
                    return;
                }
                EventBase e = events[next++];
                e.Go(param);
                if (e.Waiting) return;
            }
        }

        internal void Click()
        {
            EventWaitForClick wait = next > 0 && next <= events.Count ? events[next - 1] as EventWaitForClick : null;
            if (wait != null && wait.Waiting)
            {
                wait.Clicked();
                Run();
            }
        }

        /// <summary>
        /// Ends the sequence; the game state hears the value if the sequence was given to
        /// EngineGameState.AddSequenceReturned.
        /// </summary>
        public void Return(string value)
        {
            Stop();
            if (ReportsReturn) manager.GameState.EventSequence_Returned(value);
        }

        private void Stop()
        {
            next = -1;
            manager.Stopped(this);
        }
    }

    /// <summary>
    /// An event by ID: running it starts each of its sequences.
    /// </summary>
    public class EventInfo
    {
        private readonly string id;
        private readonly List<EventSequence> sequences = new List<EventSequence>();

        public EventInfo(string id)
        {
            this.id = id;
        }

        public string ID
        {
            get { return id; }
        }

        public void AddSequence(EventSequence seq)
        {
            sequences.Add(seq);
        }

        public void Run(string param)
        {
            foreach (EventSequence seq in sequences)
            {
                seq.Start(id, param);
            }
        }
    }
}
