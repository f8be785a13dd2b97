/*
 * Scrolls graphics objects across the element in one of four directions. Data is turned into
 * objects by cloning the Template, and a text template is split into text objects of one line or
 * one chunk each; these wait in m_Queue. Each clock FrameTick runs Tick, which moves queued
 * objects into the owned layer m_CompositionRender until the layer covers the element's length.
 * Tick then shifts every active object by Speed and takes out those fully past the far edge. In
 * Replace mode those objects go back to the queue so the content loops, and new data rebuilds
 * everything; in Add mode new data is appended and exited objects are disposed. Queue handoffs
 * lock m_Queue; clock handlers and disposal lock m_Lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace GraphicsEngine
{
    [GraphicsXMLAttribute("Ticker", true)]
    public class TickerObject : TextObjectBase, IGraphicsTicker
    {
        /// <summary>
        /// Keys of the values registered with AddProperty in the constructor; the typed properties
        /// below read and write through them, and OnPropertyChanged reacts to changes by these
        /// names.
        /// </summary>
        public const string SPEED_PROPERTY = "Speed";
        public const string DIRECTION_PROPERTY = "Direction";
        public const string TYPE_PROPERTY = "Type";
        public const string TEMPLATE_PROPERTY = "Template";

        /// <summary>
        /// Objects waiting, in order, to enter the layer; Tick takes only from the head. The queue
        /// itself is the lock for every queue and layer handoff, and nested locking from
        /// ResetTicker into QueueObjects or ClearQueue works because Monitor locks are reentrant.
        /// </summary>
        private Queue<GraphicsObject> m_Queue;
        private float m_CurrentPosition;

        /// <summary>
        /// The setter moves the FrameTick and ClockRestart handlers from the previous clock to the
        /// new one, so through this setter only one clock drives the ticker; assigning null only
        /// detaches. Unsubscribing with freshly made delegates works because delegates with the
        /// same target and method compare equal.
        /// </summary>
        public virtual GraphicsClock m_Clock
        {
            get
            {
                return _m_Clock;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                GraphicsClock.FrameTickEventHandler tickHandler = new GraphicsClock.FrameTickEventHandler(m_Clock_FrameTick);
                GraphicsClock.ClockRestartEventHandler restartHandler = new GraphicsClock.ClockRestartEventHandler(m_Clock_ClockRestart);
                GraphicsClock oldClock = _m_Clock;
                if (oldClock != null)
                {
                    oldClock.FrameTick -= tickHandler;
                    oldClock.ClockRestart -= restartHandler;
                }

                _m_Clock = value;

                if (_m_Clock != null)
                {
                    _m_Clock.FrameTick += tickHandler;
                    _m_Clock.ClockRestart += restartHandler;
                }
            }
        }
        private GraphicsClock _m_Clock;

        /// <summary>
        /// True until the first visible Tick, which then calls ResetTicker(false) so objects queued
        /// before display are formatted with the current properties and placed from the entry edge.
        /// </summary>
        private bool m_FirstTick;
        /// <summary>
        /// Layer holding the objects currently scrolling, in the order they were added; the last
        /// one gives the trailing edge that GetLastPosition uses to place the next object. Its
        /// render target becomes this element's surface in CreateSurface.
        /// </summary>
        private GraphicsCompositionLayer m_CompositionRender;

        public GraphicsCompositionLayer Composition
        {
            get
            {
                return m_CompositionRender;
            }
        }

        /// <summary>
        /// Stored in the property table; assigning a different object raises OnPropertyChanged,
        /// which copies it into m_Template and rebuilds the ticker.
        /// </summary>
        public GraphicsObject Template
        {
            get
            {
                return (GraphicsObject)GetProperty(TEMPLATE_PROPERTY).Value;
            }
            set
            {
                GetProperty(TEMPLATE_PROPERTY).Value = value;
            }
        }

        /// <summary>
        /// Cap on active plus queued objects in Add mode: UpdateData only queues new objects while
        /// the total is below 50. One item can produce several objects, so 49 plus three new ones
        /// makes 52.
        /// </summary>
        public const int MAXIMUM_QUEUED = 50;
        /// <summary>
        /// Longest chunk, in characters, that SplitTextHorizontal makes for the horizontal
        /// directions.
        /// </summary>
        public const int MAX_TEXT_PER_OBJECT_X = 100;
        public const int MAX_TEXT_PER_OBJECT_Y = 500;

        public float Speed
        {
            get
            {
                return GetPropertySingle(SPEED_PROPERTY);
            }
            set
            {
                SetPropertySingle(SPEED_PROPERTY, value);
            }
        }

        public GraphicsTickerDirection Direction
        {
            get
            {
                // The stored value goes through Convert.ToInt32 before the cast, so both an enum
                // value and a plain number stored in the property read back as the enum.
                return (GraphicsTickerDirection)Convert.ToInt32(GetProperty(DIRECTION_PROPERTY).Value);
            }
            set
            {
                GetProperty(DIRECTION_PROPERTY).Value = value;
            }
        }

        public GraphicsTickerType Type
        {
            get
            {
                return (GraphicsTickerType)Convert.ToInt32(GetProperty(TYPE_PROPERTY).Value);
            }
            set
            {
                GetProperty(TYPE_PROPERTY).Value = value;
            }
        }

        protected override bool GetDefaultLockedValue()
        {
            return false;
        }

        /// <summary>
        /// Working copy of the Template property and the prototype every queued entry is cloned
        /// from; OnPropertyChanged keeps it in step with the property.
        /// </summary>
        private GraphicsObject m_Template;

        /// <summary>
        /// Builds the objects for one piece of data. A text template yields one text object per
        /// split piece, with its text taken from the item named &lt;Name&gt;.Text when data is
        /// given and from the template otherwise. Any other template is cloned once and filled
        /// first from the stored data items, then from the incoming ones, so an incoming value wins
        /// over a stored one with the same name.
        /// </summary>
        private GraphicsObject[] CreateTemplate(IGraphicsDataItem[] data)
        {
            if (m_Template is TextObject)
            {
                string szText = ((TextObject)m_Template).Text;
                if (data != null)
                {
                    szText = GetTextData(data);
                }

                return CreateObjectsFromText(szText);
            }
            else
            {
                GraphicsObject objectTemplate = (GraphicsObject)m_Template.Clone();
                ApplyDataToLayer(objectTemplate, m_Data.GetItems());
                ApplyDataToLayer(objectTemplate, data);
                return new GraphicsObject[] { objectTemplate };
            }
        }

        /// <summary>
        /// Vertical directions split at line breaks; horizontal ones split into chunks of at most
        /// MAX_TEXT_PER_OBJECT_X characters. Each piece is a template clone that FormatTextObject
        /// overwrites with the ticker's own properties, and only after that is its text set, so the
        /// piece's text survives the copy.
        /// </summary>
        private GraphicsObject[] CreateObjectsFromText(string szData)
        {
            List<GraphicsObject> obj = new List<GraphicsObject>();
            string[] lines = null;

            switch (Direction)
            {
                case GraphicsTickerDirection.Bottom:
                case GraphicsTickerDirection.Top:
                    lines = SplitTextVertical(szData);
                    break;
                default:
                    lines = SplitTextHorizontal(szData, MAX_TEXT_PER_OBJECT_X);
                    break;
            }

            foreach (string s in lines)
            {
                TextObject textEntry = (TextObject)m_Template.Clone();
                FormatTextObject(textEntry);
                textEntry.Text = s;
                obj.Add(textEntry);
            }
            return obj.ToArray();
        }

        /// <summary>
        /// One entry per line, with an empty line turned into a single space so it still yields an
        /// entry. Example: the lines A, blank, B give "A", " ", "B"; a trailing line break adds
        /// nothing, and an empty string gives no entries.
        /// </summary>
        private string[] SplitTextVertical(string s)
        {
            List<string> res = new List<string>();
            using (StringReader sr = new StringReader(s))
            {
                while (true)
                {
                    string line = sr.ReadLine();
                    if (line == null) break;
                    if (line == "")
                    {
                        res.Add(" ");
                    }
                    else
                    {
                        res.Add(line);
                    }
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Cuts s into pieces no longer than maxLength. It breaks at the last space inside the
        /// window when that space is past index 0, and cuts hard at maxLength otherwise. With
        /// includeSpace the break space starts the next piece, so the pieces concatenate back to
        /// the input. Example with maxLength 8: "hello world foo" gives "hello", " world", " foo";
        /// the second window " world f" breaks at its space at 6, and the space at 0 never counts.
        /// </summary>
        private string[] SplitTextHorizontal(string s, int maxLength, bool includeSpace = true)
        {
            List<string> res = new List<string>();
            while (s.Length > maxLength)
            {
                string lineToAdd = s.Substring(0, maxLength);
                int lastSpace = lineToAdd.LastIndexOf(" ");
                if (lastSpace > 0)
                {
                    lineToAdd = s.Substring(0, lastSpace);
                    if (includeSpace == true)
                    {
                        s = s.Substring(lastSpace);
                    }
                    else
                    {
                        s = s.Substring(lastSpace + 1);
                    }
                }
                else
                {
                    s = s.Substring(maxLength);
                }
                res.Add(lineToAdd);
            }
            res.Add(s); // Add remainder
            return res.ToArray();
        }

        private string GetTextData(IGraphicsDataItem[] data)
        {
            return GetTextData(Name + ".Text", data, true);
        }

        /// <summary>
        /// Returns the value of the first item named exactly szName, or null when data is null or
        /// no name matches. With directionFormat a separator is appended, a line break for Top and
        /// Bottom and a space otherwise, so texts queued one after another in Add mode stay apart.
        /// </summary>
        private string GetTextData(string szName, IGraphicsDataItem[] data, bool directionFormat)
        {
            if (data != null)
            {
                foreach (IGraphicsDataItem d in data)
                {
                    if (d.Name == szName)
                    {
                        if (directionFormat == true)
                        {
                            switch (Direction)
                            {
                                case GraphicsTickerDirection.Bottom:
                                case GraphicsTickerDirection.Top:
                                    return d.Value + "\r\n";
                                default:
                                    return d.Value + " ";
                            }
                        }
                        else
                        {
                            return d.Value;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Fills a LayerObject's direct children from data. A text child named C takes the item
        /// &lt;Name&gt;.C.Text, and an image child with a GraphicsBitmapSource takes
        /// &lt;Name&gt;.C.Source. Children with no matching item, other child types and templates
        /// that are not layers are left unchanged, and so is everything when data is null.
        /// </summary>
        private void ApplyDataToLayer(GraphicsObject o, IGraphicsDataItem[] data)
        {
            if (data != null)
            {
                if (o is LayerObject)
                {
                    foreach (GraphicsObject innerObject in ((LayerObject)o).Composition.Objects)
                    {
                        if (innerObject is TextObject)
                        {
                            TextObject innerText = (TextObject)innerObject;
                            string szText = GetTextData(Name + "." + innerText.Name + ".Text", data, false);
                            if (szText != null)
                            {
                                innerText.Text = szText;
                            }
                        }
                        else if (innerObject is ImageObject)
                        {
                            ImageObject img = (ImageObject)innerObject;
                            GraphicsBitmapSource innerImgSource = (GraphicsBitmapSource)img.Bitmap;
                            if (innerImgSource != null)
                            {
                                foreach (IGraphicsDataItem d in data)
                                {
                                    if (d.Name == Name + "." + img.Name + ".Source")
                                    {
                                        innerImgSource.Source = d.Value;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies all of the ticker's own properties onto t, then sets the orientation. Vertical
        /// directions get the ticker's width, auto height and wrapping, with SingleLine cleared;
        /// horizontal ones get the ticker's height, auto width and no wrapping, with SingleLine
        /// set. The bit operations change only the SingleLine flag and keep the other effects.
        /// </summary>
        private void FormatTextObject(TextObject t)
        {
            GraphicsTickerDirection direction = this.Direction;
            t.FromProperties(ToProperties());
            switch (direction)
            {
                case GraphicsTickerDirection.Bottom:
                case GraphicsTickerDirection.Top:
                    t.AutoSize = GraphicsAutoSize.Height;
                    t.WordWrapping = GraphicsWordWrapping.Wrap;
                    t.TextEffect = t.TextEffect & ~GraphicsTextEffect.SingleLine;
                    t.Width = Width;
                    break;
                default:
                    t.AutoSize = GraphicsAutoSize.Width;
                    t.WordWrapping = GraphicsWordWrapping.NoWrap;
                    t.TextEffect = t.TextEffect | GraphicsTextEffect.SingleLine;
                    t.Height = Height;
                    break;
            }
        }

        /// <summary>
        /// The element's surface is the layer's render target. It is refreshed only when the
        /// surface is missing or no longer matches the layer size, as after a resize.
        /// </summary>
        protected override void CreateSurface()
        {
            if (m_Surface == null || m_Surface.Size != m_CompositionRender.Size)
            {
                m_CompositionRender.UpdateRenderTarget(ref m_Surface);
            }
        }

        public TickerObject(GraphicsCompositionBase c) : base(c)
        {
            // The queue exists before anything that can lock it, including the clock handlers
            // attached below.
            m_Queue = new Queue<GraphicsObject>();
            m_CurrentPosition = 0;
            m_FirstTick = true;
            m_Template = null;
            AddProperty(SPEED_PROPERTY, 1.0f);
            AddProperty(DIRECTION_PROPERTY, GraphicsTickerDirection.Left);
            AddProperty(TYPE_PROPERTY, GraphicsTickerType.Replace);

            // The clock is attached before m_CompositionRender exists. A tick or restart arriving
            // before the layer is made below would see a null layer.
            m_Clock = m_Composition.GetClock();

            m_CompositionRender = new GraphicsCompositionLayer(c);
            m_CompositionRender.AlwaysCreateRenderTarget = true;
            m_CompositionRender.SetOwner(this);
            // The layer takes the element's size rounded to whole pixels; Math.Round rounds halves
            // to even, so 320.5 by 40.6 becomes 320 by 41.
            m_CompositionRender.Resize(new GraphicsSize((int)Math.Round(Width), (int)Math.Round(Height)));

            // The default template is a new text object on the layer's composition; the two calls
            // after it is registered build the data items and seed Text from it.
            m_Template = new TextObject(m_CompositionRender);
            AddProperty(TEMPLATE_PROPERTY, m_Template);

            UpdateDataItems();
            UpdateTextPropertyFromTemplate();
        }

        /// <summary>
        /// Rebuilds the data item list from scratch for the current template, registering each item
        /// with AddInterface(this). A text template gets one TEXT_PROPERTY item bound to the
        /// ticker. A layer template gets one &lt;child&gt;.Text item per text child and one
        /// &lt;child&gt;.Source item per image child with a bitmap source. A null template, or a
        /// template of another kind, leaves the list empty.
        /// </summary>
        private void UpdateDataItems()
        {
            m_Data.Clear();
            if (m_Template == null) return;
            if (m_Template is TextObject)
            {
                TextObject t = (TextObject)m_Template;
                ((GraphicsDataItemImpl)m_Data.Add(TEXT_PROPERTY, GraphicsDataType.Text, this, null, t.Text)).AddInterface(this);
            }
            else if (m_Template is LayerObject)
            {
                LayerObject l = (LayerObject)m_Template;
                foreach (GraphicsObject innerObject in l.Composition.Objects)
                {
                    if (innerObject is TextObject)
                    {
                        TextObject innerText = (TextObject)innerObject;
                        ((GraphicsDataItemImpl)m_Data.Add(innerText.Name + ".Text", GraphicsDataType.Text, innerText, null, innerText.Text)).AddInterface(this);
                    }
                    else if (innerObject is ImageObject)
                    {
                        ImageObject img = (ImageObject)innerObject;
                        GraphicsBitmapSource innerImgSource = (GraphicsBitmapSource)img.Bitmap;
                        if (innerImgSource != null)
                        {
                            ((GraphicsDataItemImpl)m_Data.Add(img.Name + ".Source", GraphicsDataType.Image, null, null, innerImgSource.Source)).AddInterface(this);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies a text template's text into the Text property and marks it as the default value;
        /// other templates leave Text as it is.
        /// </summary>
        private void UpdateTextPropertyFromTemplate()
        {
            if (m_Template != null)
            {
                if (m_Template is TextObject)
                {
                    TextObject t = (TextObject)m_Template;
                    GraphicsProperty p = GetProperty(TEXT_PROPERTY);
                    p.SetValue(t.Text, null, true);
                    p.SetAsDefault();
                }
            }
        }

        /// <summary>
        /// Reverse of the method above; the as cast gives the template null text when the property
        /// holds something other than a string.
        /// </summary>
        private void UpdateTemplateFromTextProperty()
        {
            if (m_Template != null)
            {
                if (m_Template is TextObject)
                {
                    TextObject t = (TextObject)m_Template;
                    GraphicsProperty p = GetProperty(TEXT_PROPERTY);
                    t.Text = p.Value as string;
                }
            }
        }

        /// <summary>
        /// Writes the stored data back into the template so later clones carry it. A text template
        /// takes the &lt;Name&gt;.Text item with its direction separator appended; a layer template
        /// takes its children's values through ApplyDataToLayer.
        /// </summary>
        private void UpdateTemplateFromCurrentData()
        {
            if (m_Template != null)
            {
                if (m_Template is TextObject)
                {
                    TextObject t = (TextObject)m_Template;
                    t.Text = GetTextData(m_Data.GetItems());
                }
                else
                {
                    ApplyDataToLayer(m_Template, m_Data.GetItems());
                }
            }
        }

        /// <summary>
        /// The Template property is resolved against the layer rather than the element's own
        /// composition; every other property goes to the base.
        /// </summary>
        protected override GraphicsCompositionBase GetCompositionForProperty(GraphicsProperty p)
        {
            if (p.Name == TEMPLATE_PROPERTY)
            {
                return m_CompositionRender;
            }
            else
            {
                return base.GetCompositionForProperty(p);
            }
        }

        protected override void OnProcessTextData(IGraphicsDataItem[] i)
        {
            UpdateData(i);
        }

        /// <summary>
        /// In Add mode, objects for the new data are queued only while the clock runs and fewer
        /// than MAXIMUM_QUEUED objects are active or queued: with 49 present the data is queued,
        /// with 50 it is not. Replace mode disposes everything and starts over with the new data.
        /// In both modes the template and the Text property are then refreshed from the stored
        /// data.
        /// </summary>
        protected void UpdateData(IGraphicsDataItem[] itm)
        {
            if (Type == GraphicsTickerType.Add)
            {
                int iCount = GetActiveAndQueuedCount();
                if (m_Clock.Running && iCount < MAXIMUM_QUEUED)
                {
                    QueueObjects(CreateTemplate(itm));
                }
            }
            else
            {
                UpdateDataReplace(itm);
            }

            UpdateTemplateFromCurrentData();
            UpdateTextPropertyFromTemplate();
        }

        private int GetActiveAndQueuedCount()
        {
            // checked throws OverflowException instead of wrapping to a negative count.
            return checked(GetActiveCount() + GetQueuedCount());
        }

        private int GetQueuedCount()
        {
            if (m_Queue != null)
            {
                return m_Queue.Count;
            }
            else
            {
                return 0;
            }
        }

        private int GetActiveCount()
        {
            if (m_CompositionRender != null)
            {
                return m_CompositionRender.Count;
            }
            else
            {
                return 0;
            }
        }

        private GraphicsObject GetFirstObject()
        {
            lock (m_Queue)
            {
                if (m_CompositionRender != null && m_CompositionRender.Count > 0)
                {
                    return m_CompositionRender.Objects[0];
                }
                else if (m_Queue.Count > 0)
                {
                    return m_Queue.ToArray()[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Disposes all active and queued objects. In Replace mode it then queues fresh ones built
        /// from itm, or from the template alone when itm is null.
        /// </summary>
        private void UpdateDataReplace(IGraphicsDataItem[] itm)
        {
            ResetTicker(true, itm);
        }

        /// <summary>
        /// Renders the head of the queue here while it is still marked for rendering, because Tick
        /// does not dequeue it until that is done. Then it renders the layer, whose target is this
        /// element's surface.
        /// </summary>
        protected override void OnRender(GraphicsContext ctx)
        {
            lock (m_Queue)
            {
                if (m_Queue.Count > 0)
                {
                    GraphicsObject nextObj = m_Queue.Peek();
                    if (nextObj.Invalidated == InvalidatedType.Render)
                    {
                        nextObj.Render(ctx);
                    }
                }
            }
            if (m_CompositionRender != null)
            {
                m_CompositionRender.Render();
            }
        }

        /// <summary>
        /// Sums how much each active object covers along the scroll axis, counting only positive
        /// shares. Example for Left with length 300: an object at X -30 with width 100 adds 70. An
        /// object that has not fully entered, such as one at 250 or waiting at 300, still counts in
        /// full. Right and Bottom clip at the far edge instead, so for Right an object at 250 with
        /// width 100 adds min(100, 50) = 50.
        /// </summary>
        private float GetActiveLength(float screenLength)
        {
            float result = 0.0f;
            GraphicsTickerDirection dir = Direction;
            GraphicsObject[] objects = m_CompositionRender.Objects;
            if (objects != null)
            {
                float tmp = 0;
                foreach (GraphicsObject o in objects)
                {
                    switch (dir)
                    {
                        case GraphicsTickerDirection.Top:
                            if (o.Y < 0)
                            {
                                tmp = o.Y + o.Height;
                            }
                            else
                            {
                                tmp = o.Height;
                            }
                            break;
                        case GraphicsTickerDirection.Bottom:
                            if (o.Y <= 0)
                            {
                                tmp = o.Height;
                            }
                            else if (o.Y < screenLength)
                            {
                                tmp = Math.Min(o.Height, screenLength - o.Y);
                            }
                            break;
                        case GraphicsTickerDirection.Right:
                            if (o.X <= 0)
                            {
                                tmp = o.Width;
                            }
                            else if (o.X < screenLength)
                            {
                                tmp = Math.Min(o.Width, screenLength - o.X);
                            }
                            break;
                        default:
                            if (o.X < 0)
                            {
                                tmp = o.X + o.Width;
                            }
                            else
                            {
                                tmp = o.Width;
                            }
                            break;
                    }
                    if (tmp > 0)
                    {
                        result += tmp;
                    }
                }
            }
            return result;
        }

        private float GetScreenLength()
        {
            return GetObjectLength(this);
        }

        /// <summary>
        /// Length along the scroll axis: the height for Top and Bottom, the width otherwise.
        /// GetScreenLength applies it to the element itself.
        /// </summary>
        private float GetObjectLength(GraphicsObject o)
        {
            switch (Direction)
            {
                case GraphicsTickerDirection.Top:
                case GraphicsTickerDirection.Bottom:
                    return o.Height;
                default:
                    return o.Width;
            }
        }

        /// <summary>
        /// Coordinate of the trailing edge, the edge facing the side objects enter from: the right
        /// edge for Left, the left edge for Right, the bottom edge for Top and the top edge for
        /// Bottom.
        /// </summary>
        private float GetObjectLastPosition(GraphicsObject o)
        {
            switch (Direction)
            {
                case GraphicsTickerDirection.Left:
                    return o.X + o.Width;
                case GraphicsTickerDirection.Right:
                    return o.X;
                case GraphicsTickerDirection.Top:
                    return o.Y + o.Height;
                default:
                    return o.Y;
            }
        }

        /// <summary>
        /// Trailing edge of the most recently added active object. It is 0 when the layer is empty,
        /// which Tick treats as on screen, so the next object is placed just off screen.
        /// </summary>
        private float GetLastPosition()
        {
            GraphicsObject[] objects = m_CompositionRender.Objects;
            if (objects != null && objects.Length > 0)
            {
                GraphicsObject last = objects[objects.Length - 1];
                return GetObjectLastPosition(last);
            }
            return 0;
        }

        /// <summary>
        /// Under the queue lock, re-formats all queued and active text objects for the current
        /// direction and properties, then takes every object out of the layer. With clearObjects,
        /// the removed and the queued objects are all disposed. Otherwise the active objects go
        /// back to the front of the queue, in their on-screen order, ahead of the objects already
        /// queued, and Tick later places them again from the entry edge. In Replace mode an empty
        /// queue is then refilled from data or the template. Nothing happens while the layer is
        /// null.
        /// </summary>
        protected void ResetTicker(bool clearObjects, IGraphicsDataItem[] data = null)
        {
            if (m_CompositionRender != null)
            {
                lock (m_Queue)
                {
                    GraphicsObject[] oldQueue = m_Queue.ToArray();
                    foreach (GraphicsObject go in oldQueue)
                    {
                        if (go is TextObject)
                        {
                            FormatTextObject((TextObject)go);
                        }
                    }

                    GraphicsObject[] objects = m_CompositionRender.Objects;

                    foreach (GraphicsObject go in objects)
                    {
                        if (go is TextObject)
                        {
                            FormatTextObject((TextObject)go);
                        }

                        if (clearObjects)
                        {
                            // The second argument keeps the removed object: false here, where the
                            // object is disposed, and true where it is re-queued.
                            m_CompositionRender.Remove(go, false, true);
                        }
                        else
                        {
                            m_CompositionRender.Remove(go, true, true);
                        }
                    }

                    if (clearObjects)
                    {
                        ClearQueue();
                    }
                    else
                    {
                        m_Queue.Clear();
                        foreach (GraphicsObject go in objects)
                        {
                            m_Queue.Enqueue(go);
                        }
                        foreach (GraphicsObject go in oldQueue)
                        {
                            m_Queue.Enqueue(go);
                        }
                    }

                    if (Type == GraphicsTickerType.Replace && m_Queue.Count == 0)
                    {
                        QueueObjects(CreateTemplate(data));
                    }
                }
            }
        }

        /// <summary>
        /// After the base reset, the active objects are re-queued without being disposed, so the
        /// scroll restarts from the entry edge with the same objects.
        /// </summary>
        protected override void ResetText()
        {
            base.ResetText();
            ResetTicker(false);
        }

        /// <summary>
        /// True only in Replace mode while the layer exists.
        /// </summary>
        private bool IsReplace()
        {
            if (m_CompositionRender != null && Type == GraphicsTickerType.Replace)
            {
                return true;
            }
            return false;
        }

        private void QueueObject(GraphicsObject value)
        {
            lock (m_Queue)
            {
                m_Queue.Enqueue(value);
            }
        }

        private void QueueObjects(GraphicsObject[] value)
        {
            lock (m_Queue)
            {
                foreach (GraphicsObject go in value)
                {
                    m_Queue.Enqueue(go);
                }
            }
        }

        /// <summary>
        /// Places o so its leading edge meets pos: its left edge for Left, its right edge for
        /// Right, its top edge for Top and its bottom edge for Bottom. The other coordinate is set
        /// to 0.
        /// </summary>
        private void SetObjectPosition(GraphicsObject o, float pos)
        {
            switch (Direction)
            {
                case GraphicsTickerDirection.Left:
                    o.X = pos;
                    o.Y = 0;
                    break;
                case GraphicsTickerDirection.Right:
                    o.X = pos - o.Width;
                    o.Y = 0;
                    break;
                case GraphicsTickerDirection.Top:
                    o.Y = pos;
                    o.X = 0;
                    break;
                default:
                    o.Y = pos - o.Height;
                    o.X = 0;
                    break;
            }
        }

        /// <summary>
        /// Places o just beyond the entry edge: at X = screenLength for Left, with its right edge
        /// at 0 for Right, at Y = screenLength for Top, and with its bottom edge at 0 for Bottom.
        /// </summary>
        private void SetObjectPositionOffscreen(GraphicsObject o, float screenLength)
        {
            switch (Direction)
            {
                case GraphicsTickerDirection.Left:
                    o.X = screenLength;
                    o.Y = 0;
                    break;
                case GraphicsTickerDirection.Right:
                    o.X = 0 - o.Width;
                    o.Y = 0;
                    break;
                case GraphicsTickerDirection.Top:
                    o.Y = screenLength;
                    o.X = 0;
                    break;
                default:
                    o.Y = 0 - o.Height;
                    o.X = 0;
                    break;
            }
        }

        /// <summary>
        /// True once o has fully passed the exit edge. The tests are strict, so an object whose
        /// edge lies exactly on the boundary is not yet complete.
        /// </summary>
        private bool IsObjectPositionCompleted(GraphicsObject o, float screenLength)
        {
            switch (Direction)
            {
                case GraphicsTickerDirection.Left:
                    if (GetObjectLastPosition(o) < 0)
                    {
                        return true;
                    }
                    break;
                case GraphicsTickerDirection.Right:
                    if (o.X > screenLength)
                    {
                        return true;
                    }
                    break;
                case GraphicsTickerDirection.Top:
                    if (GetObjectLastPosition(o) < 0)
                    {
                        return true;
                    }
                    break;
                default:
                    if (o.Y > screenLength)
                    {
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Runs on each frame while the element is visible. It fills the layer from the queue,
        /// moves every active object by Speed in the scroll direction, retires those fully past the
        /// exit edge, and asks for a redraw.
        /// </summary>
        protected void Tick()
        {
            if (!Visible) return;
            if (m_FirstTick)
            {
                ResetTicker(false);
                m_FirstTick = false;
            }

            float screenLength = GetScreenLength();
            float currentLength = GetActiveLength(screenLength);

            // Keeps taking from the queue while the active length does not exceed the element's
            // length. Each new object adds its full length, so the loop stops once the content
            // reaches past the far side or the queue runs empty.
            while (currentLength <= screenLength)
            {
                GraphicsObject nextObj = null;
                lock (m_Queue)
                {
                    if (m_Queue.Count > 0)
                    {
                        nextObj = m_Queue.Peek();
                        // A head object still waiting to be rendered stays queued: the element
                        // invalidates itself so OnRender draws it, and the break leaves the whole
                        // fill loop for this frame.
                        if (nextObj.Invalidated == InvalidatedType.Render)
                        {
                            Invalidate(InvalidatedType.Render);
                            break; // Wait for object to render
                        }
                        nextObj = m_Queue.Dequeue();
                    }
                }
                if (nextObj == null) break;
                currentLength += GetObjectLength(nextObj);
                float lastPos = GetLastPosition();
                // Example for Left with length 300: if the last object ends at 200, inside the
                // element, the new one starts off screen at 300, leaving a gap. If it ends at 420,
                // beyond the edge, the new one starts at 420 and follows it with no gap.
                if (lastPos >= 0 && lastPos <= screenLength)
                {
                    SetObjectPositionOffscreen(nextObj, screenLength);
                }
                else
                {
                    SetObjectPosition(nextObj, lastPos);
                }

                m_CompositionRender.Add(nextObj, true);
            }

            GraphicsObject[] objects = m_CompositionRender.Objects;
            // With nothing active there is nothing to move, and no redraw is requested here.
            if (objects.Length == 0) return;

            GraphicsTickerDirection dir = Direction;

            if (objects != null)
            {
                // Every active object moves by Speed per tick: left for Left, up for Top, right
                // for Right and down for Bottom.
                foreach (GraphicsObject o in objects)
                {
                    switch (dir)
                    {
                        case GraphicsTickerDirection.Right:
                            o.X += Speed;
                            break;
                        case GraphicsTickerDirection.Top:
                            o.Y -= Speed;
                            break;
                        case GraphicsTickerDirection.Bottom:
                            o.Y += Speed;
                            break;
                        default:
                            o.X -= Speed;
                            break;
                    }
                }

                // Objects fully past the exit edge leave the layer. Replace mode keeps them and
                // appends them to the queue so the content repeats in a loop; Add mode disposes
                // them, so each item passes once.
                foreach (GraphicsObject o in objects)
                {
                    if (IsObjectPositionCompleted(o, screenLength))
                    {
                        if (Type == GraphicsTickerType.Replace)
                        {
                            m_CompositionRender.Remove(o, true, true);
                            lock (m_Queue)
                            {
                                m_Queue.Enqueue(o);
                            }
                        }
                        else
                        {
                            m_CompositionRender.Remove(o, false, true);
                        }
                    }
                }
            }
            Invalidate(InvalidatedType.Render);
        }

        /// <summary>
        /// Ticks run under m_Lock, the same lock that restarts and disposal use. DisposeInternal
        /// clears the clock before taking that lock, so a tick waiting on it finds null and skips
        /// Tick.
        /// </summary>
        private void m_Clock_FrameTick(object sender, EventArgs e)
        {
            lock (m_Lock)
            {
                if (m_Clock != null)
                {
                    Tick();
                }
            }
        }

        /// <summary>
        /// In Add mode, or when there is no layer, every active and queued object is disposed and
        /// nothing is recreated. In Replace mode everything is disposed and the queue is refilled
        /// from the template, so the loop starts over.
        /// </summary>
        private void m_Clock_ClockRestart(object sender, EventArgs e)
        {
            lock (m_Lock)
            {
                if (m_Clock != null)
                {
                    if (!IsReplace())
                    {
                        ResetTicker(false);
                        ClearQueue();
                    }
                    else
                    {
                        ResetTicker(true);
                    }
                }
            }
        }

        /// <summary>
        /// The new text reaches the template through the Text property, and then the ticker is
        /// rebuilt; in Replace mode it restarts with the new text. Finally Text is marked as the
        /// default value.
        /// </summary>
        protected override void SetTextData(string value)
        {
            base.SetTextData(value);
            UpdateTemplateFromTextProperty();
            UpdateDataReplace(null);
            GetProperty(TEXT_PROPERTY).SetAsDefault();
        }

        /// <summary>
        /// Empty, so SetText changes nothing here; text takes effect through SetTextData.
        /// </summary>
        protected override void SetText(string value)
        {
        }

        /// <summary>
        /// A resize gives the layer the new rounded size. A direction change disposes and rebuilds
        /// everything, because formatting and positions depend on it. A template change counts only
        /// when the object is different, and the text, data items and objects are then rebuilt from
        /// it. Switching Type to Replace rebuilds; switching to Add keeps the current objects. The
        /// base handler runs last.
        /// </summary>
        protected override void OnPropertyChanged(GraphicsPropertyEventArgs e)
        {
            GraphicsProperty p = e.Property;
            if (p.Name == DIMENSIONS_PROPERTY)
            {
                m_CompositionRender.Resize(new GraphicsSize((int)Math.Round(Width), (int)Math.Round(Height)));
            }
            else if (p.Name == DIRECTION_PROPERTY)
            {
                ResetTicker(true);
            }
            else if (p.Name == TEMPLATE_PROPERTY)
            {
                // The object cast forces a reference comparison, so assigning the current template
                // again does nothing.
                if (p.Value != (object)m_Template)
                {
                    m_Template = (GraphicsObject)p.Value;
                    UpdateTextPropertyFromTemplate();
                    UpdateDataItems();
                    ResetTicker(true);
                }
            }
            else if (p.Name == TYPE_PROPERTY)
            {
                if ((GraphicsTickerType)Convert.ToInt32(p.Value) == GraphicsTickerType.Replace)
                {
                    UpdateDataReplace(null);
                }
            }
            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// Clearing the clock first detaches the handlers so no new tick starts. The rest runs
        /// under m_Lock so it cannot overlap a tick already in progress, and the layer is disposed
        /// before the queued objects.
        /// </summary>
        protected override void DisposeInternal()
        {
            m_Clock = null;
            lock (m_Lock)
            {
                base.DisposeInternal();
                if (m_CompositionRender != null)
                {
                    m_CompositionRender.Dispose();
                    m_CompositionRender = null;
                }
                if (m_Queue != null)
                {
                    ClearQueue();
                }
            }
        }

        /// <summary>
        /// Disposes each queued object as it leaves the queue.
        /// </summary>
        private void ClearQueue()
        {
            lock (m_Queue)
            {
                while (m_Queue.Count > 0)
                {
                    m_Queue.Dequeue().Dispose();
                }
            }
        }
    }
}
