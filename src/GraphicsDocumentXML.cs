/*
 * Loads an XML graphics document from a stream, a string or an existing XmlDocument, checks that
 * its root Composition element carries Width and Height, and keeps those sizes. The loaded
 * document can then be written back as indented XML text or a UTF-8 file, or reduced to a SHA-256
 * Base64 signature. Every loading constructor ends in Init(), which validates and caches the
 * Composition node; the parameterless constructor skips Init, so CompositionElement stays null
 * until a subclass calls Init(xml).
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography;

namespace GraphicsEngine
{
  public class GraphicsDocumentXML : GraphicsDocument
  {
    /// <summary>
    /// One hash instance is shared by all documents, so CreateSignature locks it around each
    /// computation.
    /// </summary>
    static private HashAlgorithm m_Hash = System.Security.Cryptography.SHA256.Create();

    protected XmlDocument m_Document;
    private XmlNode m_Composition;
		
    public XmlNode CompositionElement
    {
      get
      {
        return m_Composition;
      }
    }
		
    public GraphicsDocumentXML(System.IO.Stream s)
    {
      // Disposing the reader also closes the stream passed in, so callers cannot reuse it
      // afterwards.
      using (System.IO.StreamReader sr = new System.IO.StreamReader(s))
      {
        string xml = sr.ReadToEnd();
        m_Document = new XmlDocument();
        Init(xml);
      }
    }
		
    public GraphicsDocumentXML(string xml)
    {
      m_Document = new XmlDocument();
      Init(xml);
    }
		
    public GraphicsDocumentXML(XmlDocument x)
    {
      m_Document = x;
      this.Init();
    }
		
    public GraphicsDocumentXML()
    {
      m_Document = new XmlDocument();
    }
		
    protected void Init(string xml)
    {
      // With no resolver, external DTDs and entities referenced by the XML are not fetched while
      // loading.
      m_Document.XmlResolver = null;
      m_Document.LoadXml(xml);
      Init();
    }

    // Create a signature of the xml.  Used to determine uniqueness.
    public string CreateSignature()
    {
      lock (m_Hash)
      {
        // The hash covers the whole OuterXml, so two documents with identical markup get the same
        // signature, and any change to an attribute or whitespace node gives a different one.
        return System.Convert.ToBase64String(m_Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(m_Document.OuterXml)));
      }
    }
		
    // Do the basic checks of the XML to verify
    protected void Init()
    {
      // Get the composition
      m_Composition = m_Document.SelectSingleNode("Composition");
      // SelectSingleNode is run from the document node, so it matches only a root element named
      // Composition, not one nested deeper.
      if ( m_Composition == null )
      {
        throw new GraphicsException("Invalid document format, missing Composition");
      }
			
      XmlNode n;

      // Grab the width
      n = m_Composition.Attributes.GetNamedItem("Width");
      if ( n == null )
      {
        throw new GraphicsException("Invalid document format, missing Width");
      }
      // Conversions.ToInteger applies Visual Basic conversion rules, so Width="640" gives 640, and
      // text that cannot be converted throws instead of raising a GraphicsException.
      m_Width = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(n.InnerText);
			
      // Grab the height
      n = m_Composition.Attributes.GetNamedItem("Height");
      if ( n == null )
      {
        throw new GraphicsException("Invalid document format, missing Height");
      }
      m_Height = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(n.InnerText);
    }
		
    // Return the XML as string
    public string ToXML()
    {
      System.Text.StringBuilder sb;
      XmlWriterSettings xws;
			
      sb = new System.Text.StringBuilder();
			
      xws = new XmlWriterSettings();
			
      xws.Indent = true;
      xws.NewLineHandling = NewLineHandling.Replace;
      // The text is saved as UTF-8, so no declaration naming the string's UTF-16 is written.
      xws.OmitXmlDeclaration = true;
			
      using (XmlWriter w = XmlWriter.Create(sb, xws))
      {
        // Saving through the writer applies the indent and newline settings above; the writer must
        // be disposed before sb is read so all output is flushed.
        m_Document.Save(w);
      }
      return sb.ToString();
    }
		
    // Save the XML document to a file
    public virtual void Save(string szFilename)
    {
      string xml = ToXML();
      System.IO.File.WriteAllText(szFilename, xml, System.Text.Encoding.UTF8);
    }
  }
}
