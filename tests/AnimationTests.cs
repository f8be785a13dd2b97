/*
 * Checks storyboard playback and editing on a composition loaded from DOCUMENT, where a text and a
 * triangle sit inside the layer's own composition and three storyboards move them. xUnit builds a
 * new instance for each test, so every test starts from a freshly loaded composition. Most tests
 * start the clock, begin a storyboard and step frames with Support.Frames, then check positions
 * and the composition's timeline state. Others check how animation builders are copied, repointed,
 * removed and written back to a document. The last test runs a whole instance and watches what a
 * recording destination is told.
 */
using System;
using System.Threading;
using Xunit;

namespace GraphicsEngine.Tests
{
    public class AnimationTests : IDisposable
    {
        // A text moved from X 0 to X 100 over one second, in and back out.
        public const string DOCUMENT =
            "<Composition Width=\"320\" Height=\"180\">" +
            "<Layer Name=\"Main\" Dimensions=\"320,180,0\"><Composition><Composition Width=\"320\" Height=\"180\">" +
            "<Text Name=\"Title\" Dimensions=\"100,40,0\" Text=\"Hello\" FontSize=\"20\" />" +
            "<Triangle Name=\"Tri\" Location=\"100,100,0\" Dimensions=\"50,50,0\" />" +
            "</Composition></Composition></Layer>" +
            "<Storyboard Type=\"TransitionIn\"><Animations><Animation Object=\"Title\" Property=\"Location\" Start=\"0\" Stop=\"1\" From=\"0,0,0\" To=\"100,0,0\" /></Animations></Storyboard>" +
            "<Storyboard Type=\"TransitionOut\"><Animations><Animation Object=\"Title\" Property=\"Location\" Start=\"0\" Stop=\"0.5\" From=\"100,0,0\" To=\"0,0,0\" /></Animations></Storyboard>" +
            "<Storyboard Type=\"Continuous\"><Animations><Animation Object=\"Tri\" Property=\"Location\" Start=\"0\" Stop=\"1\" From=\"0,0,0\" To=\"100,0,0\" /></Animations></Storyboard>" +
            "</Composition>";

        /// <summary>
        /// Field initializers run before the constructor body, so the device already exists when
        /// the constructor loads the document into it.
        /// </summary>
        GraphicsDevice m_Device = Support.NewDevice(10);
        GraphicsComposition m_Comp;

        public AnimationTests()
        {
            m_Comp = Support.Load(m_Device, DOCUMENT);
        }

        /// <summary>
        /// Disposes the composition before the device it was loaded on.
        /// </summary>
        public void Dispose()
        {
            m_Comp.Dispose();
            m_Device.Dispose();
        }

        /// <summary>
        /// Title and Tri are nested inside the layer's composition, so these lookups work only if
        /// GetAllObjects reaches nested objects. Array.Find gives null when no name matches, and
        /// the first match when two objects share a name.
        /// </summary>
        GraphicsObject Obj(string name)
        {
            return Array.Find(m_Comp.GetAllObjects(), o => o.Name == name);
        }

        [Fact]
        public void ATransitionMovesItsObjectBetweenStartAndStop()
        {
            m_Comp.GetClock().Running = true;
            m_Comp.BeginStoryboard(GraphicsEventType.TransitionIn);
            Support.Frames(m_Comp, 6);
            // After six frames the title should be near the midpoint of its 0 to 100 move over one
            // second, and 45 to 55 leaves slack either side.
            Assert.InRange(Obj("Title").X, 45, 55);
            // Six frames gave about half the move, so about twelve should finish it. Fourteen in
            // all passes Stop, and the title should sit at its To value of 100 with the timeline
            // holding rather than stopped.
            Support.Frames(m_Comp, 8);
            Assert.Equal(100, Obj("Title").X);
            Assert.Equal(GraphicsTimelineState.Holding, m_Comp.TimelineState);
            // The animation moves the live X, but the Location property's static value stays zero.
            Assert.Equal(GraphicsVector.Zero, Obj("Title").GetProperty("Location").StaticValue);
        }

