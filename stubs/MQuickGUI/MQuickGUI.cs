// Stand-in for MQuickGUI, the .NET wrapper of QuickGUI (a GUI drawn with OGRE overlays), which is not
// to be had here. Sheets of widgets, each sheet an overlay; every widget an overlay panel. An image's
// panel shows a material named name + "_RenderTextureMaterial" whose texture is the image file; labels
// and buttons hold a text area with their caption. The active sheet's top-most visible widget under the
// injected mouse position hears of the mouse entering, leaving and pressing.
using System;
using System.Collections.Generic;
using Mogre;
using MOIS;

namespace MQuickGUI
{
    /// <summary>Positions and sizes are fractions of the viewport.</summary>
    public enum QGuiMetricsMode { QGUI_GMM_RELATIVE }

    public partial class MouseEventArgs : EventArgs
    {
        public Widget widget;
        public Vector2 position;
        public MouseButtonID button;

        public MouseEventArgs(Widget widget)
        {
            this.widget = widget;
        }
    }

    public partial class GUIManager
    {
        private static int instances;
        private int instance = instances++;
        private int sheetCount;
        private Sheet activeSheet;
        private MouseCursor cursor;
        private Widget hovered;
        internal float width, height;
        internal Vector2 mouse;

        public GUIManager(uint viewportWidth, uint viewportHeight)
        {
            width = System.Math.Max(1u, viewportWidth);
            height = System.Math.Max(1u, viewportHeight);
        }

        public Sheet createSheet()
        {
            return new Sheet("QuickGUI" + instance + "/Sheet" + sheetCount++);
        }

        /// <summary>Shows the sheet and hides the one active before.</summary>
        public void setActiveSheet(Sheet s)
        {
            if (activeSheet != null && activeSheet != s)
                activeSheet.hide();
            activeSheet = s;
            if (s != null)
                s.show();
        }

        public Sheet getActiveSheet()
        {
            return activeSheet;
        }

        public MouseCursor createMouseCursor(Vector2 dimensions)
        {
            cursor = new MouseCursor(this, "QuickGUI" + instance + "/MouseCursor", dimensions);
            return cursor;
        }

        public MouseCursor getMouseCursor()
        {
            return cursor;
        }

        public bool injectTime(float time)
        {
            return true;
        }

        public bool injectMouseMove(int xPixelOffset, int yPixelOffset)
        {
            return injectMousePosition((int)mouse.x + xPixelOffset, (int)mouse.y + yPixelOffset);
        }

        public bool injectMousePosition(int xPixelPosition, int yPixelPosition)
        {
            mouse = new Vector2(System.Math.Max(0, System.Math.Min(width, xPixelPosition)),
                System.Math.Max(0, System.Math.Min(height, yPixelPosition)));
            if (cursor != null)
                cursor.Move();
            Widget over = WidgetUnderMouse();
            if (over == hovered)
                return over != null;
            Widget left = hovered;
            hovered = over;
            if (left != null)
                left.RaiseLeaves(Args(left));
            if (over != null)
                over.RaiseEnter(Args(over));
            return over != null;
        }

        public bool injectMouseButtonDown(MouseButtonID button)
        {
            Widget over = WidgetUnderMouse();
            if (over == null)
                return false;
            MouseEventArgs e = Args(over);
            e.button = button;
            over.RaiseButtonDown(e);
            return true;
        }

        /// <summary>
        /// This stub raises no event when a button is released and only reports whether a widget
        /// lies under the mouse, whereas QuickGUI also tells that widget the button came up.
        /// </summary>
        public bool injectMouseButtonUp(MouseButtonID button)
        {
            return WidgetUnderMouse() != null;
        }

        private MouseEventArgs Args(Widget w)
        {
            MouseEventArgs e = new MouseEventArgs(w);
            e.position = mouse;
            return e;
        }

        private Widget WidgetUnderMouse()
        {
            if (activeSheet == null)
                return null;
            float x = mouse.x / width, y = mouse.y / height;
            List<Widget> widgets = activeSheet.widgets;
            for (int i = widgets.Count - 1; i >= 0; i--)
            {
                Vector4 d = widgets[i].dimensions;
                if (widgets[i].visible && x >= d.x && x < d.x + d.z && y >= d.y && y < d.y + d.w)
                    return widgets[i];
            }
            return null;
        }
    }

    /// <summary>
    /// A page of widgets drawn by one overlay; widgets made later lie on top.
    /// </summary>
    public partial class Sheet
    {
        internal Overlay overlay;
        internal List<Widget> widgets = new List<Widget>();
        internal string name;
        private int count;

        internal Sheet(string name)
        {
            this.name = name;
            overlay = OverlayManager.Singleton.Create(name);
            overlay.ZOrder = 100;
        }

        public void show()
        {
            overlay.Show();
        }

        public void hide()
        {
            overlay.Hide();
        }

        private string NextName(string kind)
        {
            return name + "/" + kind + count++;
        }

        /// <summary>
        /// The two metrics-mode arguments are ignored in this stub, here and in createLabel and
        /// createImage, so dimensions are always read as fractions of the viewport; QuickGUI itself
        /// lays a widget out by the modes it is given.
        /// </summary>
        public Button createButton(Vector4 dimensions, QGuiMetricsMode positionMode, QGuiMetricsMode sizeMode)
        {
            return (Button)Add(new Button(this, NextName("Button"), dimensions));
        }

        public Label createLabel(Vector4 dimensions, QGuiMetricsMode positionMode, QGuiMetricsMode sizeMode)
        {
            return (Label)Add(new Label(this, NextName("Label"), dimensions));
        }

