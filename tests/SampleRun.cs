using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using NUnit;
using NUnit.Framework.Api;
using NUnit.Framework.Interfaces;
using NUnit.Framework.Internal;
using QA.Allure.NUnitAdapter.Utils;

namespace QA.Allure.NUnitAdapter.Tests
{
    /// <summary>
    /// Runs an [Explicit] sample fixture through NUnit, as a user's run does, and reads the files
    /// that the adapter wrote for it.
    /// </summary>
    internal class SampleRun
    {
        /// <summary>
        /// Result files by NUnit test name, such as "Counts(3)"; null where none was written.
        /// </summary>
        public readonly Dictionary<string, JObject> Results = new Dictionary<string, JObject>();

        public JObject Container;

        public SampleRun(Type fixture)
        {
            var runner = new NUnitTestAssemblyRunner(new DefaultTestAssemblyBuilder());
            runner.Load(fixture.Assembly, new Dictionary<string, object> { { FrameworkPackageSettings.NumberOfTestWorkers, 0 } });
            using (new TestExecutionContext.IsolatedContext())
            {
                Collect(runner.Run(TestListener.NULL, TestFilter.FromXml(string.Format("<filter><class>{0}</class></filter>", fixture.FullName))));
            }
        }

        public static JObject ReadJson(string fileName)
        {
            var path = Path.Combine("allure-results", fileName);
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
        }

        private void Collect(ITestResult result)
        {
            if (result.Test is TestFixture)
            {
                Container = ReadJson(NameGenerator.GenerateTestContainerId(result.Test) + "-container.json");
            }
            else if (!result.Test.IsSuite)
            {
                Results[result.Test.Name] = ReadJson(NameGenerator.GenerateTestId(result.Test) + "-result.json");
            }

            foreach (var child in result.Children)
            {
                Collect(child);
            }
        }
    }
}