        [Fact]
        public void ASecondStoryboardWaitsUntilTheFirstHolds()
        {
            m_Comp.GetClock().Running = true;
            m_Comp.BeginStoryboard(GraphicsEventType.TransitionIn);
            Support.Frames(m_Comp, 1);
            // The transition out is begun while the transition in is still moving. Six frames in,
            // it waits in the queue, and the transition in is still reported as pending.
            m_Comp.BeginStoryboard(GraphicsEventType.TransitionOut);
            Support.Frames(m_Comp, 5);
            Assert.Equal(1, m_Comp.QueuedTimelines);
            Assert.True(m_Comp.IsTimelinePending(GraphicsEventType.TransitionIn));
            // By fourteen frames the transition in holds, so the queued transition out becomes the
            // current timeline and the queue is empty.
            Support.Frames(m_Comp, 8);
            Assert.Equal(GraphicsEventType.TransitionOut, m_Comp.TimelineType);
            Assert.Equal(0, m_Comp.QueuedTimelines);
        }

        [Fact]
        public void WithTheClockStoppedOnlyTheLatestStoryboardWaits()
        {
            // With the clock never started, the second BeginStoryboard takes the first one's
            // place. The queue still holds one, and only TransitionOut is pending.
            m_Comp.BeginStoryboard(GraphicsEventType.TransitionIn);
            m_Comp.BeginStoryboard(GraphicsEventType.TransitionOut);
            Assert.Equal(1, m_Comp.QueuedTimelines);
            Assert.False(m_Comp.IsTimelinePending(GraphicsEventType.TransitionIn));
            Assert.True(m_Comp.IsTimelinePending(GraphicsEventType.TransitionOut));
        }

        [Fact]
        public void AContinuousStoryboardRestartsWhenTheClockStarts()
        {
            // The continuous storyboard is set up before the clock runs. Four frames later the
            // triangle should be part way along its 0 to 100 move, inside 25 to 35.
            m_Comp.UpdateContinuousTimeline();
            m_Comp.GetClock().Running = true;
            Support.Frames(m_Comp, 4);
            Assert.InRange(Obj("Tri").X, 25, 35);
            // Stopping and restarting the clock sends the continuous move back to its start, so
            // one frame later the triangle is at X 0. TimelineType still reads None, because the
            // continuous storyboard is not reported there.
            m_Comp.GetClock().Running = false;
            m_Comp.GetClock().Running = true;
            Support.Frames(m_Comp, 1);
            Assert.Equal(0, Obj("Tri").X);
            Assert.Equal(GraphicsEventType.None, m_Comp.TimelineType);
        }

        [Fact]
        public void EndStoryboardLeavesTheEndValues()
        {
            m_Comp.GetClock().Running = true;
            m_Comp.BeginStoryboard(GraphicsEventType.TransitionIn);
            Support.Frames(m_Comp, 3);
            // Ending after three frames, partway through the move, jumps the title to its To value
            // of 100 and leaves the timeline stopped rather than holding.
            m_Comp.EndStoryboard();
            Assert.Equal(100, Obj("Title").X);
            Assert.Equal(GraphicsTimelineState.Stopped, m_Comp.TimelineState);
        }

