/*
 * Derives feature flags from an XML file in the common application data folder: an integer in the
 * first maximumHeight element enables licensing, and a value of 2160 or more also enables
 * animations and PSD import. If the file or element is missing, or the text is not an integer,
 * every flag stays false. Title picks its Advanced or Standard label from the animation flag.
 */
using System;
using System.IO;
using System.Xml;

namespace GraphicsEngine
{
    public class GraphicsLicensing
    {
        private bool m_Enabled;
        private bool m_Animations;
        private bool m_PSDImport;
        
        public bool Enabled { get { return m_Enabled; } }
        public bool Animations { get { return m_Animations; } }
        public bool PSDImport { get { return m_PSDImport; } }
        
        public string Title
        {
            get
            {
                if (m_Animations)
                    return My.MyProject.Application.Info.Title + " Advanced - " + My.MyProject.Application.Info.Version.ToString();
                else
                    return My.MyProject.Application.Info.Title + " Standard - " + My.MyProject.Application.Info.Version.ToString();
            }
        }
        
        public GraphicsLicensing()
        {
            m_Enabled = false;
            m_Animations = false;
            m_PSDImport = false;
            
            string filename = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\vMix\es.xml";
            if (!File.Exists(filename))
                return;
            
            XmlDocument doc = new XmlDocument();
            // With no resolver, external entities and DTDs are not fetched while loading;
            // malformed XML still throws out of the constructor.
            doc.XmlResolver = null;
            doc.LoadXml(File.ReadAllText(filename));
            
            // The "//" path finds the first maximumHeight element anywhere in the document.
            XmlNode n = doc.SelectSingleNode("//maximumHeight");
            if (n == null)
                return;
                
            int height = 0;
            if (int.TryParse(n.InnerText, out height))
            {
                m_Enabled = true;
                // Example: 1080 enables licensing only, while 2160 or 4320 also enables animations
                // and PSD import.
                if (height >= 2160)
                {
                    m_Animations = true;
                    m_PSDImport = true;
                }
            }
        }
    }
}
