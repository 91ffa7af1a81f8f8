using System;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using QA.Allure.Models;

namespace QA.Allure
{
    /// <summary>
    /// Keeps the running containers, tests and steps, and writes them as JSON files into the
    /// allure-results folder under the working directory. Every method returns the instance, so
    /// calls chain. What it keeps is safe for tests that run in parallel.
    /// </summary>
    public class Allure
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()) },
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// The uuid of the step, else the test, running on this thread: attachments go to it.
        /// </summary>
        [ThreadStatic]
        private static string _current;

        private readonly ConcurrentDictionary<string, TestResultContainer> _containers = new ConcurrentDictionary<string, TestResultContainer>();

        /// <summary>
        /// Running tests and steps by uuid.
        /// </summary>
        private readonly ConcurrentDictionary<string, ExecutionItem> _items = new ConcurrentDictionary<string, ExecutionItem>();

        /// <summary>
        /// The uuid of the test or step that each running step was started under.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _parents = new ConcurrentDictionary<string, string>();

        public static Allure Lifecycle { get; } = new Allure();

        /// <summary>
        /// A format with {0}, into which Tms and Issue links put their url.
        /// </summary>
        public string TmsUrl { get; set; }

        private static long Now
        {
            get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        }

        public Allure StartTestContainer(TestResultContainer container)
        {
            container.Start = Now;
            _containers[container.Uuid] = container;
            return this;
        }

        public Allure StopTestContainer(string uuid)
        {
            _containers[uuid].Stop = Now;
            return this;
        }

        public Allure WriteTestContainer(string uuid)
        {
            TestResultContainer container;
            _containers.TryRemove(uuid, out container);
            return Write(string.Format("{0}-container.json", uuid), container);
        }

        /// <summary>
        /// Adds the test to its container's children when that container is running.
        /// </summary>
        public Allure StartTestCase(string containerUuid, TestResult result)
        {
            TestResultContainer container;
            if (_containers.TryGetValue(containerUuid, out container))
            {
                lock (container.Children)
                {
                    container.Children.Add(result.Uuid);
                }
            }

            result.Start = Now;
            _items[result.Uuid] = result;
            _current = result.Uuid;
            return this;
        }

        public Allure UpdateTestCase(string uuid, Action<TestResult> update)
        {
            update((TestResult)_items[uuid]);
            return this;
        }

        public Allure StopTestCase(string uuid)
        {
            _items[uuid].Stop = Now;
            return this;
        }

        public Allure WriteTestCase(string uuid)
        {
            ExecutionItem result;
            _items.TryRemove(uuid, out result);
            return Write(string.Format("{0}-result.json", uuid), result);
        }

        /// <summary>
        /// Adds the step to the steps of its parent, a running test or step.
        /// </summary>
        public Allure StartStep(string parentUuid, string uuid, StepResult step)
        {
            ExecutionItem parent;
            if (_items.TryGetValue(parentUuid, out parent))
            {
                parent.Steps.Add(step);
            }

            step.Start = Now;
            _items[uuid] = step;
            _parents[uuid] = parentUuid;
            _current = uuid;
            return this;
        }

        public Allure UpdateStep(string uuid, Action<StepResult> update)
        {
            update((StepResult)_items[uuid]);
            return this;
        }

        /// <summary>
        /// Finishes the step and makes its parent the running one again.
        /// </summary>
        public Allure StopStep(string uuid)
        {
            ExecutionItem step;
            _items.TryRemove(uuid, out step);
            step.Stop = Now;
            step.Stage = Stage.Finished;
            _parents.TryRemove(uuid, out _current);
            return this;
        }

        /// <summary>
        /// Copies the file, keeping its extension, to the step running on this thread, else the test.
        /// </summary>
        public Allure AddAttachment(string name, string path)
        {
            return Attach(_current, name, File.ReadAllBytes(path), Path.GetExtension(path));
        }

        /// <summary>
        /// Writes the bytes to the step running on this thread, else the test. The extension
        /// starts with a dot, for example ".txt".
        /// </summary>
        public Allure AddAttachment(string name, byte[] bytes, string extension)
        {
            return Attach(_current, name, bytes, extension);
        }

        /// <summary>
        /// Takes the paths of the expected, actual and diff PNG files.
        /// </summary>
        public Allure AddScreenDiff(string testUuid, string expected, string actual, string diff)
        {
            return AddScreenDiff(testUuid, File.ReadAllBytes(expected), File.ReadAllBytes(actual), File.ReadAllBytes(diff));
        }

        /// <summary>
        /// Attaches the three PNG images to the test and marks it for the report's screen diff view.
        /// </summary>
        public Allure AddScreenDiff(string testUuid, byte[] expected, byte[] actual, byte[] diff)
        {
            return UpdateTestCase(testUuid, result => result.Labels.Add(new Label(LabelType.TestType, "screenshotDiff")))
                .Attach(testUuid, "expected", expected, ".png")
                .Attach(testUuid, "actual", actual, ".png")
                .Attach(testUuid, "diff", diff, ".png");
        }

        /// <summary>
        /// Writes the bytes as a new attachment file and names it on the running test or step,
        /// when there is one.
        /// </summary>
        private Allure Attach(string uuid, string name, byte[] bytes, string extension)
        {
            var source = string.Format("{0}-attachment{1}", Guid.NewGuid(), extension);
            File.WriteAllBytes(ResultPath(source), bytes);

            ExecutionItem item;
            if (uuid != null && _items.TryGetValue(uuid, out item))
            {
                item.Attachments.Add(new Attachment { Name = name, Source = source });
            }

            return this;
        }

        private Allure Write(string fileName, object value)
        {
            File.WriteAllText(ResultPath(fileName), JsonConvert.SerializeObject(value, Settings));
            return this;
        }

        /// <summary>
        /// The results folder is made when first needed.
        /// </summary>
        private static string ResultPath(string fileName)
        {
            return Path.Combine(Directory.CreateDirectory("allure-results").FullName, fileName);
        }
    }
}
