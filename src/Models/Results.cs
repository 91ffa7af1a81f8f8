/*
 * Holds what Allure serializes to JSON, with camelCase names, enums as camelCase strings and null
 * values left out. A Start or Stop that was never set, or an unset Description, is therefore
 * absent from the file. A container lists the uuids of its tests, and tests and steps nest further
 * steps and attachments.
 */
using System.Collections.Generic;

namespace QA.Allure.Models
{
    /// <summary>
    /// What a test and a step share: both hold steps and attachments. Start and Stop are Unix
    /// milliseconds; lists and StatusDetails are never null.
    /// </summary>
    public abstract class ExecutionItem
    {
        public string Name { get; set; }
        public Status Status { get; set; }
        public Stage Stage { get; set; }
        public StatusDetails StatusDetails { get; set; } = new StatusDetails();
        public List<StepResult> Steps { get; set; } = new List<StepResult>();
        public List<Attachment> Attachments { get; set; } = new List<Attachment>();
        public long? Start { get; set; }
        public long? Stop { get; set; }
    }

    /// <summary>
    /// Written to {Uuid}-result.json. Labels receives, for example, the testType label that
    /// AddScreenDiff adds.
    /// </summary>
    public class TestResult : ExecutionItem
    {
        public string Uuid { get; set; }
        public string HistoryId { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public string DescriptionHtml { get; set; }
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
        public List<Label> Labels { get; set; } = new List<Label>();
        public List<Link> Links { get; set; } = new List<Link>();
    }

    /// <summary>
    /// Adds no members. Its own type lets UpdateStep cast a running item to it, and a step's Steps
    /// hold the steps started under it.
    /// </summary>
    public class StepResult : ExecutionItem
    {
    }

    public class TestResultContainer
    {
        public string Uuid { get; set; }
        /// <summary>
        /// Holds the uuids of the tests started while this container runs. They are appended under
        /// a lock because tests may start in parallel.
        /// </summary>
        public List<string> Children { get; set; } = new List<string>();
        public long? Start { get; set; }
        public long? Stop { get; set; }
    }

    public class StatusDetails
    {
        public string Message { get; set; }
        public string Trace { get; set; }
    }

    public class Label
    {
        public LabelType Name { get; set; }
        public string Value { get; set; }

        public Label(LabelType name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    public class Link
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public LinkType Type { get; set; }

        public Link(string name, string url, LinkType type)
        {
            Name = name;
            Url = url;
            Type = type;
        }
    }

    public class Parameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Attachment
    {
        public string Name { get; set; }
        /// <summary>
        /// Holds a file name inside allure-results: a new Guid, then "-attachment", then the
        /// extension.
        /// </summary>
        public string Source { get; set; }
    }
}
