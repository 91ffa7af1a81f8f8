/*
 * Runs the explicit StepSample fixture once through SampleRun and checks what the StepDefinition
 * helpers write. This covers steps with their status, attachments placed on the running step or
 * else on the test, and the three-image screen diff. Attachment contents are read back from the
 * allure-results folder to compare names, extensions and bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NUnit.Framework;
using QA.Allure.NUnitAdapter.Attributes;

namespace QA.Allure.NUnitAdapter.Tests
{
    [TestContainer, Explicit]
    public class StepSample : StepDefinition
    {
        [TestTitle("Steps")]
        public void Steps()
        {
            // A log line becomes a step of its own, named by the text and already passed and
            // finished.
            Log("logged");
            Step("action", () => { });
            // The function's return value passes through Step, so the assertion sees 5.
            Assert.That(Step("function", () => 5), Is.EqualTo(5));
        }

        [TestTitle("Failing step")]
        public void FailingStep()
        {
            // A failed assertion inside a step marks both the step and the test as failed.
            Step("fails", () => Assert.That(1, Is.EqualTo(2)));
        }

        [TestTitle("Broken step")]
        public void BrokenStep()
        {
            // Any other exception marks the step and the test as broken instead.
            Step("breaks", () => { throw new InvalidOperationException("broken"); });
        }

        [TestTitle("Attachments")]
        public void Attachments()
        {
            var path = Path.Combine(TestContext.CurrentContext.WorkDirectory, "attached.log");
            File.WriteAllText(path, "file");
            // Added inside the step, the text goes to that step. Once the step ends, its parent,
            // the test, is the running item again for the next two attachments.
            Step("attaching", () => AddTextAttachment("text", "in step", ".txt"));
            // The attachment keeps the file's own extension, .log here.
            AddFileAttachment("file", path);
            AddBytesAttachment("bytes", new byte[] { 1, 2 }, ".bin");
        }

        [TestTitle("Screen diff from bytes")]
        public void ScreenDiffFromBytes()
        {
            AddScreenDiff(new byte[] { 1 }, new byte[] { 2 }, new byte[] { 3 });
        }

        [TestTitle("Screen diff from files")]
        public void ScreenDiffFromFiles()
        {
            var path = Path.Combine(TestContext.CurrentContext.WorkDirectory, "screen.png");
            File.WriteAllBytes(path, new byte[] { 4 });
            AddScreenDiff(path, path, path);
        }
    }

    public class StepTests
    {
        private SampleRun _run;

        [OneTimeSetUp]
        public void RunSample()
        {
            _run = new SampleRun(typeof(StepSample));
        }

        /// <summary>
        /// Turns an attachment into "name.ext=content" by reading the written file. For example,
        /// bytes 1 and 2 give "bytes.bin=" followed by those two characters, since ASCII keeps such
        /// small bytes as the same characters.
        /// </summary>
        private static string Attached(Newtonsoft.Json.Linq.JToken attachment)
        {
            var source = (string)attachment["source"];
            Assert.That(source, Does.Contain("-attachment"));
            return string.Format("{0}{1}={2}", attachment["name"], Path.GetExtension(source), Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine("allure-results", source))));
        }

        [Test]
        public void StepsAreAddedWithTheirStatus()
        {
            var steps = _run.Results["Steps"]["steps"];
            var failed = _run.Results["FailingStep"];
            var broken = _run.Results["BrokenStep"];

            Assert.That(steps.Select(step => string.Format("{0} {1} {2}", step["name"], step["status"], step["stage"])), Is.EqualTo(new[]
            {
                "logged passed finished", "action passed finished", "function passed finished"
            }));
            Assert.That((string)_run.Results["Steps"]["status"], Is.EqualTo("passed"));
            // Start and stop are Unix milliseconds, so a fast step may have equal values; hence
            // greater than or equal.
            Assert.That((long)steps[1]["stop"], Is.GreaterThanOrEqualTo((long)steps[1]["start"]));
            Assert.That((string)failed["status"], Is.EqualTo("failed"));
            Assert.That((string)failed["steps"][0]["status"], Is.EqualTo("failed"));
            // The message starts with the exception's full type name.
            Assert.That((string)failed["steps"][0]["statusDetails"]["message"], Does.StartWith("NUnit.Framework.Exceptions.AssertionException: "));
            Assert.That((string)broken["status"], Is.EqualTo("broken"));
            Assert.That((string)broken["steps"][0]["status"], Is.EqualTo("broken"));
        }

        [Test]
        public void AttachmentsGoToTheRunningStepElseTheTest()
        {
            var result = _run.Results["Attachments"];

            Assert.That(result["steps"][0]["attachments"].Select(Attached), Is.EqualTo(new[] { "text.txt=in step" }));
            Assert.That(result["attachments"].Select(Attached), Is.EqualTo(new[] { "file.log=file", "bytes.bin=\u0001\u0002" }));
        }

        [Test]
        public void ScreenDiffAttachesThreeImagesAndMarksTheTest()
        {
            var bytes = _run.Results["ScreenDiffFromBytes"];
            var files = _run.Results["ScreenDiffFromFiles"];

            // Compared as compact JSON: the sample carries no label attributes, so the screen diff
            // label is the only one.
            Assert.That(bytes["labels"].ToString(Newtonsoft.Json.Formatting.None), Is.EqualTo("[{\"name\":\"testType\",\"value\":\"screenshotDiff\"}]"));
            Assert.That(files["labels"].ToString(), Is.EqualTo(bytes["labels"].ToString()));
            Assert.That(bytes["attachments"].Select(Attached), Is.EqualTo(new[] { "expected.png=\u0001", "actual.png=\u0002", "diff.png=\u0003" }));
            // One file passed three times is read three times, so each image holds byte 4.
            Assert.That(files["attachments"].Select(Attached), Is.EqualTo(new[] { "expected.png=\u0004", "actual.png=\u0004", "diff.png=\u0004" }));
        }
    }
}
