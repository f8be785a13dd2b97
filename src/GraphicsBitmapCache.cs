/*
 * Loads bitmaps for source strings on one background worker thread and shares the resulting frame
 * arrays through a reference-counted cache. RequestResource queues a request and signals the
 * worker. The worker serves it from the cache or loads it, either from a registered "resource:"
 * stream or from the device; a file name ending in digits expands into a numbered sequence. The
 * worker then calls back with the shared array, or with null when nothing loaded. Callers give
 * arrays back through ReturnResources or RemoveFromDocument, and the last release disposes the
 * frames and drops the entry.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.IO;
using System.Linq;

namespace GraphicsEngine
{
    public class GraphicsBitmapCache : GraphicsBase
    {
        /// <summary>
        /// One queued request; its Callback is invoked on the worker thread, never on the caller's
        /// thread.
        /// </summary>
        class BitmapCacheRequest
        {
            public string Source;
            public BitmapCallback Callback;
        }

        /// <summary>
        /// One cached source and its frames, with a reference count of the holders still using
        /// them.
        /// </summary>
        class BitmapCacheItem
        {
            public string Source;
            public GraphicsBitmapResource[] Resources;

            private bool m_FromDocument;
            private int m_ReferenceCount;

            public bool Generalized;

            public BitmapCacheItem()
            {
                this.Generalized = false;
            }

            public void AddRef()
            {
                Interlocked.Increment(ref m_ReferenceCount);
            }

            /// <summary>
            /// Returns true once the count reaches zero or below, which tells ReturnResources to
            /// dispose the frames and drop the entry.
            /// </summary>
            public bool Release()
            {
                return Interlocked.Decrement(ref m_ReferenceCount) <= 0;
            }

            /// <summary>
            /// A document registration counts as one reference and marks the item, so IsInUse
            /// discounts it.
            /// </summary>
            public void AddRefFromDocument()
            {
                m_FromDocument = true;
                AddRef();
            }

            public bool IsInUse()
            {
                if (m_FromDocument)
                {
                    // 1 reference from the document, more than 1 implies however many elements
                    // are still using it.
                    if (m_ReferenceCount > 1)
                        return true;
                }
                else
                {
                    // An item loaded by request is in use while anyone holds it, e.g. a count of 1
                    // means one element still has its frames.
                    if (m_ReferenceCount > 0)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Keyed by the exact source string as requested and guarded by lock(m_Cache); the worker,
        /// element threads and document code all use it.
        /// </summary>
        Dictionary<string, BitmapCacheItem> m_Cache;

        Thread m_Thread;
        bool m_Exit;
        /// <summary>
        /// Guarded by lock(m_Requests); m_RequestReady is set on every enqueue so the worker wakes.
        /// </summary>
        Queue<BitmapCacheRequest> m_Requests;
        AutoResetEvent m_RequestReady;

        GraphicsDevice m_Device;

        public delegate void BitmapCallback(string source, GraphicsBitmapResource[] r);

        /// <summary>
        /// Returns a snapshot taken under the cache lock; the prefix test is case-sensitive, so a
        /// key such as "Resource:x" would be listed.
        /// </summary>
        public string[] GetURLsInUse()
        {
            List<string> urls = new List<string>();

            lock (m_Cache)
            {
                foreach (string key in m_Cache.Keys)
                {
                    // Don't include images that we loaded from the resource stream.
                    // These are covered by the AddResource function.
                    if (m_Cache[key].IsInUse() && !key.StartsWith(RESOURCE_PREFIX))
                        urls.Add(key);
                }
            }

            return urls.ToArray();
        }

        /// <summary>
        /// Returns the shared array without adding a reference; a source not in the cache throws
        /// KeyNotFoundException.
        /// </summary>
        public GraphicsBitmapResource[] GetResources(string source)
        {
            lock (m_Cache)
            {
                return m_Cache[source].Resources;
            }
        }

        public string GetPreviewFilename(string source)
        {
            // When using the preview effect code we need to generate files on disk
            // so the host application can access them.
            // (What we return is the filename.)
            lock (m_Cache)
            {
                if (m_Cache.ContainsKey(source))
                {
                    BitmapCacheItem r = m_Cache[source];
                    if (r.Resources != null &&
                        r.Resources.Length > 0 &&
                        r.Resources[0].SourceData != null)
                    {
                        // A new name in the temp folder, ending in the original file name so the
                        // extension follows the source.
                        string szFilename = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + System.IO.Path.GetFileName(source));
                        // Each call writes a new file, e.g. source C:\img\a.png becomes <temp
                        // folder>\<32 hex digits>.a.png holding the first frame's encoded bytes.
                        System.IO.File.WriteAllBytes(szFilename, r.Resources[0].SourceData);
                        return szFilename;
                    }
                }
            }

            // When the source is not cached or has no encoded bytes, the caller gets the source
            // string back unchanged.
            return source;
        }

        /// <summary>
        /// Returns at once; duplicate requests are queued separately, and each is served, the later
        /// ones as cache hits.
        /// </summary>
        public void RequestResource(string source, BitmapCallback callback)
        {
            lock (m_Requests)
            {
                BitmapCacheRequest r = new BitmapCacheRequest();
                r.Source = source;
                r.Callback = callback;
                m_Requests.Enqueue(r);
                // An AutoResetEvent keeps only one pending signal however often it is set, so the
                // worker rechecks the queue count instead of counting signals.
                m_RequestReady.Set();
            }
        }

        /// <summary>
        /// Worker loop: waits for a request, dequeues one at a time, finds or loads its frames,
        /// caches them with a reference for the requester, then invokes the callback outside both
        /// locks.
        /// </summary>
        void RequestThread()
        {
            try
            {
                while (!m_Exit)
                {
                    // The count is read without the lock only to decide whether to sleep; several
                    // enqueues before the worker wakes leave one signal, and the loop drains them
                    // by passing here again.
                    if (m_Requests.Count == 0)
                        m_RequestReady.WaitOne();
                    // DisposeInternal sets m_Exit and then signals, so a woken worker leaves here
                    // before touching the queue.
                    if (m_Exit)
                        break;

                    BitmapCacheRequest r = null;
                    // Dequeue under the lock only; this allows the .Callback code to make
                    // requests that don't get stalled while the .Callback executes
                    lock (m_Requests)
                    {
                        if (m_Requests.Count > 0)
                            r = m_Requests.Dequeue();
                    }

                    if (r != null)
                    {
                        // First try to find the image in the cache.  If that fails, load it.
                        BitmapCacheItem bii = null;

                        try
                        {
                            lock (m_Cache)
                            {
                                // A cache hit shares the existing item and counts this requester
                                // under the lock, so a release on another thread cannot dispose it.
                                if (m_Cache.ContainsKey(r.Source))
                                {
                                    bii = m_Cache[r.Source];
                                    bii.AddRef();
                                    GraphicsLogging.WriteInfo(r.Source, "BitmapCache.Existing");
                                }
                            }

                            if (bii == null)
                            {
                                // Load the source image(s)
                                List<string> sources = new List<string>();
                                // Relative strings and non-file URIs skip the sequence search and
                                // are loaded as given.
                                Uri u = new Uri(r.Source, UriKind.RelativeOrAbsolute);
                                if (u.IsAbsoluteUri && u.Scheme == Uri.UriSchemeFile)
                                {
                                    // If the file name ends in numeric, try to find the most continuous
                                    // set.
                                    string szFilename = u.LocalPath;
                                    string szTest = System.IO.Path.GetFileNameWithoutExtension(szFilename);

                                    int nCount = 0;
                                    string szValue = "";
                                    // Collects the trailing digits from the end, e.g. "frame007"
                                    // gives szValue "007" and nCount 3, leaving "frame" as the
                                    // stem.
                                    for (int i = szTest.Length-1; i >= 0; i--)
                                    {
                                        char ch = szTest[i];
                                        if (!char.IsNumber(ch))
                                            break;

                                        nCount++;
                                        szValue = ch + szValue;
                                    }

                                    if (nCount > 0)
                                    {
                                        // We have trailing numbers
                                        int nStart;
                                        // A digit run too large for an int fails to parse, and the
                                        // file is then loaded on its own.
                                        if (int.TryParse(szValue, out nStart))
                                        {
                                            szTest = szTest.Substring(0, szTest.Length - nCount);
                                            string szFolder = System.IO.Path.GetDirectoryName(szFilename);
                                            string szExt = System.IO.Path.GetExtension(szFilename);
                                            // Pads each number to the original width: with "000",
                                            // 7 prints "007" and 8 prints "008", while 1000 prints
                                            // in full.
                                            string szFormat = new string('0', nCount);

                                            // Adds consecutive files from the given number up to
                                            // the first gap, e.g. frame007.png to frame009.png
                                            // with no frame010.png gives three frames; if the
                                            // named file itself is absent, nothing is added.
                                            for (;;)
                                            {
                                                string szSource = szFolder + "\\" + szTest + nStart.ToString(szFormat) + szExt;
                                                if (!File.Exists(szSource))
                                                    break;

                                                sources.Add(szSource);

                                                nStart++;
                                            }
                                        }
                                    }

                                    // No sequence found, so the named file is the single frame.
                                    if (sources.Count == 0)
                                        sources.Add(szFilename);
                                }
                                else
                                {
                                    sources.Add(r.Source);
                                }

                                List<GraphicsBitmapResource> bitmaps = new List<GraphicsBitmapResource>();

                                // A frame that fails to load is logged and skipped, so a sequence
                                // may come back shorter; if every frame fails, the array is empty
                                // and the request is treated as not found.
                                foreach (string subsource in sources)
                                {
                                    try
                                    {
                                        GraphicsBitmapResource res = CreateBitmap(subsource);
                                        res.Shared = true;
                                        bitmaps.Add(res);
                                    }
                                    catch (Exception e)
                                    {
                                        GraphicsLogging.WriteError(e, "BitmapCache.Create: " + subsource);
                                    }
                                }

                                // A new item starts with a count of zero and gets its first
                                // reference only when it is added to the cache below.
                                bii = new BitmapCacheItem();
                                bii.Source = r.Source;
                                bii.Resources = bitmaps.ToArray();
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure here leaves bii null or empty, so the finally block
                            // reports null to the callback.
                            GraphicsLogging.WriteError(e, "BitmapCache.Request: " + r.Source);
                        }
                        finally
                        {
                            // Runs on every path, so each request gets exactly one callback
                            // attempt; an exception from the callback is logged and the worker
                            // goes on with the next request.
                            try
                            {
                                // Empty results are not cached, so a later request for the same
                                // source tries to load it again.
                                if (bii != null && bii.Resources != null && bii.Resources.Length > 0)
                                {
                                    lock (m_Cache)
                                    {
                                        // For a cache hit, the entry is bii itself and already has
                                        // its AddRef, so neither branch runs. A fresh load is
                                        // added with one reference for this requester.
                                        if (!m_Cache.ContainsKey(r.Source))
                                        {
                                            m_Cache.Add(r.Source, bii);
                                            bii.AddRef();
                                        }
                                        else if (m_Cache[r.Source] != bii)
                                        {
                                            // A document added the same source while this load
                                            // ran: its entry is handed out and the new frames are
                                            // disposed.
                                            foreach (GraphicsBitmapResource res in bii.Resources)
                                                res.Dispose();
                                            bii = m_Cache[r.Source];
                                            bii.AddRef();
                                        }
                                    }

                                    GraphicsLogging.WriteInfo(r.Source, "BitmapCache.Success");
                                    // The callback receives the shared array itself; the receiver
                                    // gives it back with ReturnResources(array), which finds the
                                    // entry by this reference.
                                    r.Callback.Invoke(r.Source, bii.Resources);
                                    GraphicsLogging.WriteInfo(r.Source, "BitmapCache.Callback");
                                }
                                else
                                {
                                    r.Callback.Invoke(r.Source, null);
                                    GraphicsLogging.WriteInfo(r.Source, "BitmapCache.SourceNotFound");
                                }
                            }
                            catch (Exception e)
                            {
                                GraphicsLogging.WriteError(e, "BitmapCache.Callback");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception that escapes the loop ends the worker thread, and queued requests
                // are then no longer served.
                GraphicsLogging.WriteError(e, "BitmapCache.Thread");
            }
        }

        /// <summary>
        /// Sources with this prefix are read from streams registered with AddResource instead of
        /// being loaded by name.
        /// </summary>
        public const string RESOURCE_PREFIX = "resource:";

        /// <summary>
        /// Keyed by the name after the prefix and guarded by lock(m_Resources).
        /// </summary>
        Dictionary<string, Stream> m_Resources = new Dictionary<string, Stream>();

        /// <summary>
        /// The first stream registered under a name is kept and later ones are ignored; the stream
        /// is stored by reference and read again on each load.
        /// </summary>
        public void AddResource(string szSource, Stream s)
        {
            lock (m_Resources)
            {
                if (!m_Resources.ContainsKey(szSource))
                    m_Resources.Add(szSource, s);
            }
        }

        /// <summary>
        /// Builds one frame for a single source string, checking for a registered stream before
        /// falling back to the device's own loader.
        /// </summary>
        GraphicsBitmapResource CreateBitmap(string szSource)
        {
            if (szSource != null && szSource.ToLower().StartsWith(RESOURCE_PREFIX))
            {
                // Takes the text between the first and second colon and lowercases it, e.g.
                // "resource:Logo.png" looks up "logo.png".
                string src = szSource.Split(new char[] { ':' })[1].ToLower();
                lock (m_Resources)
                {
                    if (m_Resources.ContainsKey(src))
                    {
                        Stream s = m_Resources[src];
                        // The same stream serves every load of that name, so it is rewound each
                        // time; the lock keeps the seek and the read together.
                        s.Position = 0;
                        return m_Device.CreateBitmap(szSource, s);
                    }
                }
            }
            
            // A prefixed name with no registered stream falls through to the device loader with
            // the full string.
            return m_Device.CreateBitmap(szSource);
        }

        /// <summary>
        /// The first call creates a document-marked item with count 1. A repeat call, or a source
        /// already loaded by request, only adds a reference, and the passed array is then ignored.
        /// </summary>
        public void AddFromDocument(string szFilename, GraphicsBitmapResource[] r)
        {
            lock (m_Cache)
            {
                if (!m_Cache.ContainsKey(szFilename))
                {
                    BitmapCacheItem ii = new BitmapCacheItem();
                    ii.Source = szFilename;
                    ii.Resources = r;
                    ii.AddRefFromDocument();
                    m_Cache.Add(szFilename, ii);
                }
                else
                {
                    m_Cache[szFilename].AddRef();
                }
            }
        }

        /// <summary>
        /// Releases one reference; unknown names are ignored.
        /// </summary>
        public void RemoveFromDocument(string szFilename)
        {
            lock (m_Cache)
            {
                if (m_Cache.ContainsKey(szFilename))
                {
                    BitmapCacheItem ii = m_Cache[szFilename];
                    ReturnResources(ii);
                }
            }
        }

        /// <summary>
        /// Callers must hold the m_Cache lock, as both callers here do; on the last release every
        /// frame is disposed and the entry removed.
        /// </summary>
        void ReturnResources(BitmapCacheItem ii)
        {
            if (ii.Release())
            {
                GraphicsLogging.WriteInfo(ii.Source, "BitmapCache.ReturnResources");

                foreach (GraphicsBitmapResource r in ii.Resources)
                {
                    r.Dispose();
                }

                m_Cache.Remove(ii.Source);
            }
        }

        /// <summary>
        /// Finds the entry whose array is this exact reference and releases it once; the entries
        /// are copied first so removing one cannot disturb the enumeration. An array not handed out
        /// by the cache matches nothing.
        /// </summary>
        public void ReturnResources(GraphicsBitmapResource[] r)
        {
            lock (m_Cache)
            {
                // For each source in the cache
                foreach (BitmapCacheItem ii in m_Cache.Values.ToArray())
                {
                    if (ii.Resources == r)
                    {
                        ReturnResources(ii);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The worker starts at once; as a background thread it does not keep the process alive.
        /// </summary>
        public GraphicsBitmapCache(GraphicsDevice d)
        {
            m_Cache = new Dictionary<string, BitmapCacheItem>();
            m_Requests = new Queue<BitmapCacheRequest>();
            m_Device = d;

            m_RequestReady = new AutoResetEvent(false);
            m_Thread = new Thread(RequestThread);
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        /// <summary>
        /// Stops the worker before touching the cache so no load can add entries during cleanup,
        /// then disposes the frames of every entry whatever its reference count.
        /// </summary>
        protected override void DisposeInternal()
        {
            if (m_Thread != null)
            {
                // Sets the exit flag and signals the event so the thread wakes and leaves its loop
                // before Join.
                m_Exit = true;
                m_RequestReady.Set();
                m_Thread.Join();
                m_RequestReady.Close();
                m_Thread = null;
                m_RequestReady = null;
            }

            if (m_Cache != null)
            {
                foreach (BitmapCacheItem ii in m_Cache.Values)
                {
                    if (ii != null)
                    {
                        foreach (GraphicsBitmapResource r in ii.Resources)
                        {
                            r.Dispose();
                        }
                    }
                }

                m_Cache.Clear();
                m_Cache = null;
            }

            base.DisposeInternal();
        }
    }
}
