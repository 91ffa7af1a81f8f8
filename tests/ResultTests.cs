using System;
using System.Linq;
using NUnit.Framework;
using QA.Allure.NUnitAdapter.Attributes;

namespace QA.Allure.NUnitAdapter.Tests
{
    /// <summary>
    /// Explicit keeps this sample out of ordinary runs; ResultTests runs it through SampleRun.
    /// </summary>
    [TestContainer, Explicit]
    public class ResultSample
    {
        [TestTitle("Passes")]
        public void Passes()
        {
        }

        [TestTitle("Fails")]
        public void Fails()
        {
            Assert.That(1, Is.EqualTo(2));
        }

        [TestTitle("Breaks")]
        public void Breaks()
        {
            throw new InvalidOperationException("broken");
        }

        [TestTitle("Counts"), TestCase(3)]
        public void Counts(int count)
        {
        }

        /// <summary>
        /// Checks that a null argument is reported as the text null rather than dropped.
        /// </summary>
        [TestTitle("Greets"), TestCase(null)]
        public void Greets(string name)
        {
        }

        [TestTitle("Ignored")]
        public void Ignored()
        {
            Assert.Ignore("ignored");
        }

        [TestTitle("Assumes")]
        public void Assumes()
        {
            // A failed assumption is reported as skipped, the same as Assert.Ignore.
            Assume.That(false);
        }
    }

    public class ResultTests
    {
        private SampleRun _run;

        [OneTimeSetUp]
        public void RunSample()
        {
            _run = new SampleRun(typeof(ResultSample));
        }

        [Test]
        public void ContainerHoldsEveryTestOfTheFixture()
        {
            var children = _run.Container["children"].Select(child => (string)child);

            // The container lists exactly the uuids of the fixture's results, each once.
            Assert.That(children, Is.EquivalentTo(_run.Results.Values.Select(result => (string)result["uuid"])));
            Assert.That((long)_run.Container["stop"], Is.GreaterThanOrEqualTo((long)_run.Container["start"]));
        }

        [Test]
        public void ResultHasTitleNamesAndParameters()
        {
            // Looked up by name plus arguments, while the name field holds only the method name.
            var result = _run.Results["Counts(3)"];

            Assert.That((string)result["name"], Is.EqualTo("Counts"));
            Assert.That((string)result["fullName"], Is.EqualTo(typeof(ResultSample).FullName + ".Counts(3)"));
            // historyId equals uuid, so it is unique per run.
            Assert.That((string)result["historyId"], Is.EqualTo((string)result["uuid"]));
            Assert.That((string)result["stage"], Is.EqualTo("finished"));
            Assert.That((string)result["status"], Is.EqualTo("passed"));
            // Each parameter is named by its type and name, and its value is written as text.
            Assert.That(result["parameters"].ToString(Newtonsoft.Json.Formatting.None), Is.EqualTo("[{\"name\":\"Int32 count\",\"value\":\"3\"}]"));
            Assert.That((long)result["stop"], Is.GreaterThanOrEqualTo((long)result["start"]));
            Assert.That(_run.Results["Greets(null)"]["parameters"].ToString(Newtonsoft.Json.Formatting.None), Is.EqualTo("[{\"name\":\"String name\",\"value\":\"null\"}]"));
        }

        [Test]
        public void StatusFollowsTheOutcome()
        {
            var failed = _run.Results["Fails"];
            var broken = _run.Results["Breaks"];

            Assert.That((string)_run.Results["Passes"]["status"], Is.EqualTo("passed"));
            // A passing test carries empty statusDetails.
            Assert.That(_run.Results["Passes"]["statusDetails"].HasValues, Is.False);
            Assert.That((string)failed["status"], Is.EqualTo("failed"));
            // An assertion failure is failed, with the exception type prefixed to its message. Any
            // other exception is broken, and its trace names the test method.
            Assert.That((string)failed["statusDetails"]["message"], Does.StartWith("NUnit.Framework.Exceptions.AssertionException: ").And.Contains("Expected: 2"));
            Assert.That((string)broken["status"], Is.EqualTo("broken"));
            Assert.That((string)broken["statusDetails"]["message"], Does.Contain("InvalidOperationException : broken"));
            Assert.That((string)broken["statusDetails"]["trace"], Does.Contain("Breaks"));
            Assert.That((string)_run.Results["Ignored"]["status"], Is.EqualTo("skipped"));
            Assert.That((string)_run.Results["Assumes"]["status"], Is.EqualTo("skipped"));
        }
    }
}
