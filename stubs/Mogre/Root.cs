// Stand-in for Mogre's Root, render window and viewports (the OGRE renderer's .NET wrapper cannot be had
// here). The render window is a Windows Forms window that shows only what a look at the screen needs:
// each visible entity of the viewport camera's scene as its name at its projected point, and every shown
// overlay's visible elements as labelled rectangles and text captions. It is not a renderer.
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Mogre
{
    public partial class FrameEvent
    {
        public float timeSinceLastFrame;
        public float timeSinceLastEvent;
    }

    public partial class FrameListener
    {
        public delegate bool FrameStartedHandler(FrameEvent evt);
    }

    public partial class Root
    {
        private readonly Dictionary<string, SceneManager> sceneManagers = new Dictionary<string, SceneManager>();
        private readonly Stopwatch clock = new Stopwatch();
        private bool endQueued;

        /// <summary>Makes the root and fresh resource, material, texture and overlay managers.</summary>
        public Root()
        {
            Singleton = this;
            ResourceGroupManager.Reset();
            MaterialManager.Reset();
            TextureManager.Reset();
            OverlayManager.Reset();
        }

        public static Root Singleton { get; private set; }
        public RenderWindow AutoCreatedWindow { get; private set; }

        public event FrameListener.FrameStartedHandler FrameStarted;

        public RenderWindow CreateRenderWindow(string title, uint width, uint height, bool fullScreen)
        {
            RenderWindow w = new RenderWindow(title, width, height, fullScreen);
            if (AutoCreatedWindow == null || AutoCreatedWindow.IsClosed)
                AutoCreatedWindow = w;
            return w;
        }

        public SceneManager CreateSceneManager(SceneType type, string instanceName)
        {
            // The SceneType argument is ignored and every scene manager is of the same kind,
            // unlike Mogre, which uses the type to pick the scene manager implementation.
            return OgreException.Add(sceneManagers, instanceName, new SceneManager(instanceName), "scene manager");
        }

        public bool HasSceneManager(string name) { return name != null && sceneManagers.ContainsKey(name); }

        public void DestroySceneManager(SceneManager sm)
        {
            OgreException.Find(sceneManagers, sm.Name, "scene manager");
            sceneManagers.Remove(sm.Name);
        }

        /// <summary>Runs frames until a FrameStarted handler returns false, QueueEndRendering is called or the window closes.</summary>
        public void StartRendering()
        {
            endQueued = false;
            clock.Reset();
            while (RenderOneFrame())
            {
            }
        }

        public void QueueEndRendering() { endQueued = true; }

        /// <summary>
        /// One frame: pumps window messages, raises FrameStarted with the seconds since the last frame and
        /// repaints the window. False when rendering should stop.
        /// </summary>
        public bool RenderOneFrame()
        {
            if (clock.IsRunning && clock.ElapsedMilliseconds < 10)
                Thread.Sleep(10 - (int)clock.ElapsedMilliseconds);
            return RenderOneFrame((float)clock.Elapsed.TotalSeconds);
        }

        /// <summary>One frame as RenderOneFrame(), with the given seconds since the last frame.</summary>
        public bool RenderOneFrame(float timeSinceLastFrame)
        {
            clock.Restart();
            Application.DoEvents();
            if (WindowClosed)
                return false;
            FrameEvent evt = new FrameEvent();
            evt.timeSinceLastFrame = evt.timeSinceLastEvent = timeSinceLastFrame;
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

        private bool WindowClosed { get { return AutoCreatedWindow != null && AutoCreatedWindow.IsClosed; } }

        public void Dispose()
        {
            if (AutoCreatedWindow != null)
                AutoCreatedWindow.Destroy();
            sceneManagers.Clear();
            if (Singleton == this)
                Singleton = null;
        }
    }

    public partial class Viewport
    {
        private Camera camera;

        internal Viewport(RenderWindow target, Camera cam, int zOrder)
        {
            Target = target;
            ZOrder = zOrder;
            Camera = cam;
            BackgroundColour = ColourValue.Black;
        }

        public RenderWindow Target { get; private set; }
        public int ZOrder { get; private set; }
        public int ActualWidth { get { return (int)Target.Width; } }
        public int ActualHeight { get { return (int)Target.Height; } }
        public ColourValue BackgroundColour { get; set; }

        public Camera Camera
        {
            get { return camera; }
            set
            {
                camera = value;
                if (value != null)
                    value.Viewport = this;
            }
        }
    }

    public partial class RenderWindow
    {
        private readonly List<Viewport> viewports = new List<Viewport>();
        private Bitmap buffer;

        private partial class RenderForm : Form
        {
            internal Bitmap Shown;

            public RenderForm()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
                DoubleBuffered = true;
            }

            protected override void OnPaintBackground(PaintEventArgs e) { }

            protected override void OnPaint(PaintEventArgs e)
            {
                if (Shown != null)
                    e.Graphics.DrawImageUnscaled(Shown, 0, 0);
                else
                    e.Graphics.Clear(Color.Black);
            }
        }

        internal RenderWindow(string title, uint width, uint height, bool fullScreen)
        {
            Name = title;
            Form = new RenderForm
            {
                Text = title,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(0, 0),
                ClientSize = new Size((int)width, (int)height),
                FormBorderStyle = fullScreen ? FormBorderStyle.None : FormBorderStyle.FixedSingle,
                MaximizeBox = false,
            };
            Form.FormClosed += (s, e) => IsClosed = true;
            Form.Show();
            Application.DoEvents();
        }

        public string Name { get; private set; }
        public Form Form { get; private set; }
        public bool IsClosed { get; private set; }
        public uint Width { get { return (uint)System.Math.Max(1, Form.ClientSize.Width); } }
        public uint Height { get { return (uint)System.Math.Max(1, Form.ClientSize.Height); } }
        public ushort NumViewports { get { return (ushort)viewports.Count; } }

        /// <summary>A viewport covering the window; a second one with the same ZOrder is an error.</summary>
        public Viewport AddViewport(Camera cam, int zOrder)
        {
            if (viewports.Any(v => v.ZOrder == zOrder))
                OgreException.Throw("Can't create another viewport for " + Name + " with Z-Order " + zOrder + " because a viewport exists with this Z-Order already.");
            Viewport vp = new Viewport(this, cam, zOrder);
            viewports.Add(vp);
            viewports.Sort((a, b) => a.ZOrder.CompareTo(b.ZOrder));
            return vp;
        }

        public Viewport AddViewport(Camera cam) { return AddViewport(cam, 0); }

        public Viewport GetViewport(ushort index)
        {
            if (index >= viewports.Count)
                OgreException.Throw("Index out of bounds in RenderTarget::getViewport.");
            return viewports[index];
        }

        /// <summary>Repaints the window at once (also outside the frame loop, e.g. while loading).</summary>
        public void Update()
        {
            if (IsClosed || Form.IsDisposed)
                return;
            int w = (int)Width, h = (int)Height;
            if (buffer == null || buffer.Width != w || buffer.Height != h)
                buffer = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(buffer))
                Paint(g, w, h);
            ((RenderForm)Form).Shown = buffer;
            using (Graphics g = Form.CreateGraphics())
                g.DrawImageUnscaled(buffer, 0, 0);
        }

        private void Paint(Graphics g, int w, int h)
        {
            // Viewports are kept sorted by ZOrder, so only the one with the lowest ZOrder is drawn
            // here, while OGRE renders every viewport of the window in Z order.
            Viewport vp = viewports.FirstOrDefault();
            g.Clear(vp == null ? Color.Black : OverlayElement.ToColor(vp.BackgroundColour));
            Camera cam = vp == null ? null : vp.Camera;
            if (cam != null)
            {
                Font font = OverlayManager.GetFont(12);
                foreach (Entity e in cam.SceneManager.Entities.Where(en => en.Visible && en.IsInScene).ToList())
                {
                    float x, y;
                    if (!cam.ProjectPoint(e.ParentSceneNode._getDerivedPosition(), out x, out y))
                        continue;
                    x *= w;
                    y *= h;
                    g.FillEllipse(Brushes.Yellow, x - 2, y - 2, 4, 4);
                    g.DrawString(e.Name, font, Brushes.Yellow, x + 3, y - 6);
                }
            }
            OverlayManager.Singleton.Paint(g, w, h);
        }

        public void Destroy()
        {
            IsClosed = true;
            if (!Form.IsDisposed)
                Form.Close();
            Application.DoEvents();
        }
    }
}
