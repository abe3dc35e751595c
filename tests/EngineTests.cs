/*
 * Exercises the processor engine from the caller's side: every test builds an engine through the
 * factory, registers or queues work and then checks the jobs it hands back. A gated
 * RecordingProcessor keeps a run busy, so a test can act while one job runs and others wait, then
 * open the gate and wait through Helpers.WaitFinished. Together the tests pin down the engine's
 * rules: one job at a time in queue order, cancellation before and during a run, duplicate
 * registration, and refusal of calls after disposal.
 */
using System;
using System.Linq;
using System.Threading;
using System.Workflow.ComponentModel;
using Brimerel.MethodEditor.DataProcessing.Engine;
using Xunit;

namespace Brimerel.MethodEditor.DataProcessing.Tests
{
    public class EngineTests
    {
        [Fact]
        public void CreateEngineRegistersBothBuiltInProcessors()
        {
            // The engine is looked up by input data model and output data model; the two built-in
            // processors share the input model and differ only in the output model.
            using (var engine = DataProcessorEngineFactory.CreateEngine())
            {
                Assert.IsAssignableFrom<ITxt2CellProcessorMonospaced>(engine["CellXmlv1", "Cellv1Mono"]);
                Assert.IsAssignableFrom<ITxt2CellProcessorProportional>(engine["CellXmlv1", "Cellv1"]);
            }
        }

        [Fact]
        public void RegisteredProcessorIsFoundByItsModelsUntilDeRegistered()
        {
            using (var engine = DataProcessorEngineFactory.CreateEngine())
            {
                var processor = new RecordingProcessor();
                engine.Register(processor);
                // RecordingProcessor declares "In" as its input model and "Out" as its output
                // model, so the indexer finds it by exactly that pair.
                Assert.Same(processor, engine["In", "Out"]);
                engine.DeRegister(processor);
                Assert.Null(engine["In", "Out"]);
                // Only the two built-in processors are left, so de-registering removed just the
                // caller's processor.
                Assert.Equal(2, engine.Processors.Count());
            }
        }

        [Fact]
        public void RegisteringTwiceAndDeRegisteringAnUnknownProcessorThrow()
        {
            using (var engine = DataProcessorEngineFactory.CreateEngine())
            {
                var processor = new RecordingProcessor();
                engine.Register(processor);
                // Registering the same instance a second time is refused rather than ignored.
                Assert.Throws<InvalidOperationException>(() => engine.Register(processor));
                // A new RecordingProcessor has its own Guid, so the engine treats it as unknown
                // even though its models match the one already registered.
                Assert.Throws<InvalidOperationException>(() => engine.DeRegister(new RecordingProcessor()));
            }
        }

        [Fact]
        public void QueuedJobsRunOneAtATimeInQueueOrder()
        {
            using (var engine = DataProcessorEngineFactory.CreateEngine())
            {
                // With the gate closed, the first run blocks inside Run, so the other two jobs are
                // still waiting when the handlers below are attached.
                var processor = new RecordingProcessor { Gate = new ManualResetEvent(false) };
                var first = engine.Queue(processor, "a");
                var second = engine.Queue(processor, "b");
                // This three-argument Queue reaches Run with an output, which sets "c!" first and
                // then "output"; the later call wins, as the assertion on third.Output shows.
                var third = engine.Queue(processor, "c", "output");
                int started = 0, progressed = 0;
                third.Started += (sender, e) => started++;
                third.ProgressChanged += (sender, e) => progressed++;
                // Opening the gate once lets every run pass, because a ManualResetEvent stays set.
                processor.Gate.Set();
                // The jobs run in order, so waiting on the last one also covers the first two.
                Helpers.WaitFinished(third);

                Assert.Equal(new object[] { "a", "b", "c" }, processor.Runs);
                Assert.False(processor.Overlapped);
                // A background worker does not keep the process alive when the engine is never disposed.
                Assert.True(processor.RanInBackground);
                Assert.True(first.HasFinished && second.HasFinished);
                Assert.Equal("a!", first.Output);
                Assert.Equal("output", third.Output);
                // The processor reports progress 130, yet the finished job reads 100.
                Assert.Equal(100, third.Progress);
                Assert.Equal(1, started);
                // Exactly one event each: the job started once, and the processor made a single
                // progress call.
                Assert.Equal(1, progressed);
                Assert.Null(third.ErrorResult);

                // A handler added after the job finished is called at once.
                bool lateHandlerCalled = false;
                third.Finished += (sender, e) => lateHandlerCalled = true;
                Assert.True(lateHandlerCalled);
            }
        }

        [Fact]
        public void CancelingARunningJobEndsItWithWorkflowTerminated()
        {
            using (var engine = DataProcessorEngineFactory.CreateEngine())
            {
                var processor = new RecordingProcessor { Gate = new ManualResetEvent(false) };
                var job = engine.Queue(processor, "a");
                // Waiting for Running makes sure Cancel hits a job that is inside Run and not one
                // still in the queue.
                Assert.True(processor.Running.WaitOne(10000));
                // Canceling raises the job's Canceled event, which wakes the processor's WaitAny
                // before its timeout.
                job.Cancel();
                Helpers.WaitFinished(job);

                Assert.True(job.Canceled);
                Assert.IsType<WorkflowTerminatedException>(job.ErrorResult);
            }
        }

        [Fact]
        public void JobCanceledWhileWaitingIsFinishedAtOnceAndNeverRun()
        {
            using (var engine = DataProcessorEngineFactory.CreateEngine())
            {
                var processor = new RecordingProcessor { Gate = new ManualResetEvent(false) };
                var running = engine.Queue(processor, "running");
                var waiting = engine.Queue(processor, "waiting");
                Assert.True(processor.Running.WaitOne(10000));
                // The second job is still queued behind the gated first one, so canceling it must
                // finish it at once without a run.
                waiting.Cancel();

                Assert.True(waiting.HasFinished && waiting.Canceled);
                Assert.DoesNotContain(waiting, engine.ScheduledJobs);
                processor.Gate.Set();
                Helpers.WaitFinished(running);
                Assert.Equal(new object[] { "running" }, processor.Runs);
            }
        }

        [Fact]
        public void JobCanceledBeforeItsStartIsSkippedWithoutThrowing()
        {
            // A DataProcessorState is built directly here, with no engine, to start a job whose
            // Cancel came first.
            var processor = new RecordingProcessor();
            var job = new DataProcessorState(processor, "a");
            job.Cancel();

            // Start must return quietly for a job that is already canceled, without calling the
            // processor.
            job.Start();

            Assert.Empty(processor.Runs);
            Assert.True(job.HasFinished && job.Canceled);
        }

        [Fact]
        public void DisposingCancelsQueuedJobsAndRefusesLaterCalls()
        {
            // No using block here, because the test disposes the engine itself and then checks
            // what it refuses.
            var engine = DataProcessorEngineFactory.CreateEngine();
            var processor = new RecordingProcessor { Gate = new ManualResetEvent(false) };
            var running = engine.Queue(processor, "running");
            var waiting = engine.Queue(processor, "waiting");
            Assert.True(processor.Running.WaitOne(10000));

            engine.Dispose();

            Assert.True(waiting.Canceled && waiting.HasFinished);
            // The running job is only expected to be marked canceled; its run may still be ending
            // on the worker thread.
            Assert.True(running.Canceled);
            Assert.True(engine.Disposed);
            Assert.Throws<ObjectDisposedException>(() => engine.Queue(processor, "late"));
            Assert.Throws<ObjectDisposedException>(() => engine.Processors);
        }
    }
}
