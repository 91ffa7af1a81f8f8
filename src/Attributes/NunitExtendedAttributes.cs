/*
 * Ties NUnit tests to Allure results through attributes. TestContainerAttribute runs around a
 * fixture and starts, stops and writes an Allure container. TestTitleAttribute runs around each
 * test case: before the case it starts an Allure test case inside that container and copies
 * parameters and metadata onto it, and afterwards it sets the status and writes the case. The
 * other attributes only carry values that the AllureExtensions methods read by reflection.
 * Container and case ids are rebuilt from NUnit test ids on both sides, so the Before and After
 * calls find the same records without sharing any fields.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using NUnit.Framework.Interfaces;
using QA.Allure.Models;
using QA.Allure.NUnitAdapter.Utils;

namespace QA.Allure.NUnitAdapter.Attributes
{
    /// <summary>
    /// Sets Name of test in Allure
    /// <para/> Cannot be overloaded if target = Method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class TestTitleAttribute : TestAttribute, ITestAction
    {
        private readonly string _title;

        /// <summary>
        /// Test scope makes NUnit call BeforeTest and AfterTest once for each test case of the
        /// method.
        /// </summary>
        public ActionTargets Targets
        {
            get { return ActionTargets.Test; }
        }

        public TestTitleAttribute(string title)
        {
            _title = title;
        }

        public void BeforeTest(ITest test)
        {
            // AfterTest rebuilds the same id from test.Id, which is how the two calls find the
            // same case, and the id also serves as HistoryId.
            string uuid = NameGenerator.GenerateTestId(test);
            // One instance of this attribute serves every case of the method, which may run in
            // parallel, so the result is kept in a local and not in a field.
            var testResult = new TestResult
            {
                Name = _title,
                Uuid = uuid,
                FullName = test.FullName,
                Stage = Stage.Scheduled,
                HistoryId = uuid
            };

            var parameterInfos = test.Method.GetParameters();
            var realArguments = test.Arguments;
            // Assumes test.Arguments has at least as many entries as the method has parameters. A
            // null argument is shown as "null", as NUnit names the case.
            for (int i = 0; i < parameterInfos.Length; i++)
            {
                // Each parameter pairs its declared type and name with the argument at the same
                // index, for example Name "Int32 count" and Value "5".
                testResult.Parameters.Add(
                    new Parameter
                    {
                        Name = string.Format("{0} {1}", parameterInfos[i].ParameterType.Name, parameterInfos[i].ParameterInfo.Name),
                        Value = (realArguments[i] ?? "null").ToString()
                    }
                );
            }

            // The case must be started before the update steps, which edit testResult in place
            // and return the lifecycle for chaining.
            Allure.Lifecycle
                .StartTestCase(GetParentSuiteId(test), testResult)
                .UpdateOwnerAttribute(testResult, test)
                .UpdateDescriptionAttribute(testResult, test)
                .UpdateSeverityAttribute(testResult, test)
                .UpdateTagAttribute(testResult, test)
                .UpdateLinkAttribute(testResult, test)
                .UpdateLabelAttribute(testResult, test);
        }

        public void AfterTest(ITest test)
        {
            var uuid = NameGenerator.GenerateTestId(test);

            // A nonzero FailCount means the case failed. An outcome labelled "Error" (an
            // unexpected exception) maps to Broken. An assertion failure maps to Failed, and its
            // message gets the AssertionException prefix.
            if (TestContext.CurrentContext.Result.FailCount > 0)
            {
                var status = TestContext.CurrentContext.Result.Outcome.Label.Equals("Error") ? Status.Broken : Status.Failed;
                var message = TestContext.CurrentContext.Result.Outcome.Label.Equals("Error")
                    ? TestContext.CurrentContext.Result.Message
                    : string.Format("NUnit.Framework.Exceptions.AssertionException: {0}", TestContext.CurrentContext.Result.Message);

                Allure.Lifecycle.UpdateTestCase(uuid, testResult =>
                {
                    testResult.Status = status;
                    testResult.Stage = Stage.Finished;
                    testResult.StatusDetails.Trace = TestContext.CurrentContext.Result.StackTrace;
                    testResult.StatusDetails.Message = message;
                });
            }
            else
            {
                // An ignored or inconclusive test, such as a failed assumption, is Skipped.
                var outcome = TestContext.CurrentContext.Result.Outcome.Status;
                Allure.Lifecycle.UpdateTestCase(uuid, testResult =>
                {
                    testResult.Status = outcome == TestStatus.Skipped || outcome == TestStatus.Inconclusive ? Status.Skipped : Status.Passed;
                    testResult.Stage = Stage.Finished;
                });
            }

            // The case is stopped after its status is set and before it is written, so the written
            // result holds the final status and stage.
            Allure.Lifecycle.StopTestCase(uuid);
            Allure.Lifecycle.WriteTestCase(uuid);
        }

        private static string GetParentSuiteId(ITest test)
        {
            while (true)
            {
                // Walks up from the test case to its nearest TestFixture suite. The id is built as
                // in NameGenerator.GenerateTestContainerId, so Id "0-1001" gives "container01001"
                // and matches the container that TestContainerAttribute started.
                if (test.IsSuite && test.GetType() == typeof(NUnit.Framework.Internal.TestFixture))
                {
                    return string.Format("container{0}", test.Id).Replace("-", string.Empty);
                }
                test = test.Parent;
            }
        }
    }


    /// <summary>
    /// Defines test suite
    /// <para/> To use in parallel mode, TestFixture must define LifeCycle = InstancePerTestCase.
    /// Otherwise, test cases in the host container
    /// will be written to the container that started earlier.
    /// TestFixture(LifeCycle = LifeCycle.InstancePerTestCase)
    /// <para/> Cannot be overloaded
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TestContainerAttribute : TestFixtureAttribute, ITestAction
    {
        /// <summary>
        /// Suite scope makes NUnit call BeforeTest once before the fixture's tests and AfterTest
        /// once after all of them.
        /// </summary>
        public ActionTargets Targets
        {
            get { return ActionTargets.Suite; }
        }

        public void BeforeTest(ITest test)
        {
            // TestTitleAttribute builds this same id from the fixture's test id, which is how its
            // cases are started in this container.
            var container = new TestResultContainer
            {
                Uuid = NameGenerator.GenerateTestContainerId(test)
            };

            Allure.Lifecycle.StartTestContainer(container);
        }

        public void AfterTest(ITest test)
        {
            string testContainerId = NameGenerator.GenerateTestContainerId(test);
            // The container is stopped before it is written, in the same order used for test
            // cases.
            Allure.Lifecycle.StopTestContainer(testContainerId);
            Allure.Lifecycle.WriteTestContainer(testContainerId);
        }
    }


    [AttributeUsage(AttributeTargets.Method)]
    public class DescriptionAttribute : Attribute
    {
        public readonly string Value;

        public readonly DescriptionType Type;

        /// <summary>
        /// Type defaults to Text, and Html sends Value to DescriptionHtml instead of Description.
        /// </summary>
        public DescriptionAttribute(string value, DescriptionType type = DescriptionType.Text)
        {
            Value = value;
            Type = type;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class FeatureAttribute : LabelAttribute
    {
        public FeatureAttribute(string value) : base(LabelType.Feature, value)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class EpicAttribute : LabelAttribute
    {
        public EpicAttribute(string value) : base(LabelType.Epic, value)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class StoryAttribute : LabelAttribute
    {
        public StoryAttribute(string value) : base(LabelType.Story, value)
        {
        }
    }

    /// <summary>
    /// Base type for the Feature, Epic, Story, Suite, ParentSuite and SubSuite attributes.
    /// UpdateLabelAttribute reads any subclass through this base type, on both the method and the
    /// fixture.
    /// </summary>
    public abstract class LabelAttribute : Attribute
    {
        public readonly LabelType Name;
        public readonly string Value;

        protected LabelAttribute(LabelType name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// Several links may sit on one method or class. Subclasses change only Type, which decides
    /// whether Url is used as it is or formatted into TmsUrl.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class LinkAttribute : Attribute
    {
        public readonly string Name;

        public readonly string Url;

        /// <summary>
        /// The setter is protected, so only subclasses such as TmsAttribute and IssueAttribute
        /// choose the type, after the base constructor has set Default.
        /// </summary>
        public LinkType Type { get; protected set; }

        public LinkAttribute(string name, string url)
        {
            Name = name;
            Url = url;
            Type = LinkType.Default;
        }
    }

    public class TmsAttribute : LinkAttribute
    {
        public TmsAttribute(string name, string url) : base(name, url)
        {
            Type = LinkType.Tms;
        }
    }

    public class IssueAttribute : LinkAttribute
    {
        public IssueAttribute(string name, string url) : base(name, url)
        {
            Type = LinkType.Issue;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class OwnerAttribute : Attribute
    {
        public readonly string Value;

        public OwnerAttribute(string value)
        {
            Value = value;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class SeverityAttribute : Attribute
    {
        /// <summary>
        /// When both the method and the fixture carry one, UpdateSeverityAttribute keeps the higher
        /// enum value.
        /// </summary>
        public readonly SeverityLevel Value;

        public SeverityAttribute(SeverityLevel value)
        {
            Value = value;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SuiteAttribute : LabelAttribute
    {
        public SuiteAttribute(string value) : base(LabelType.Suite, value)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ParentSuiteAttribute : LabelAttribute
    {
        public ParentSuiteAttribute(string value) : base(LabelType.ParentSuite, value)
        {
        }
    }

    /// <summary>
    /// Unlike Suite and ParentSuite, this label may also be placed on a method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class SubSuite : LabelAttribute
    {
        public SubSuite(string value) : base(LabelType.SubSuite, value)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class TagAttribute : Attribute
    {
        /// <summary>
        /// Each string becomes its own Tag label, so Tag("a", "b") yields two labels unless a label
        /// with either value already exists.
        /// </summary>
        public readonly IEnumerable<string> Values;

        public TagAttribute(params string[] values)
        {
            Values = values;
        }
    }

    public enum DescriptionType
    {
        Text, Html
    }
}
