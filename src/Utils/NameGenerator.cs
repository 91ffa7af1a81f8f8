/*
 * Builds Allure ids for test cases and containers by putting "test" or "container" in front of an
 * NUnit test id and removing its hyphens. This makes the id produced when a test starts match the
 * one produced when it ends.
 */
using NUnit.Framework;
using NUnit.Framework.Interfaces;

namespace QA.Allure.NUnitAdapter.Utils
{
    internal sealed class NameGenerator
    {
        internal static string GenerateTestId(ITest test = null)
        {
            // With no test given, the id of the test running in the current NUnit context is used,
            // which is what StepDefinition depends on.
            if (test == null)
            {
                return GenerateId("test", TestContext.CurrentContext.Test.ID);
            }
            return GenerateId("test", test.Id);
        }

        internal static string GenerateTestContainerId(ITest test)
        {
            return GenerateId("container", test.Id);
        }

        private static string GenerateId(string prefix, string id)
        {
            return string.Format("{0}{1}", prefix, id).Replace("-", string.Empty);
        }
    }
}
