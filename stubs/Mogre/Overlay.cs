// Stand-in for Mogre's 2D overlays (the OGRE renderer's .NET wrapper cannot be had here): overlays and
// their elements by unique name, overlay scripts read for the overlays and elements they declare, and a
// plain drawing of each shown element (its rectangle labelled with its material, text captions).
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Mogre
{
    public enum GuiMetricsMode { GMM_RELATIVE, GMM_PIXELS }

    public partial class OverlayElement
    {
        private string materialName;

        internal OverlayElement(string typeName, string name)
        {
            TypeName = typeName;
            Name = name;
            IsVisible = true;
            Colour = ColourValue.White;
        }

        public string Name { get; private set; }
        public string TypeName { get; private set; }
        public GuiMetricsMode MetricsMode { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public virtual string Caption { get; set; }
        public virtual ColourValue Colour { get; set; }
        public bool IsVisible { get; private set; }
        public OverlayContainer Parent { get; internal set; }
        internal Overlay Overlay { get; set; }

        /// <summary>The material must be declared (as in OGRE).</summary>
        public string MaterialName
        {
            get { return materialName; }
            set
            {
                if (!string.IsNullOrEmpty(value) && MaterialManager.Singleton.GetByName(value) == null)
                    OgreException.Throw("Could not find material " + value + " in OverlayElement::setMaterialName");
                materialName = value;
            }
        }

        internal void SetMaterialNameUnchecked(string name) { materialName = name; }

        public MaterialPtr GetMaterial() { return (MaterialPtr)MaterialManager.Singleton.GetByName(materialName); }

        public void SetPosition(float left, float top) { Left = left; Top = top; }
        public void SetDimensions(float width, float height) { Width = width; Height = height; }
        public void Show() { IsVisible = true; }
        public void Hide() { IsVisible = false; }

        internal RectangleF PixelRect(float px, float py, int w, int h)
        {
            if (MetricsMode == GuiMetricsMode.GMM_PIXELS)
                return new RectangleF(px + Left, py + Top, Width, Height);
            return new RectangleF(px + Left * w, py + Top * h, Width * w, Height * h);
        }

        /// <summary>
        /// This stub only outlines each shown element in gray and writes its material's name
        /// inside, where OGRE renders the material itself over the element's rectangle.
        /// </summary>
        internal virtual void Paint(Graphics g, float px, float py, int w, int h)
        {
            if (!IsVisible)
                return;
            RectangleF r = PixelRect(px, py, w, h);
            g.DrawRectangle(Pens.Gray, r.X, r.Y, r.Width, r.Height);
            if (!string.IsNullOrEmpty(materialName))
                g.DrawString(materialName, OverlayManager.GetFont(11), Brushes.LightGray, r.X + 2, r.Bottom - 15);
        }

        internal static Color ToColor(ColourValue c)
        {
            System.Func<float, int> b = v => (int)(System.Math.Max(0f, System.Math.Min(1f, v)) * 255);
            return Color.FromArgb(b(c.a), b(c.r), b(c.g), b(c.b));
        }
    }

    public partial class OverlayContainer : OverlayElement
    {
        internal readonly List<OverlayElement> Children = new List<OverlayElement>();

        internal OverlayContainer(string typeName, string name) : base(typeName, name) { }

        public void AddChild(OverlayElement elem)
        {
            if (Children.Any(c => c.Name == elem.Name))
                OgreException.Throw("Child with name " + elem.Name + " already defined.");
            if (elem.Parent != null)
                elem.Parent.Children.Remove(elem);
            Children.Add(elem);
            elem.Parent = this;
        }

        internal override void Paint(Graphics g, float px, float py, int w, int h)
        {
            if (!IsVisible)
                return;
            base.Paint(g, px, py, w, h);
            RectangleF r = PixelRect(px, py, w, h);
            foreach (OverlayElement c in Children.ToList())
                c.Paint(g, r.X, r.Y, w, h);
        }
    }

    public partial class PanelOverlayElement : OverlayContainer
    {
        internal PanelOverlayElement(string typeName, string name) : base(typeName, name) { }
    }

    public partial class BorderPanelOverlayElement : PanelOverlayElement
    {
        internal BorderPanelOverlayElement(string name) : base("BorderPanel", name) { }
    }

    public partial class TextAreaOverlayElement : OverlayElement
    {
        public enum Alignment { Left, Right, Center }

        internal TextAreaOverlayElement(string name) : base("TextArea", name) { CharHeight = 0.02f; }

        public float CharHeight { get; set; }
        public string FontName { get; set; }
        public ColourValue ColourTop { get; set; }
        public ColourValue ColourBottom { get; set; }

        public override ColourValue Colour
        {
            get { return ColourTop; }
            set { ColourTop = value; ColourBottom = value; }
        }

        /// <summary>
        /// Alignment is ignored in this stub, so captions are always drawn from the element's left
        /// edge; in OGRE the setting places the caption right of, left of or centred on the
        /// element's left position.
        /// </summary>
        public void SetAlignment(Alignment a) { }

        /// <summary>
        /// Text is drawn in the single colour ColourTop with a generic sans-serif font; OGRE shades
        /// a caption from ColourTop to ColourBottom and draws it with the font named by FontName.
        /// </summary>
        internal override void Paint(Graphics g, float px, float py, int w, int h)
        {
            if (!IsVisible || string.IsNullOrEmpty(Caption))
                return;
            RectangleF r = PixelRect(px, py, w, h);
            float size = MetricsMode == GuiMetricsMode.GMM_PIXELS ? CharHeight : CharHeight * h;
            using (Brush b = new SolidBrush(ToColor(ColourTop)))
                g.DrawString(Caption, OverlayManager.GetFont(System.Math.Max(1, (int)size)), b, r.X, r.Y);
        }
    }

    public partial class Overlay
    {
        internal readonly List<OverlayContainer> Roots = new List<OverlayContainer>();
        internal int Sequence;

        internal Overlay(string name) { Name = name; ZOrder = 100; }

        public string Name { get; private set; }
        public ushort ZOrder { get; set; }
        public bool IsVisible { get; private set; }

        public void Show() { IsVisible = true; }
        public void Hide() { IsVisible = false; }

        /// <summary>Adds a top-level container; adding one that is already there changes nothing.</summary>
        public void Add2D(OverlayContainer cont)
        {
            if (!Roots.Contains(cont))
                Roots.Add(cont);
            cont.Overlay = this;
        }
    }

    public partial class OverlayManager
    {
        private static OverlayManager singleton;
        private static readonly Dictionary<int, Font> fonts = new Dictionary<int, Font>();
        private readonly Dictionary<string, Overlay> overlays = new Dictionary<string, Overlay>();
        private readonly Dictionary<string, OverlayElement> elements = new Dictionary<string, OverlayElement>();
        private readonly HashSet<string> loadedScripts = new HashSet<string>();
        private int sequence;

        public static OverlayManager Singleton { get { return singleton ?? (singleton = new OverlayManager()); } }
        internal static void Reset() { singleton = null; }

        public int ViewportHeight
        {
            get { return Root.Singleton == null || Root.Singleton.AutoCreatedWindow == null ? 0 : (int)Root.Singleton.AutoCreatedWindow.Height; }
        }

        public Overlay Create(string name)
        {
            return OgreException.Add(overlays, name, new Overlay(name) { Sequence = sequence++ }, "overlay");
        }

        /// <summary>The overlay, or null for an unknown name.</summary>
        public Overlay GetByName(string name)
        {
            Overlay o;
            return name != null && overlays.TryGetValue(name, out o) ? o : null;
        }

        /// <summary>Removes the overlay; its elements stay (destroy them by name).</summary>
        public void Destroy(string name)
        {
            foreach (OverlayContainer c in OgreException.Find(overlays, name, "overlay").Roots)
                c.Overlay = null;
            overlays.Remove(name);
        }

        public void DestroyAll()
        {
            foreach (string n in overlays.Keys.ToList())
                Destroy(n);
            loadedScripts.Clear();
        }

        /// <summary>Types: "Panel", "BorderPanel" (containers) and "TextArea".</summary>
        public OverlayElement CreateOverlayElement(string typeName, string instanceName, bool isTemplate)
        {
            OverlayElement e = null;
            if (typeName == "Panel")
                e = new PanelOverlayElement(typeName, instanceName);
            else if (typeName == "BorderPanel")
                e = new BorderPanelOverlayElement(instanceName);
            else if (typeName == "TextArea")
                e = new TextAreaOverlayElement(instanceName);
            else
                OgreException.Throw("Cannot locate factory for element type " + typeName);
            return OgreException.Add(elements, instanceName, e, "overlay element");
        }

        public OverlayElement CreateOverlayElement(string typeName, string instanceName)
        {
            return CreateOverlayElement(typeName, instanceName, false);
        }

        public OverlayElement GetOverlayElement(string name, bool isTemplate)
        {
            return OgreException.Find(elements, name, "overlay element");
        }

        public OverlayElement GetOverlayElement(string name) { return GetOverlayElement(name, false); }

        public bool HasOverlayElement(string name) { return name != null && elements.ContainsKey(name); }

        /// <summary>Removes the element from its parent or overlay; its children lose their parent.</summary>
        public void DestroyOverlayElement(string name, bool isTemplate)
        {
            OverlayElement e = OgreException.Find(elements, name, "overlay element");
            elements.Remove(name);
            if (e.Parent != null)
                e.Parent.Children.Remove(e);
            OverlayContainer c = e as OverlayContainer;
            if (c != null)
            {
                if (c.Overlay != null)
                    c.Overlay.Roots.Remove(c);
                foreach (OverlayElement child in c.Children)
                    child.Parent = null;
                c.Children.Clear();
            }
        }

        public void DestroyOverlayElement(string name) { DestroyOverlayElement(name, false); }

        public void DestroyAllOverlayElements()
        {
            foreach (string n in elements.Keys.ToList())
                DestroyOverlayElement(n);
        }

        /// <summary>
        /// Reads an overlay script once (until DestroyAll): top-level `[overlay] Name { ... }` blocks are
        /// overlays (hidden, `zorder` read); `container|element Type(Name)` lines are elements, parented to
        /// the enclosing container or added to the overlay; their metrics_mode, left, top, width, height,
        /// material, caption and char_height are read. Names already in use are reused.
        /// </summary>
        public void ParseScript(DataStreamPtr stream, string groupName)
        {
            if (!loadedScripts.Add(stream.Name))
                return;
            // The pattern stops at the closing bracket, so a ": Template" after it is ignored and
            // the element inherits nothing, whereas OGRE copies the named template's settings into
            // it; top-level template blocks are also skipped whole below (their '{' opens a null
            // scope), where OGRE registers them as templates.
            Regex header = new Regex(@"^(container|element)\s+(\w+)\s*\(\s*([^)]*?)\s*\)");
            List<object> open = new List<object>();
            object pending = null;
            foreach (KeyValuePair<int, string> l in ResourceGroupManager.ScriptLines(stream.AsString()))
            {
                string line = l.Value.Trim('{', '}', ' ', '\t');
                object top = open.Count > 0 ? open[open.Count - 1] : null;
                if (line.Length > 0)
                {
                    pending = null;
                    Match m = header.Match(line);
                    if (open.Count == 0)
                    {
                        if (!line.StartsWith("template"))
                        {
                            string name = line.StartsWith("overlay ") ? line.Substring(8).Trim() : line;
                            pending = GetByName(name) ?? Create(name);
                        }
                    }
                    else if (m.Success && top != null)
                    {
                        string name = m.Groups[3].Value;
                        OverlayElement e = HasOverlayElement(name) ? elements[name] : CreateOverlayElement(m.Groups[2].Value, name);
                        OverlayContainer c = e as OverlayContainer;
                        if (top is Overlay && c != null)
                            ((Overlay)top).Add2D(c);
                        else if (top is OverlayContainer && e.Parent != top)
                            ((OverlayContainer)top).AddChild(e);
                        pending = e;
                    }
                    else if (top != null)
                        ReadAttribute(top, line);
                }
                foreach (char ch in l.Value)
                {
                    if (ch == '{')
                    {
                        open.Add(pending);
                        pending = null;
                    }
                    else if (ch == '}' && open.Count > 0)
                        open.RemoveAt(open.Count - 1);
                }
            }
        }

        private static void ReadAttribute(object target, string line)
        {
            int sp = line.IndexOfAny(new[] { ' ', '\t' });
            if (sp < 0)
                return;
            string key = line.Substring(0, sp), value = line.Substring(sp + 1).Trim();
            float f;
            bool isNumber = float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
            Overlay o = target as Overlay;
            if (o != null)
            {
                if (key == "zorder" && isNumber)
                    o.ZOrder = (ushort)f;
                return;
            }
            OverlayElement e = (OverlayElement)target;
            TextAreaOverlayElement t = e as TextAreaOverlayElement;
            // Any other key is dropped, among them font_name, colour, colour_top, colour_bottom
            // and alignment, which OGRE's script parser applies to text areas.
            switch (key)
            {
                case "metrics_mode": e.MetricsMode = value == "pixels" ? GuiMetricsMode.GMM_PIXELS : GuiMetricsMode.GMM_RELATIVE; break;
                case "left": if (isNumber) e.Left = f; break;
                case "top": if (isNumber) e.Top = f; break;
                case "width": if (isNumber) e.Width = f; break;
                case "height": if (isNumber) e.Height = f; break;
                case "material": e.SetMaterialNameUnchecked(value); break;
                case "caption": e.Caption = value; break;
                case "char_height": if (isNumber && t != null) t.CharHeight = f; break;
            }
        }

        internal static Font GetFont(int pixels)
        {
            Font f;
            if (!fonts.TryGetValue(pixels, out f))
                fonts[pixels] = f = new Font(FontFamily.GenericSansSerif, pixels, GraphicsUnit.Pixel);
            return f;
        }

        internal void Paint(Graphics g, int w, int h)
        {
            foreach (Overlay o in overlays.Values.Where(v => v.IsVisible).OrderBy(v => v.ZOrder).ThenBy(v => v.Sequence).ToList())
            {
                foreach (OverlayContainer c in o.Roots.ToList())
                    c.Paint(g, 0, 0, w, h);
            }
        }
    }
}
