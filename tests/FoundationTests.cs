/*
 * Tests engine helpers that need no document. They cover gradient angle and point conversion,
 * format and size mapping, drag tracking, logging to the console and a writer, licensing defaults,
 * and the dispatcher's thread, exception and queue behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GraphicsEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GraphicsEngine.Tests
{
    public class FoundationTests
    {
        [Theory]
        [InlineData(0)]
        [InlineData(45)]
        [InlineData(60)]
        [InlineData(90)]
        [InlineData(135)]
        public void GradientAngleSurvivesPointsAndBack(float angle)
        {
            // Round trip: an angle becomes four gradient coordinates and comes back to within 2
            // decimal places. Every coordinate stays inside 0..1, with 0.001 of slack.
            float[] p = GraphicsHelper.AngleToPoints(angle);
            Assert.Equal(angle, GraphicsHelper.PointsToAngle(p[0], p[1], p[2], p[3]), 2);
            foreach (float f in p)
                Assert.InRange(f, -0.001F, 1.001F);
        }

        [Fact]
        public void FormatsAndSizesMapBothWays()
        {
            Assert.Equal(new GraphicsSize(1280, 720), GraphicsHelper.GetSizeFromFormat(GraphicsFormat.HD720));
            Assert.Equal(new GraphicsSize(3840, 2160), GraphicsHelper.GetSizeFromFormat(GraphicsFormat.UHD2160));
            Assert.Equal(GraphicsFormat.UHD2160, GraphicsHelper.GetFormatFromSize(new GraphicsSize(3840, 2160)));
            // 640x480 matches no format, and the lookup gives HD1080.
            Assert.Equal(GraphicsFormat.HD1080, GraphicsHelper.GetFormatFromSize(new GraphicsSize(640, 480)));
        }

        [Fact]
        public void DragTellsAMoveFromAClick()
        {
            GraphicsDrag d = new GraphicsDrag();
            d.Begin(new GraphicsVector2(10, 10), false);
            // Begin then End with no Move in between counts as a click, so End reports false.
            Assert.False(d.End());

            d.Begin(new GraphicsVector2(10, 10), false);
            // The move from (10,10) to (15.2,7) comes back as (5,-3): the 0.2 of X is dropped, and
            // the move makes End report true.
            GraphicsVector2 m = d.Move(new GraphicsVector2(15.2F, 7));
            Assert.Equal(5, m.X);
            Assert.Equal(-3, m.Y);
            Assert.True(d.End());
        }

        [Fact]
        public void DragWaitHoldsTheFirstMoveBack()
        {
            GraphicsDrag d = new GraphicsDrag();
            // With wait set, an immediate move returns 0. After 150 ms the same position yields
            // the full 20.
            d.Begin(new GraphicsVector2(0, 0), true);
            Assert.Equal(0, d.Move(new GraphicsVector2(20, 0)).X);
            Thread.Sleep(150);
            Assert.Equal(20, d.Move(new GraphicsVector2(20, 0)).X);
        }

        class RecordingWriter : IGraphicsLogWriter
        {
            /// <summary>
            /// Write adds entries under a lock on the list, so calls from several threads don't
            /// interleave in it.
            /// </summary>
            public List<string> Entries = new List<string>();
            public void Write(GraphicsLoggingSeverity s, string message)
            {
                lock (Entries)
                    Entries.Add(s + "|" + message);
            }
        }

        [Fact]
        public void LoggingReachesConsoleAndWriter()
        {
            TextWriter old = Console.Out;
            StringWriter console = new StringWriter();
            RecordingWriter w = new RecordingWriter();
            try
            {
                Console.SetOut(console);
                GraphicsLogging.ToConsole = true;
                GraphicsLogging.Writer = w;
                GraphicsLogging.WriteWarning("disk low", "Cache");
                GraphicsLogging.WriteError(new InvalidOperationException("boom"), "Render");
            }
            finally
            {
                // Restores the statics even when an assertion or call fails, so later tests
                // neither log to the console nor to this writer.
                GraphicsLogging.ToConsole = false;
                GraphicsLogging.Writer = null;
                Console.SetOut(old);
            }
            // Console lines read "[Severity] source: message". The writer gets "Severity|source:
            // message", and for an error the source is followed by CRLF and the exception text.
            Assert.Contains("[Warning] Cache: disk low", console.ToString());
            Assert.Contains("Warning|Cache: disk low", w.Entries);
            Assert.Contains(w.Entries, e => e.StartsWith("Error|Render\r\nSystem.InvalidOperationException: boom"));
        }

        [Fact]
        public void WithoutALicenceFileNoTierIsEnabled()
        {
            GraphicsLicensing l = new GraphicsLicensing();
            Assert.False(l.Enabled);
            Assert.False(l.Animations);
            Assert.False(l.PSDImport);
            Assert.Equal("GraphicsEngine Standard - 1.0.0.0", l.Title);
        }

        [Fact]
        public void InvokeRunsOnTheDispatcherThreadAndRethrows()
        {
            int caller = Thread.CurrentThread.ManagedThreadId;
            int thread = caller;
            ApartmentState state = ApartmentState.Unknown;
            // Invoke blocks until the callback ends, which is why thread and state can be read
            // right after. The callback runs on a different thread in the MTA.
            GraphicsDispatcher.Current.Invoke(_ =>
            {
                thread = Thread.CurrentThread.ManagedThreadId;
                state = Thread.CurrentThread.GetApartmentState();
            });
            Assert.NotEqual(caller, thread);
            Assert.Equal(ApartmentState.MTA, state);
            // An exception thrown in the callback reaches the caller of Invoke with its own type.
            Assert.Throws<InvalidOperationException>(() => GraphicsDispatcher.Current.Invoke(_ => { throw new InvalidOperationException(); }));
        }

        [Fact]
        public void InvokeWaitsForACallbackLongerThanFifteenSeconds()
        {
            // A private dispatcher, so the 15.5 s sleep does not hold up Current.
            using (GraphicsDispatcher d = new GraphicsDispatcher())
            {
                bool done = false;
                d.Invoke(_ => { Thread.Sleep(15500); done = true; });
                Assert.True(done);
            }
        }

        [Fact]
        public void BeginInvokeRunsLaterInOrder()
        {
            List<int> order = new List<int>();
            ManualResetEvent gate = new ManualResetEvent(false);
            // The first callback blocks the dispatcher until gate is set, so the next two sit
            // queued. The empty list proves BeginInvoke returned without running them.
            GraphicsDispatcher.Current.BeginInvoke(_ => gate.WaitOne());
            GraphicsDispatcher.Current.BeginInvoke(_ => order.Add(1));
            GraphicsDispatcher.Current.BeginInvoke(_ => order.Add(2));
            Assert.Empty(order);
            gate.Set();
            // Invoke joins the same queue, so it runs after 1 and 2; together they give 1, 2, 3.
            GraphicsDispatcher.Current.Invoke(_ => order.Add(3));
            Assert.Equal(new[] { 1, 2, 3 }, order);
        }
    }
}
