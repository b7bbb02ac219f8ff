/*
 * Builds one named 2D text box on Ogre's overlay system: a panel with a material background holds
 * a text area, and the panel sits in its own overlay that starts hidden. Every later method looks
 * these pieces up again through OverlayManager by names built from name (name, name + "/Text",
 * name + "/Overlay"). So name must stay unchanged and be unique among overlay elements, and no
 * method should be called after Dispose.
 */
using System;
using Mogre;
using MOIS;

namespace CreationEngine
{
    public class GameOverlay
    {
        public float xSize;
        public float ySize;
        public float xPosition;
        public float yPosition;
        public string material;
        public string name;

        //cream overlayul
        public GameOverlay(Viewport viewport, string Oname, float OxPos, float OyPos, float xSize, float ySize, string Omaterial)
        {
            name = Oname;
            this.xSize = xSize;
            this.ySize = ySize;
            xPosition = OxPos;
            yPosition = OyPos;
            material = Omaterial; 

            // The panel uses relative metrics, so position and size are fractions of the screen;
            // for example, a width of 0.5 covers half the viewport.
            OverlayContainer panel = (OverlayContainer)OverlayManager.Singleton.CreateOverlayElement("Panel", name);
            panel.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            panel.SetPosition(xPosition, yPosition);          
            panel.SetDimensions(xSize, ySize);

            panel.MaterialName = material;

            TextAreaOverlayElement text = (TextAreaOverlayElement)OverlayManager.Singleton.CreateOverlayElement("TextArea", name + "/Text");
            panel.AddChild(text);
            // The text uses pixel metrics, so its 10,10 offset inside the panel stays the same at
            // every resolution while the panel itself scales.
            text.MetricsMode = GuiMetricsMode.GMM_PIXELS;
            text.SetPosition(10, 10);
            text.SetDimensions(xSize, ySize);
            // Font height scales with viewport height against a 600-pixel baseline: a height of
            // 600 gives 32 and a height of 1200 gives 64.
            text.CharHeight = 32 * viewport.ActualHeight / 600;
            text.FontName = "Bullpen";
            text.ColourBottom = new ColourValue(0.9f, 0.9f, 0.9f);
            text.ColourTop = new ColourValue(0.9f, 0.9f, 0.9f);
            text.SetAlignment(TextAreaOverlayElement.Alignment.Left);

            Overlay overlay = OverlayManager.Singleton.Create(name + "/Overlay");
            overlay.Add2D(panel);
            // The overlay stays invisible until show() is called.
            overlay.Hide();
        }

        //Sterge overlayul
        public void Dispose()
        {
            // Destroys the child text first, then its panel, then the overlay, using the same
            // derived names the constructor created.
            OverlayManager.Singleton.DestroyOverlayElement(name+"/Text");
            OverlayManager.Singleton.DestroyOverlayElement(name);
            OverlayManager.Singleton.Destroy(name + "/Overlay");
        }

        public void changeText(String text)
        {
            // The text area is fetched by name on each call rather than kept in a field, so it has
            // to exist under name + "/Text".
            TextAreaOverlayElement textx = (TextAreaOverlayElement)OverlayManager.Singleton.GetOverlayElement(name + "/Text");
            textx.Caption = "" + text;
        }

        public void changeColor(ColourValue color)
        {
            TextAreaOverlayElement textx = (TextAreaOverlayElement)OverlayManager.Singleton.GetOverlayElement(name + "/Text");
            textx.Colour = color;
        }
      
        //afiseaza overlayul
        public void show()
        {
            Overlay overlay = OverlayManager.Singleton.GetByName(name + "/Overlay");
            overlay.Show();
        }

        //ascunde overlayul
        public void hide()
        {
            Overlay overlay = OverlayManager.Singleton.GetByName(name + "/Overlay");
            overlay.Hide();
        }

        //schimba textul din fisier
        public void textFromFile(String file)
        {
            // Reads the whole file line by line and appends a newline after every line, so a file
            // holding lines a and b becomes "a\nb\n" before it replaces the caption.
            System.IO.StreamReader reader = new System.IO.StreamReader("C:\\CreationEngine\\Media\\text\\"+file);
            String text = "";
            while (!reader.EndOfStream)
            {
                text += reader.ReadLine() + "\n";
            }
            changeText(text);
            reader.Close();
        }
 
        //schimba ordinea overlayurilor
        public void setOrder(ushort z)
        {
            // Overlays with a higher ZOrder are drawn above those with a lower one.
            Overlay overlay = OverlayManager.Singleton.GetByName(name + "/Overlay");
            overlay.ZOrder = z;
        }

        //schimba backgroundul overlayului
        public void changeMaterial(String material)
        {
            OverlayContainer panel = (OverlayContainer)OverlayManager.Singleton.GetOverlayElement(name,false);
            panel.MaterialName = material;
            Overlay overlay = OverlayManager.Singleton.GetByName(name + "/Overlay");
            overlay.Add2D(panel);
        }

        //schimba position
        public void changePosition(float x, float y)
        {
            OverlayContainer panel = (OverlayContainer)OverlayManager.Singleton.GetOverlayElement(name, false);
            // The position is in relative metrics, the same as in the constructor.
            panel.SetPosition(x,y);
            Overlay overlay = OverlayManager.Singleton.GetByName(name + "/Overlay");
            overlay.Add2D(panel);
        }

    }
}
