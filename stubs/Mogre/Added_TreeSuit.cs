// Stand-in for Mogre (OGRE's .NET wrapper, not to be had here): OGRE's renderOneFrame overload that
// takes the time since the last frame, so the TreeSuit tests can step fades and timers without waiting.
using System.Windows.Forms;

namespace Mogre
{
    public partial class Root
    {
        /// <summary>One frame as RenderOneFrame(), with the given seconds since the last frame.</summary>
        public bool RenderOneFrame(float timeSinceLastFrame)
        {
            Application.DoEvents();
            if (WindowClosed)
                return false;
            FrameEvent evt = new FrameEvent();
            evt.timeSinceLastFrame = evt.timeSinceLastEvent = timeSinceLastFrame;
            clock.Restart();
            FrameListener.FrameStartedHandler handlers = FrameStarted;
            if (handlers != null)
            {
                foreach (FrameListener.FrameStartedHandler h in handlers.GetInvocationList())
                {
                    if (!h(evt))
                        return false;
                }
            }
            if (AutoCreatedWindow != null)
                AutoCreatedWindow.Update();
            return !endQueued && !WindowClosed;
        }
    }
}
