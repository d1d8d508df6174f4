/*
 * Checks AgentTaskQueue.QueueTask: a task that always throws runs attemptCount times and one that
 * succeeds runs once, while a null task, zero attempts or a negative delay is rejected with an
 * argument exception.
 */
using System;
using System.Threading;
using Privobex.BuildMaster.Extensibility.Agents;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    public sealed class AgentTaskQueueTests
    {
        [Theory]
        [InlineData(false, 3, 3)]
        [InlineData(true, 3, 1)]
        public void RunsUntilSuccessOrAttemptCount(bool succeeds, int attemptCount, int expectedRuns)
        {
            int runs = 0;
            AgentTaskQueue.QueueTask(
                () =>
                {
                    // The queue runs the task off the test thread, so the count is incremented
                    // atomically.
                    Interlocked.Increment(ref runs);
                    if( !succeeds )
                        throw new InvalidOperationException("fails");
                }, attemptCount, 10, "test task");

            Thread.Sleep(1000);
            Assert.Equal(expectedRuns, runs);
        }

        [Fact]
        public void RejectsBadArguments()
        {
            Assert.Throws<ArgumentNullException>(() => AgentTaskQueue.QueueTask(null, 1, 0, "none"));
            Assert.Throws<ArgumentOutOfRangeException>(() => AgentTaskQueue.QueueTask(() => { }, 0, 0, "no attempts"));
            Assert.Throws<ArgumentOutOfRangeException>(() => AgentTaskQueue.QueueTask(() => { }, 1, -1, "negative delay"));
        }
    }
}
