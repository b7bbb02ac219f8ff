/*
 * Tracks which of five levels are complete and keeps them in save.xml as a TreeSuitSave element
 * with children Level1 to Level5. A completed level's element holds the base64 SHA-384 hash of its
 * own name. Loading marks a level complete only when the stored text matches that recomputed
 * string. LevelComplete sets a flag and rewrites the whole file.
 */
using System;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using CreationEngine;

namespace TreeSuitEngine
{
    public class SavedData
    {
        UTF8Encoding textConverter = new UTF8Encoding();

        /// <summary>
        /// The index is the level number minus 1; numbers outside 1 to 5 throw
        /// IndexOutOfRangeException.
        /// </summary>
        public bool[] Levels = new bool[5];

        public SavedData()
        {
            Levels.Initialize();
        }

        public void Load()
        {
            XmlDocument doc = new XmlDocument();
            // Any failure, including a missing file or level element, is swallowed; levels read
            // before it keep their flags.
            try
            {
                doc.Load("save.xml");

                XmlNode saveNode = doc.SelectSingleNode("/TreeSuitSave");
                for (int i = 1; i <= 5; i++)
                {
                    LoadLevel(saveNode, i);
                }
            }
            catch
            {
            }
        }

        private void LoadLevel(XmlNode saveNode, int levelNumber)
        {
            string idName = "Level" + levelNumber;
            XmlNode levelSaved = saveNode.SelectSingleNode(idName);

            // The hash input is the UTF-8 bytes of the element name, matching SaveLevel.
            byte[] encodedString = textConverter.GetBytes(idName);
            byte[] hash = new SHA384Managed().ComputeHash(encodedString);
            string sha = System.Convert.ToBase64String(hash);

            if (levelSaved.InnerText == sha)
            {
                Levels[levelNumber - 1] = true;
            }
        }

        public void LevelComplete(int levelNumber)
        {
            Levels[levelNumber - 1] = true;
            Save();
        }
        
        private void Save()
        {
            try
            {
                // Writes UTF-16 text; errors are logged, not thrown.
                XmlTextWriter writer = new XmlTextWriter("save.xml", Encoding.Unicode);

                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("TreeSuitSave");

                for (int i = 1; i <= 5; i++)
                {
                    SaveLevel(writer, i);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
            catch (Exception e)
            {
                CEDebug.WriteLine("Error saving XML document: " + e);
            }
        }

        private void SaveLevel(XmlTextWriter writer, int levelNumber)
        {
            string idName = "Level" + levelNumber;
            writer.WriteStartElement(idName);
            // An incomplete level gets an empty element, which never matches on load.
            if (Levels[levelNumber - 1])
            {
                byte[] encodedString = textConverter.GetBytes(idName); 
                byte[] hash = new SHA384Managed().ComputeHash(encodedString);
                string sha = System.Convert.ToBase64String(hash);

                writer.WriteString(sha);
            }
            writer.WriteEndElement();
        }
    }
}