        [Fact]
        public void BuildersAreCopiedAndGivenToAnotherObjectOnce()
        {
            // Two storyboards animate the title, the transition in and the transition out, so the
            // list has two entries. They are copies: setting a copy's Stop to 5 leaves the
            // composition's own builder at 1.
            GraphicsPropertiesList l = m_Comp.GetAllAnimationBuildersForObject(Obj("Title"));
            Assert.Equal(2, l.Count);
            GraphicsAnimationBuilder copy = (GraphicsAnimationBuilder)((GraphicsStoryboard)l[0]).Animations[0];
            copy.Stop = 5;
            Assert.Equal(1, ((GraphicsAnimationBuilder)m_Comp.GetStoryboard(GraphicsEventType.TransitionIn).Animations[0]).Stop);

            // Replacing twice with the same list must not double anything. Each transition
            // storyboard ends with one builder for Tri. The continuous storyboard loses Tri's
            // original builder, because the list has no continuous entry. Title keeps its own
            // builder.
            m_Comp.ReplaceAllAnimationBuildersForObject(Obj("Tri"), l);
            m_Comp.ReplaceAllAnimationBuildersForObject(Obj("Tri"), l);
            Assert.Single(m_Comp.GetStoryboard(GraphicsEventType.TransitionIn).GetAnimationBuildersForObject("Tri"));
            Assert.Single(m_Comp.GetStoryboard(GraphicsEventType.TransitionOut).GetAnimationBuildersForObject("Tri"));
            Assert.Empty(m_Comp.GetStoryboard(GraphicsEventType.Continuous).GetAnimationBuildersForObject("Tri"));
            Assert.Single(m_Comp.GetStoryboard(GraphicsEventType.TransitionIn).GetAnimationBuildersForObject("Title"));
        }

        [Fact]
        public void RenamingRepointsAnimationsAndRemovingDropsThem()
        {
            // Renaming repoints the transition-in builder from Title to the new name.
            m_Comp.UpdateReferences("Title", "Headline");
            Assert.Single(m_Comp.GetStoryboard(GraphicsEventType.TransitionIn).GetAnimationBuildersForObject("Headline"));

            LayerObject layer = (LayerObject)m_Comp.Objects[0];
            // Removing the triangle from the nested composition that holds it drops its only
            // builder, which leaves the continuous storyboard empty.
            layer.Composition.Remove(Obj("Tri"), false, false);
            Assert.False(m_Comp.GetStoryboard(GraphicsEventType.Continuous).HasAnimations());
        }

        [Fact]
        public void HasAnimationsOnlyOnceATransitionHasABuilder()
        {
            // A composition made in code starts without animations. A builder in a Generic
            // storyboard does not count, but one in TransitionIn does.
            GraphicsComposition c = new GraphicsComposition(m_Device, new GraphicsSize(320, 180));
            Assert.False(c.HasAnimations());
            c.GetStoryboard(GraphicsEventType.Generic).Animations.Add(new GraphicsAnimationBuilder());
            Assert.False(c.HasAnimations());
            c.GetStoryboard(GraphicsEventType.TransitionIn).Animations.Add(new GraphicsAnimationBuilder());
            Assert.True(c.HasAnimations());
            Assert.True(m_Comp.HasAnimations());
        }

        [Fact]
        public void StoryboardsComeBackFromTheDocument()
        {
            // The saved XML is loaded and saved again. Matching text means nothing is lost on the
            // round trip, and all three storyboards come back.
            string xml = m_Comp.ToDocument().ToXML();
            Assert.Contains("<Storyboard Type=\"Continuous\"", xml);
            GraphicsComposition again = Support.Load(m_Device, xml);
            Assert.Equal(xml, again.ToDocument().ToXML());
            Assert.Equal(3, again.GetAllStoryboards().Length);
        }

        [Fact]
        public void DestinationsAreToldOnceAfterTheLastFrame()
        {
            // This instance renders on its own, so the test polls. It waits up to 100 times 20 ms,
            // about two seconds, for the first completed event, then 200 ms more to catch any
            // second one.
            using (TestFactory f = new TestFactory(50))
            using (GraphicsInstance i = f.OpenInstance(Support.TempFile(".xml", DOCUMENT)))
            {
                RecordingDestination rec = new RecordingDestination(f.Device);
                i.AddDestination(rec);
                i.Composition.GetClock().Running = true;
                i.Composition.BeginStoryboard(GraphicsEventType.TransitionOut);
                for (int n = 0; n < 100 && rec.Count("completed") == 0; n++)
                    Thread.Sleep(20);
                Thread.Sleep(200);
                Assert.Equal(1, rec.Count("completed"));
                // The completed event must come last and only once, after more than five frame
                // events.
                Assert.Equal("completed", rec.Events[rec.Events.Count - 1]);
                Assert.True(rec.Count("frame") > 5);
            }
        }
    }
}
