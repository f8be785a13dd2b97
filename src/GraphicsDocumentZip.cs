/*
 * Stores a graphics document as a zip package holding document.xml, resources.xml, one binary part
 * per bitmap source named by a fresh GUID, and an optional thumbnail.png. Loading from a stream
 * validates the document, creates each bitmap source through the device, and registers it in the
 * device's bitmap cache under the resource filename. Those filenames are recorded so
 * DisposeInternal can remove them from the cache again. Saving walks the cache's URLs in use
 * rather than the document's Bitmap elements. In generalize mode, it rewrites matching Source
 * attributes to GUID-prefixed paths before document.xml is written.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Xml;

namespace GraphicsEngine
{
  public class GraphicsDocumentZip : GraphicsDocumentXML
  {
    private GraphicsBitmapCache m_Cache;
    private System.Collections.Generic.List<string> m_CacheFilenames;
    private byte[] m_Thumbnail;
    private bool m_Generalize;
		
    public byte[] Thumbnail
    {
      get
      {
        return m_Thumbnail;
      }
      set
      {
        m_Thumbnail = value;
      }
    }
		
    /// <summary>
    /// base(x) validates the given document. No filenames are recorded here, so disposing this
    /// instance removes nothing from the cache; the cache is used only when saving.
    /// </summary>
    public GraphicsDocumentZip(XmlDocument x, GraphicsBitmapCache c, bool generalize) : base(x)
    {
      m_CacheFilenames = new System.Collections.Generic.List<string>();
      m_Cache = c;
      m_Generalize = generalize;
    }

    /// <summary>
    /// Opens the package read-only and returns the thumbnail bytes, or null when the package has
    /// none.
    /// </summary>
    static public byte[] GetThumbnail(string szFilename)
    {
      // Open the zip package and dig out the file
      using (ZipPackage z = (ZipPackage)ZipPackage.Open(szFilename, FileMode.Open, FileAccess.Read))
      {
        return GetThumbnailInternal(z);
      }
    }
		
    public GraphicsDocumentZip(System.IO.Stream str, GraphicsDevice dev)
    {
      m_CacheFilenames = new System.Collections.Generic.List<string>();
      m_Cache = dev.BitmapCache;
      // Open the zip package and dig out the file
      using (ZipPackage z = (ZipPackage)ZipPackage.Open(str, FileMode.Open, FileAccess.Read))
      {
        // document.xml and resources.xml must both exist in the package, since GetPart throws for
        // a missing part.
        string xml = ReadXML(z, "/document.xml");
        Init(xml);
				
        xml = ReadXML(z, "/resources.xml");
        XmlDocument resources = new XmlDocument();
        resources.XmlResolver = null;
        resources.LoadXml(xml);
				
        // Resource elements without a filename attribute are skipped entirely.
        foreach ( XmlNode r in resources.SelectNodes("resources/resource") )
        {
          XmlNode filename = r.Attributes.GetNamedItem("filename");
					
          if ( filename != null )
          {
            System.Collections.Generic.List< GraphicsBitmapResource > resource = new System.Collections.Generic.List<GraphicsBitmapResource>();
						
            foreach ( XmlNode s in r.SelectNodes("source") )
            {
              XmlNode guid = s.Attributes.GetNamedItem("guid");
							
              // Sources without a guid attribute are skipped; the guid names the package part
              // holding that source's bytes.
              if ( guid != null )
              {
                using (System.IO.Stream strm = ReadStream(z, "/" + guid.InnerText))
                {
                  GraphicsBitmapResource bmp = null;
                  GraphicsDispatcher.Current.Invoke(new System.Threading.WaitCallback(delegate(object a)
                  {
                    // s.InnerText is the stored source path and strm the part's bytes; the bitmap
                    // is created through GraphicsDispatcher.Current.Invoke.
                    bmp = dev.CreateBitmap(s.InnerText, strm);
                  }));
                  bmp.Shared = true;
                  // The stream is rewound because CreateBitmap may have read it. The full bytes
                  // are then kept in SourceData, so Save can write the source again even when no
                  // file exists at its path.
                  strm.Position = 0;
                  byte[] data = new BinaryReader(strm).ReadBytes((int)strm.Length);
                  bmp.SourceData = data;
                  resource.Add(bmp);
                }
              }
            }
            GraphicsLogging.WriteInfo(filename.InnerText, "DocumentBitmapAdd");
            m_Cache.AddFromDocument(filename.InnerText, resource.ToArray());

            // Remembered so DisposeInternal removes exactly the entries this document added.
            m_CacheFilenames.Add(filename.InnerText);
          }
        }
				
        m_Thumbnail = GetThumbnailInternal(z);
      }
    }
		
    public string[] GetCacheFilenames()
    {
      return m_CacheFilenames.ToArray();
    }
		
    protected override void DisposeInternal()
    {
      // m_Cache can be null when the XmlDocument constructor was given no cache.
      if (m_CacheFilenames != null && m_Cache != null)
      {
        foreach ( string c in m_CacheFilenames )
        {
          GraphicsLogging.WriteInfo(c, "DocumentBitmapRemove");
          m_Cache.RemoveFromDocument(c);
        }
      }
      base.DisposeInternal();
    }
		
    static private byte[] GetThumbnailInternal(ZipPackage z)
    {
      string url = "/thumbnail.png";
			
      // The thumbnail part is optional; without it the result is null and Save writes no
      // thumbnail.
      if ( z.PartExists(new Uri(url, UriKind.Relative)) )
      {
        using (System.IO.Stream strm = ReadStream(z, url))
        {
          return new BinaryReader(strm).ReadBytes((int)strm.Length);
        }
      }
      return null;
    }
		
    private string ReadXML(ZipPackage z, string url)
    {
      using (System.IO.Stream strm = z.GetPart(new Uri(url, UriKind.Relative)).GetStream())
      {
        // ReadBytes reads until the whole part is in; the part is decoded as UTF-8.
        byte[] data = new BinaryReader(strm).ReadBytes((int)strm.Length);
        return System.Text.Encoding.UTF8.GetString(data);
      }
    }
		
    static private System.IO.Stream ReadStream(ZipPackage z, string url)
    {
      return z.GetPart(new Uri(url, UriKind.Relative)).GetStream();
    }
		
    // Save the XML document to a file
    public override void Save(string szFilename)
    {
      using (System.IO.Packaging.ZipPackage z = (System.IO.Packaging.ZipPackage)System.IO.Packaging.Package.Open(szFilename, FileMode.Create))
      {
        XmlDocument d = new XmlDocument();
        XmlNode resources = d.CreateElement("resources");
				
        // Write the resources
        // First of all, grab all the bitmaps from the document
        XmlNodeList bitmaps = m_Document.SelectNodes("//Bitmap");
        // Each URL the cache reports as in use becomes one resource element, whether or not a
        // Bitmap element refers to it.
        string[] urls = m_Cache.GetURLsInUse();
				
        foreach (string url in urls)
        {
          // One GUID per URL prefixes both the resource filename and its sources when
          // generalizing, e.g. "C:\img\a.png" becomes "<guid>\a.png".
          Guid u = Guid.NewGuid();
          string newUrl = url;
          if ( m_Generalize )
          {
            newUrl = u.ToString() + "\\" + Path.GetFileName(url);

            // Change all pointers to this url to the new one
            foreach ( XmlNode b in bitmaps )
            {
              XmlNode src = b.Attributes.GetNamedItem("Source");
              // Only Bitmap Source attributes exactly equal to the URL are rewritten. This changes
              // m_Document itself, so the in-memory document keeps the new paths after saving.
              if ( src != null && src.InnerText == url )
              {
                src.InnerText = newUrl;
              }
            }
          }
					
          XmlNode resource = d.CreateElement("resource");
          XmlAttribute filename = d.CreateAttribute("filename");
          filename.InnerText = newUrl;
          resource.Attributes.Append(filename);
					
          // Resources are still looked up under the original URL, since the cache was not renamed.
          GraphicsBitmapResource[] srcs = m_Cache.GetResources(url);
          for (int i=0; i<=srcs.Length-1; i++)
          {
            // A source with neither stored bytes nor an existing file is left out, so a resource
            // element can end up with no source children.
            if ( srcs[i].SourceData != null || System.IO.File.Exists(srcs[i].Source) )
            {
              XmlNode src = d.CreateElement("source");
              // A separate GUID per source names its binary part "/" + g.
              Guid g = Guid.NewGuid();
              XmlAttribute guid = d.CreateAttribute("guid");
              guid.InnerText = g.ToString();
              src.Attributes.Append(guid);
              string srcUrl = srcs[i].Source;
              if ( m_Generalize )
              {
                srcUrl = u.ToString() + "\\" + Path.GetFileName(srcs[i].Source);
              }
              src.InnerText = srcUrl;
							
              byte[] data = srcs[i].SourceData;
              if ( data == null )
              {
                data = System.IO.File.ReadAllBytes(srcs[i].Source);
              }
              WriteBinary(z, "/" + g.ToString(), data, "application/octet-stream");

              resource.AppendChild(src);
            }
          }
          resources.AppendChild(resource);
        }
        d.AppendChild(resources);
        WriteXML(z, "/resources.xml", d.OuterXml);
				
        // document.xml is written after the URL rewriting above, so it contains the generalized
        // Source paths.
        string xml = ToXML();
        WriteXML(z, "/document.xml", xml);
				
        if ( m_Thumbnail != null )
        {
          WriteBinary(z, "/thumbnail.png", m_Thumbnail, "image/png");
        }
      }
    }
		
    private void WriteXML(ZipPackage z, string filename, string xml)
    {
      WriteBinary(z, filename, System.Text.Encoding.UTF8.GetBytes(xml), "text/xml");
    }
		
    private void WriteBinary(ZipPackage z, string filename, byte[] b, string mime)
    {
      using (System.IO.Stream strm = z.CreatePart(new Uri(filename, UriKind.Relative), mime).GetStream())
      {
        strm.Write(b, 0, b.Length);
      }
    }
  }
}
