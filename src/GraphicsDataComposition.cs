/*
 * Coordinates one data update across every object inside the composition's layers and plays change
 * animations around it. BeginUpdate gathers the data sets and opens an update on each, which holds
 * their changes back in pending lists. EndUpdate only schedules this object as a composition task.
 * ProcessTasks then walks a state machine: it waits while any data set is loading, may play a
 * DataChangeIn storyboard, then closes the updates so the changed values are queued. After that it
 * may play a DataChangeOut storyboard before clearing the transaction. Each wait re-adds the task
 * and returns, so the machine resumes on a later task pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GraphicsEngine
{
    public class GraphicsDataComposition : IGraphicsData, IGraphicsTask
    {
        /// <summary>
        /// States of one update transaction. ProcessTasks moves through them only forward, and may
        /// stay in a waiting state across several passes.
        /// </summary>
        private enum PendingUpdateState
        {
            Begin,
            InTransition,
            InTransitionWait = 5,
            OutTransition = 10,
            OutTransitionWait = 15,
            Completed = 20
        }

        private GraphicsComposition m_Composition;
        /// <summary>
        /// The open transaction, or null when there is none. Only one is open at a time, and
        /// BeginUpdate does nothing while it exists.
        /// </summary>
        private PendingUpdate m_PendingUpdate;

        private class PendingUpdate
        {
            public PendingUpdateState State;
            public IGraphicsData[] Data;
            /// <summary>
            /// Qualified names of the items that changed, passed to the animation lookups. It
            /// starts empty and is rebuilt in the Begin state on every pass.
            /// </summary>
            public string[] Fields;
            public GraphicsTimeline InTimeline;
            public GraphicsTimeline OutTimeline;

            public PendingUpdate()
            {
                Fields = new string[] { };
            }
        }

        /// <summary>
        /// The composition reports an empty name and is never itself waiting or changed; those
        /// states are read from the data sets it gathers.
        /// </summary>
        public string Name
        {
            get
            {
                return "";
            }
        }

        public bool Waiting
        {
            get {
                return false;
            }
        }

        public bool HasChanges
        {
            get
            {
                return false;
            }
        }

        public GraphicsDataComposition(GraphicsComposition c)
        {
            m_Composition = c;
        }

        /// <summary>
        /// Searches only objects inside top-level LayerObjects, one level deep. Top-level objects
        /// that are not layers add nothing, and neither do objects whose GetData returns null.
        /// </summary>
        private IGraphicsData[] GetAllData()
        {
            List<IGraphicsData> dataList = new List<IGraphicsData>();

            GraphicsObject[] objs = m_Composition.Objects;
            foreach (GraphicsObject obj in objs)
            {
                if (obj is LayerObject)
                {
                    GraphicsObject[] layerObjects = ((LayerObject)(obj)).Composition.Objects;
                    for (int i = 0; i <= layerObjects.Length - 1; i++)
                    {
                        IGraphicsData data = layerObjects[i].GetData();
                        if (data != null)
                        {
                            dataList.Add(data);
                        }
                    }
                }
            }

            // The list is reversed, so GetItem's first-match search favours whatever data was
            // collected last.
            dataList.Reverse();
            return dataList.ToArray();
        }

        public void BeginUpdate()
        {
            // Begin an update transaction spanning multiple objects
            // Later calls to EndUpdate will trigger the animations
            // and update the values

            if (m_PendingUpdate == null)
            {
                // Every data set is opened now, so changes made before EndUpdate stay in its
                // pending list instead of being queued.
                PendingUpdate pending = new PendingUpdate();

                pending.Data = GetAllData();
                for (int i = 0; i <= pending.Data.Length - 1; i++)
                {
                    pending.Data[i].BeginUpdate();
                }

                m_PendingUpdate = pending;
            }
        }

        void IGraphicsData.BeginUpdate()
        {
            BeginUpdate();
        }

        /// <summary>
        /// Only schedules processing; the data sets themselves are closed later by ProcessTasks.
        /// Called with no open transaction, it schedules a pass that returns at once.
        /// </summary>
        public void EndUpdate()
        {
            // End the update
            m_Composition.AddTask(this);
        }

        void IGraphicsData.EndUpdate()
        {
            EndUpdate();
        }

        public void ProcessTasks()
        {
            if (m_PendingUpdate == null)
            {
                return;
            }

            // The loop lets states that need no wait fall through to the next state in the same
            // call. Only the waiting branches and Completed return.
            PendingUpdate pending = m_PendingUpdate;
            while (true)
            {
                PendingUpdateState ps = pending.State;
                switch (ps)
                {
                    case PendingUpdateState.Begin:
                        bool waiting = false;
                        bool haschanges = false;

                        List<string> fieldsChanged = new List<string>();
                        // A waiting data set, such as one loading a bitmap, stops the scan. The
                        // field list is rebuilt on each retry, so it is complete by the time the
                        // state moves on.
                        foreach (IGraphicsData data in pending.Data)
                        {
                            if (data.Waiting)
                            {
                                waiting = true;
                                break;
                            }
                            if (data.HasChanges)
                            {
                                haschanges = true;
                                fieldsChanged.AddRange(data.GetNames());
                            }
                        }

                        // Get all the fields which have changed
                        pending.Fields = fieldsChanged.ToArray();
                        if (!waiting)
                        {
                            if (!haschanges)
                            {
                                // Nothing has changed
                                pending.State = PendingUpdateState.Completed;
                            }
                            else
                            {
                                pending.State = PendingUpdateState.InTransition;
                            }
                            continue;
                        }
                        else
                        {
                            // Retries on a later task pass; the transaction stays in Begin.
                            m_Composition.AddTask(this);
                            return ;
                        }

                    case PendingUpdateState.InTransition:
                        // Prepare a transition
                        if (m_Composition.GetClock().Running)
                        {
                            // If a timeline is already running, no new storyboard starts; an
                            // in-transition already under way is waited on.
                            if (m_Composition.TimelineState == GraphicsTimelineState.Running)
                            {
                                // An in-transition that is already running is adopted and waited
                                // on. Any other running timeline sends the transaction straight to
                                // applying the values.
                                if (m_Composition.TimelineType == GraphicsEventType.DataChangeIn)
                                {
                                    pending.InTimeline = m_Composition.Timeline;
                                    pending.State = PendingUpdateState.InTransitionWait;
                                }
                                else
                                {
                                    pending.State = PendingUpdateState.OutTransition;
                                }
                            }
                            else
                            {
                                // A storyboard starts only when HasAnimations reports DataChangeIn
                                // animations for the changed fields; otherwise the values are
                                // applied without an in-transition.
                                if (m_Composition.HasAnimations(GraphicsEventType.DataChangeIn, pending.Fields))
                                {
                                    pending.InTimeline = m_Composition.BeginStoryboard(GraphicsEventType.DataChangeIn, pending.Fields);
                                    pending.State = PendingUpdateState.InTransitionWait;
                                }
                                else
                                {
                                    pending.State = PendingUpdateState.OutTransition;
                                }
                            }
                        }
                        else
                        {
                            // Jump directly to the out transition
                            pending.State = PendingUpdateState.OutTransition;
                        }
                        continue;

                    case PendingUpdateState.InTransitionWait:
                        // The timeline is checked once per task pass until it reports stopped or
                        // holding.
                        if (!pending.InTimeline.StoppedOrHolding)
                        {
                            // Wait for the transition to stop
                            m_Composition.AddTask(this);
                            return ;
                        }
                        else
                        {
                            // In transition complete
                            pending.State = PendingUpdateState.OutTransition;
                        }
                        continue;

                    case PendingUpdateState.OutTransition:
                        // Complete the data updates
                        foreach (IGraphicsData data in pending.Data)
                        {
                            // Closing each data set moves its pending items into a queued batch
                            // and schedules its object as a task on the root composition.
                            data.EndUpdate();
                        }

                        // The out storyboard starts once the values are applied, while the clock
                        // runs and no other timeline is running.
                        if (m_Composition.GetClock().Running && m_Composition.TimelineState != GraphicsTimelineState.Running &&
                            m_Composition.HasAnimations(GraphicsEventType.DataChangeOut, pending.Fields))
                        {
                            pending.OutTimeline = m_Composition.BeginStoryboard(GraphicsEventType.DataChangeOut, pending.Fields);
                        }

                        // OutTimeline is only assigned just above, so a null here means no out
                        // storyboard was started.
                        if (pending.OutTimeline != null)
                        {
                            pending.State = PendingUpdateState.OutTransitionWait;
                        }
                        else
                        {
                            // No transition required, move to the next state
                            pending.State = PendingUpdateState.Completed;
                        }
                        continue;

                    case PendingUpdateState.OutTransitionWait:

                        if (!pending.OutTimeline.StoppedOrHolding)
                        {
                            // Wait for the transition to stop
                            m_Composition.AddTask(this);
                            return ;
                        }
                        else
                        {
                            // Completed
                            pending.State = PendingUpdateState.Completed;
                        }
                        continue;

                    case PendingUpdateState.Completed:
                        // EndUpdate runs again on every data set. GraphicsDataImpl clamps its
                        // counter at zero, so a set that is already closed stays closed, and any
                        // items changed since then are flushed as a new batch.
                        foreach (IGraphicsData data in pending.Data)
                        {
                            data.EndUpdate();
                        }

                        // Clearing the transaction lets the next BeginUpdate open a new one.
                        m_PendingUpdate = null;
                        return;
                }
                // Reached only for a state value outside the enum, because every case either
                // continues or returns; it forces completion.
                pending.State = PendingUpdateState.Completed;
            }
        }

        void IGraphicsTask.Process()
        {
            ProcessTasks();
        }

        public IGraphicsDataItem GetItem(string name)
        {
            // Data sets are gathered again on every lookup, so objects added to layers since the
            // transaction began are found as well.
            IGraphicsData[] dataList = GetAllData();

            foreach (IGraphicsData data in dataList)
            {
                string[] names = data.GetNames();
                foreach (string itemName in names)
                {
                    // Names compared here are qualified, for example Title.Text for item Text of
                    // the object named Title. The first data set holding the name wins.
                    if (itemName == name)
                    {
                        return data.GetItem(itemName);
                    }
                }
            }
            return null;
        }

        IGraphicsDataItem IGraphicsData.GetItem(string name)
        {
            return GetItem(name);
        }

        public string[] GetNames()
        {
            // Duplicate names across data sets are kept, in the reversed order that GetAllData
            // returns.
            List<string> names = new List<string>();

            // Get all composition data
            IGraphicsData[] dataList = GetAllData();
            foreach (IGraphicsData data in dataList)
            {
                names.AddRange(data.GetNames());
            }
            return names.ToArray();
        }

        string[] IGraphicsData.GetNames()
        {
            return GetNames();
        }
    }
}
