/*
 * Copies metadata from an NUnit test method and its fixture class onto an Allure TestResult:
 * owner, description, severity, tags, links and labels. Each method reads custom attributes by
 * reflection and edits the given TestResult in place. Each returns the same Allure instance, so
 * the calls can be chained after StartTestCase. Method attributes are read before fixture ones,
 * and for owner, links, tags and labels that order decides which value wins or which duplicate is
 * kept.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QA.Allure.Models;
using QA.Allure.NUnitAdapter.Attributes;

namespace QA.Allure.NUnitAdapter
{
    public static class AllureExtensions
    {
        public static Allure UpdateOwnerAttribute(this Allure allure, TestResult testResult, NUnit.Framework.Interfaces.ITest test)
        {
            var attributes = test.Method.GetCustomAttributes<OwnerAttribute>(true).ToList();

            // The fixture's owner is read only when the method has none, so an owner on the method
            // overrides one on the class.
            if (!attributes.Any())
            {
                attributes = test.Fixture.GetType().GetCustomAttributes<OwnerAttribute>(true).ToList();
            }

            // Only the first owner found is used and the rest are ignored.
            var attribute = attributes.FirstOrDefault();
            if (attribute != null)
            {
                testResult.Labels.Add(new Label(LabelType.Owner, attribute.Value));
            }

            return allure;
        }

        public static Allure UpdateDescriptionAttribute(this Allure allure, TestResult testResult, NUnit.Framework.Interfaces.ITest test)
        {
            // Only the method is searched, so a description on the fixture class has no effect.
            var attribute = test.Method.GetCustomAttributes<DescriptionAttribute>(true).FirstOrDefault();
            if (attribute == null)
            {
                return allure;
            }

            switch (attribute.Type)
            {
                case DescriptionType.Text:
                    testResult.Description = attribute.Value;
                    break;
                case DescriptionType.Html:
                    testResult.DescriptionHtml = attribute.Value;
                    break;
            }

            return allure;
        }

        public static Allure UpdateSeverityAttribute(this Allure allure, TestResult testResult, NUnit.Framework.Interfaces.ITest test)
        {
            var attributes = GetAttributes<SeverityAttribute>(test, true);

            if (!attributes.Any())
            {
                return allure;
            }

            // With attributes on both the method and the fixture, the highest enum value wins, and
            // the label holds that enum member's name in lower case.
            var severity = attributes.Max(attribute => attribute.Value);
            testResult.Labels.Add(new Label(LabelType.Severity, severity.ToString().ToLower()));
            return allure;
        }

        public static Allure UpdateTagAttribute(this Allure allure, TestResult testResult, NUnit.Framework.Interfaces.ITest test)
        {
            var attributes = GetAttributes<TagAttribute>(test, true);

            attributes.ForEach(attribute =>
                attribute.Values.ToList().ForEach(value =>
                {
                    // A value is skipped when any label already carries it, whatever that label's
                    // type, so a tag repeated on the method and the fixture appears once.
                    if (!testResult.Labels.Any(label => label.Value.Equals(value)))
                    {
                        testResult.Labels.Add(new Label(LabelType.Tag, value));
                    }
                }));
            return allure;
        }

        public static Allure UpdateLinkAttribute(this Allure allure, TestResult testResult, NUnit.Framework.Interfaces.ITest test)
        {
            System.Action<LinkAttribute> addLink = attribute =>
            {
                // Tms and Issue links both pass Url through TmsUrl as a format string, so a TmsUrl
                // of "base/{0}" with Url "42" gives "base/42". Default links keep Url unchanged.
                var url = attribute.Type == LinkType.Default ? attribute.Url : string.Format(allure.TmsUrl, attribute.Url);
                testResult.Links.Add(new Link(attribute.Name, url, attribute.Type));
            };

            test.Method.GetCustomAttributes<LinkAttribute>(true).ToList().ForEach(attribute => addLink(attribute));

            // A fixture link is added only if the method did not already add one with the same
            // type and name, so method links override class links.
            test.Fixture.GetType().GetCustomAttributes<LinkAttribute>(true).ToList().ForEach(attribute =>
            {
                if (!testResult.Links.Any(link => link.Type == attribute.Type && link.Name.Equals(attribute.Name)))
                {
                    addLink(attribute);
                }
            });

            return allure;
        }

        public static Allure UpdateLabelAttribute(this Allure allure, TestResult testResult, NUnit.Framework.Interfaces.ITest test)
        {
            var attributes = GetAttributes<LabelAttribute>(test, true);

            attributes.ForEach(attribute =>
            {
                // Duplicates are matched on both name and value, so two Story labels with
                // different values are both kept.
                if (!testResult.Labels.Any(label => label.Name.Equals(attribute.Name) && label.Value.Equals(attribute.Value)))
                {
                    testResult.Labels.Add(new Label(attribute.Name, attribute.Value));
                }
            });
            return allure;
        }

        private static List<T> GetAttributes<T>(NUnit.Framework.Interfaces.ITest test, bool withParent) where T : System.Attribute
        {
            // Method attributes come first, so where a caller skips duplicates the method's copy
            // is the one kept.
            var attributes = test.Method.GetCustomAttributes<T>(true).ToList();
            if (withParent)
            {
                attributes.AddRange(test.Fixture.GetType().GetCustomAttributes<T>(true));
            }

            return attributes;
        }
    }
}
