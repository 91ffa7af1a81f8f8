/*
 * Runs the explicit MetadataSample fixture once through SampleRun and checks how fixture and
 * method attributes end up as labels, descriptions and links in each test's result file. The tests
 * read the parsed JSON by NUnit test name, so they rely on the one-time run having written both
 * files first.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using QA.Allure.Models;
using QA.Allure.NUnitAdapter.Attributes;
using DescriptionAttribute = QA.Allure.NUnitAdapter.Attributes.DescriptionAttribute;

namespace QA.Allure.NUnitAdapter.Tests
{
    /// <summary>
    /// Explicit keeps this fixture out of ordinary runs; SampleRun selects it by class name.
    /// </summary>
    [TestContainer, Explicit]
    [Owner("fixture owner"), Severity(SeverityLevel.Critical), Tag("shared", "fixture owner", "fixture")]
    [Feature("feature"), Epic("epic"), Story("story"), Suite("suite"), ParentSuite("parent"), SubSuite("sub")]
    [Link("docs", "https://fixture.example"), Link("fixture only", "https://only.example"), Tms("TMS", "1")]
    public class MetadataSample
    {
        [TestTitle("Own metadata")]
        [Owner("method owner"), Severity(SeverityLevel.Minor), Tag("shared", "method", "shared"), Story("story")]
        [Description("<b>html</b>", DescriptionType.Html), Link("docs", "https://method.example"), Issue("BUG", "7")]
        public void OwnMetadata()
        {
        }

        [TestTitle("Fixture metadata"), Description("text")]
        public void FixtureMetadata()
        {
        }
    }

    public class MetadataTests
    {
        private SampleRun _run;

        [OneTimeSetUp]
        public void RunSample()
        {
            // Tms and Issue ids are put into {0} of this format. It must therefore be set before
            // the sample runs, because the expected links below depend on it.
            Allure.Lifecycle.TmsUrl = "https://tms.example/{0}";
            _run = new SampleRun(typeof(MetadataSample));
        }

        private static string[] Labels(JObject result, string name)
        {
            // Returns the values of every label with the given name, in file order. A name that
            // does not occur yields an empty array.
            return result["labels"].Where(label => (string)label["name"] == name).Select(label => (string)label["value"]).ToArray();
        }

        [Test]
        public void FixtureMetadataBecomesLabels()
        {
            var result = _run.Results["FixtureMetadata"];

            Assert.That(Labels(result, "owner"), Is.EqualTo(new[] { "fixture owner" }));
            Assert.That(Labels(result, "severity"), Is.EqualTo(new[] { "critical" }));
            // The fixture's tags lose "fixture owner", which is the value of its owner label.
            // OwnMetadata below, whose owner differs, keeps that tag.
            Assert.That(Labels(result, "tag"), Is.EquivalentTo(new[] { "shared", "fixture" }));
            Assert.That(Labels(result, "feature").Concat(Labels(result, "epic")).Concat(Labels(result, "story")), Is.EquivalentTo(new[] { "feature", "epic", "story" }));
            Assert.That(Labels(result, "suite").Concat(Labels(result, "parentSuite")).Concat(Labels(result, "subSuite")), Is.EquivalentTo(new[] { "suite", "parent", "sub" }));
            Assert.That((string)result["description"], Is.EqualTo("text"));
            Assert.That(result["descriptionHtml"], Is.Null);
        }

        [Test]
        public void MethodMetadataOverridesOrJoinsTheFixtures()
        {
            var result = _run.Results["OwnMetadata"];
            var links = result["links"].Select(link => string.Format("{0} {1} {2}", link["type"], link["name"], link["url"]));

            Assert.That(Labels(result, "owner"), Is.EqualTo(new[] { "method owner" }));
            // The method sets Minor, yet the expected severity is still the fixture's Critical.
            Assert.That(Labels(result, "severity"), Is.EqualTo(new[] { "critical" }));
            // Tags join: the repeated "shared" collapses into one value, and the fixture's tags
            // are added to the method's.
            Assert.That(Labels(result, "tag"), Is.EquivalentTo(new[] { "shared", "method", "fixture owner", "fixture" }));
            Assert.That(Labels(result, "story"), Is.EqualTo(new[] { "story" }));
            Assert.That((string)result["descriptionHtml"], Is.EqualTo("<b>html</b>"));
            // The method's "docs" link replaces the fixture's link of the same name, and "fixture
            // only" is kept. The Tms id "1" and the Issue id "7" fill the format set above.
            Assert.That(links, Is.EquivalentTo(new[]
            {
                "default docs https://method.example", "issue BUG https://tms.example/7",
                "default fixture only https://only.example", "tms TMS https://tms.example/1"
            }));
        }
    }
}