        /// <summary>
        /// An image named name showing textureFile through the material name + "_RenderTextureMaterial";
        /// a missing file is an error.
        /// </summary>
        public Image createImage(string name, Vector4 dimensions, string textureFile, bool showBorder,
            QGuiMetricsMode positionMode, QGuiMetricsMode sizeMode, bool texture)
        {
            return (Image)Add(new Image(this, name, dimensions, textureFile));
        }

        private Widget Add(Widget w)
        {
            widgets.Add(w);
            overlay.Add2D(w.panel);
            return w;
        }
    }

    public partial class Widget : IDisposable
    {
        public delegate void MouseButtonDownEventHandler(object source, MouseEventArgs e);
        public delegate void MouseEnterEventHandler(object source, MouseEventArgs e);
        public delegate void MouseLeavesEventHandler(object source, MouseEventArgs e);

        public event MouseButtonDownEventHandler OnMouseButtonDown;
        public event MouseEnterEventHandler OnMouseEnter;
        public event MouseLeavesEventHandler OnMouseLeaves;

        internal Sheet sheet;
        internal OverlayContainer panel;
        internal List<OverlayElement> parts = new List<OverlayElement>();
        internal Vector4 dimensions;
        internal bool visible = true;
        private string instanceName;
        private string materialName;

        internal Widget(Sheet sheet, string instanceName, string elementName, Vector4 dimensions)
        {
            this.sheet = sheet;
            this.instanceName = instanceName;
            this.dimensions = dimensions;
            panel = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", elementName);
            panel.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            panel.SetPosition(dimensions.x, dimensions.y);
            panel.SetDimensions(dimensions.z, dimensions.w);
            panel.Show();
            parts.Add(panel);
        }

        internal void SetTexture(string file)
        {
            string group = ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME;
            TextureManager.Singleton.Load(file, group, TextureType.TEX_TYPE_2D);
            MaterialPtr mat = MaterialManager.Singleton.Create(instanceName + "_RenderTextureMaterial", group);
            mat.GetTechnique(0).GetPass(0).CreateTextureUnitState(file);
            materialName = mat.Name;
            panel.MaterialName = materialName;
            mat.Dispose();
        }

        internal void RaiseButtonDown(MouseEventArgs e)
        {
            if (OnMouseButtonDown != null)
                OnMouseButtonDown(this, e);
        }

        internal void RaiseEnter(MouseEventArgs e)
        {
            if (OnMouseEnter != null)
                OnMouseEnter(this, e);
        }

        internal void RaiseLeaves(MouseEventArgs e)
        {
            if (OnMouseLeaves != null)
                OnMouseLeaves(this, e);
        }

        public string getInstanceName()
        {
            return instanceName;
        }

        public void show()
        {
            visible = true;
            panel.Show();
        }

        public void hide()
        {
            visible = false;
            panel.Hide();
        }

        public void setPosition(float x, float y)
        {
            dimensions.x = x;
            dimensions.y = y;
            panel.SetPosition(x, y);
        }

        public Vector2 getPosition(QGuiMetricsMode mode)
        {
            return new Vector2(dimensions.x, dimensions.y);
        }

        /// <summary>Takes the widget off its sheet and destroys its overlay element and material.</summary>
        public void Dispose()
        {
            sheet.widgets.Remove(this);
            visible = false;
            panel.Hide();
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                if (OverlayManager.Singleton.HasOverlayElement(parts[i].Name))
                    OverlayManager.Singleton.DestroyOverlayElement(parts[i].Name);
            }
            parts.Clear();
            if (materialName != null && MaterialManager.Singleton.ResourceExists(materialName))
                MaterialManager.Singleton.Remove(materialName);
            materialName = null;
        }
    }

    public partial class Image : Widget
    {
        internal Image(Sheet sheet, string name, Vector4 dimensions, string textureFile)
            : base(sheet, name, sheet.name + "/Image/" + name, dimensions)
        {
            SetTexture(textureFile);
        }
    }

    /// <summary>A panel with a text area showing its caption.</summary>
    public partial class Label : Widget
    {
        private TextAreaOverlayElement text;

        internal Label(Sheet sheet, string name, Vector4 dimensions)
            : base(sheet, name, name, dimensions)
        {
            text = (TextAreaOverlayElement)OverlayManager.Singleton.CreateOverlayElement("TextArea", name + "/Text");
            text.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            text.SetPosition(0, 0);
            text.SetDimensions(dimensions.z, dimensions.w);
            text.CharHeight = dimensions.w;
            panel.AddChild(text);
            parts.Add(text);
        }

        public void setText(string caption)
        {
            text.Caption = caption;
        }

        public void setTextColor(ColourValue color)
        {
            text.Colour = color;
        }
    }

    public partial class Button : Label
    {
        internal Button(Sheet sheet, string name, Vector4 dimensions)
            : base(sheet, name, dimensions)
        {
        }
    }

    /// <summary>A pointer-sized panel of its own top-most overlay that follows the injected mouse position.</summary>
    public partial class MouseCursor
    {
        private GUIManager manager;
        private Overlay overlay;
        private OverlayContainer panel;

        internal MouseCursor(GUIManager manager, string name, Vector2 size)
        {
            this.manager = manager;
            overlay = OverlayManager.Singleton.Create(name);
            overlay.ZOrder = 640;
            panel = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", name + "/Panel");
            panel.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            panel.SetDimensions(size.x / manager.width, size.y / manager.height);
            overlay.Add2D(panel);
            Move();
            overlay.Show();
        }

        internal void Move()
        {
            panel.SetPosition(manager.mouse.x / manager.width, manager.mouse.y / manager.height);
        }

        public void show()
        {
            overlay.Show();
        }

        public void hide()
        {
            overlay.Hide();
        }
    }
}
