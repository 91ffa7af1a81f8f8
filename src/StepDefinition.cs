/*
 * Records steps and attachments in the Allure test case of the NUnit test now running, through
 * static helpers on a base class. The helpers find that case through TestContext, so they only
 * work while a test is running and its case has been started, for example by TestTitleAttribute.
 * Each step gets a fresh GUID, is started under the test, is run, and is then marked with its
 * outcome.
 */
using System;
using System.Text;
using NUnit.Framework;
using QA.Allure.Models;
using QA.Allure.NUnitAdapter.Utils;

namespace QA.Allure.NUnitAdapter
{
    public class StepDefinition
    {
        /// <summary>
        /// The id is rebuilt on every use from TestContext, so it follows whatever test the current
        /// thread is running.
        /// </summary>
        private static string TestId
        {
            get { return NameGenerator.GenerateTestId(); }
        }

        /// <summary>
        /// Records the message as a step that is already Passed and Finished. It is started and
        /// stopped at once, with nothing run inside it.
        /// </summary>
        protected static void Log(string message)
        {
            var guid = Guid.NewGuid().ToString();
            var stepResult = new StepResult
            {
                Name = message,
                Status = Status.Passed,
                Stage = Stage.Finished
            };
            Allure.Lifecycle.StartStep(TestId, guid, stepResult).StopStep(guid);
        }

        protected static void Step(string name, Action action)
        {
            // The action is wrapped in a function that returns a dummy true, so both overloads
            // share one implementation.
            Step(name, () =>
            {
                action.Invoke();
                return true;
            });
        }

        /// <summary>
        /// Starts the step before invoking the function and records the outcome afterwards.
        /// Exceptions are rethrown with a bare throw, so NUnit still sees the original exception
        /// and its stack trace.
        /// </summary>
        protected static T Step<T>(string name, Func<T> function)
        {
            var guid = Guid.NewGuid().ToString();
            Allure.Lifecycle.StartStep(TestId, guid, new StepResult { Name = name });

            T result;
            try
            {
                result = function.Invoke();
            }
            catch (AssertionException)
            {
                // An assertion failure marks the step Failed, and its trace and message come from
                // NUnit's current result.
                Allure.Lifecycle.UpdateStep(guid, stepResult =>
                {
                    stepResult.Status = Status.Failed;
                    stepResult.Stage = Stage.Finished;
                    stepResult.StatusDetails.Trace = TestContext.CurrentContext.Result.StackTrace;
                    stepResult.StatusDetails.Message = string.Format("NUnit.Framework.Exceptions.AssertionException: {0}", TestContext.CurrentContext.Result.Message);
                });
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception marks the step Broken. NUnit has not recorded it yet, so its
                // details come from the caught exception.
                Allure.Lifecycle.UpdateStep(guid, stepResult =>
                {
                    stepResult.Status = Status.Broken;
                    stepResult.Stage = Stage.Finished;
                    stepResult.StatusDetails.Trace = exception.StackTrace;
                    stepResult.StatusDetails.Message = exception.Message;
                });
                throw;
            }

            // On success only the status is set, and the step is then stopped.
            Allure.Lifecycle.UpdateStep(guid, stepResult => { stepResult.Status = Status.Passed; });
            Allure.Lifecycle.StopStep(guid);
            return result;
        }

        protected static void AddFileAttachment(string name, string path)
        {
            Allure.Lifecycle.AddAttachment(name, path);
        }

        protected static void AddBytesAttachment(string name, byte[] bytes, string extension)
        {
            Allure.Lifecycle.AddAttachment(name, bytes, extension);
        }

        protected static void AddTextAttachment(string name, string text, string extension)
        {
            // The text is encoded as UTF-8 and then stored like any byte attachment.
            Allure.Lifecycle.AddAttachment(name, Encoding.UTF8.GetBytes(text), extension);
        }

        protected static void AddScreenDiff(string expected, string actual, string diff)
        {
            Allure.Lifecycle.AddScreenDiff(TestId, expected, actual, diff);
        }

        protected static void AddScreenDiff(byte[] expected, byte[] actual, byte[] diff)
        {
            Allure.Lifecycle.AddScreenDiff(TestId, expected, actual, diff);
        }
    }
}
