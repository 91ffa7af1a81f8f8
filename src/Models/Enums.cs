namespace QA.Allure.Models
{
    public enum Status
    {
        Passed, Failed, Broken, Skipped
    }

    public enum Stage
    {
        Scheduled, Finished
    }

    public enum LinkType
    {
        Default, Tms, Issue
    }

    public enum LabelType
    {
        Owner, Severity, Tag, Feature, Epic, Story, Suite, ParentSuite, SubSuite, TestType
    }

    /// <summary>
    /// In rising order, so the highest value is the most severe.
    /// </summary>
    public enum SeverityLevel
    {
        Trivial, Minor, Normal, Critical, Blocker
    }
}
