using Mogre;

namespace CreationEngine
{
    /// <summary>
    /// A line of text over everything while a state loads. Every loading screen uses the same
    /// overlay names, so one must be finished before another starts; Start clears what an
    /// unfinished one left behind.
    /// </summary>
    public class LoadingScreen
    {
        private const string name = "CreationEngine/LoadingScreen";
        private RenderWindow window;
        private TextAreaOverlayElement text;

        public LoadingScreen()
        {
        }

        public void Start(RenderWindow window)
        {
            Finish();
            this.window = window;
            OverlayManager manager = OverlayManager.Singleton;
            OverlayContainer panel = (OverlayContainer)manager.CreateOverlayElement("Panel", name);
            panel.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            panel.SetPosition(0, 0.9f);
            panel.SetDimensions(1, 0.1f);

            text = (TextAreaOverlayElement)manager.CreateOverlayElement("TextArea", name + "/Text");
            panel.AddChild(text);
            text.MetricsMode = GuiMetricsMode.GMM_PIXELS;
            text.SetPosition(10, 10);
            text.CharHeight = 24;
            text.FontName = "Bullpen";
            text.ColourTop = new ColourValue(0.9f, 0.9f, 0.9f);
            text.ColourBottom = new ColourValue(0.9f, 0.9f, 0.9f);

            Overlay overlay = manager.Create(name + "/Overlay");
            overlay.ZOrder = 600;
            overlay.Add2D(panel);
            overlay.Show();
            SetText("");
        }

        /// <summary>
        /// Shows the text at once: the window is redrawn, as the caller keeps loading.
        /// </summary>
        public void SetText(string caption)
        {
            if (text == null) return;
            text.Caption = "Loading... " + caption;
            window.Update();
        }

        /// <summary>
        /// Removes the overlay; also safe when it is gone already (OverlayManager.DestroyAll).
        /// </summary>
        public void Finish()
        {
            OverlayManager manager = OverlayManager.Singleton;
            if (manager.HasOverlayElement(name + "/Text")) manager.DestroyOverlayElement(name + "/Text");
            if (manager.HasOverlayElement(name)) manager.DestroyOverlayElement(name);
            if (manager.GetByName(name + "/Overlay") != null) manager.Destroy(name + "/Overlay");
            text = null;
        }
    }
}
