/*
 * Runs a sample cart test that reports to Allure. A set-up fixture fills the tracker link format
 * once. Each test then records a log line, steps, a text attachment and a screen diff through the
 * StepDefinition helpers, and the results are written as NUnit runs them.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using QA.Allure;
using QA.Allure.Models;
using QA.Allure.NUnitAdapter;
using QA.Allure.NUnitAdapter.Attributes;

namespace Example
{
    /// <summary>
    /// NUnit runs this fixture's one-time set-up once, before any fixture in the Example namespace,
    /// so the format is in place before any test here runs.
    /// </summary>
    [SetUpFixture]
    public class AllureSetup
    {
        [OneTimeSetUp]
        public void SetTmsUrl()
        {
            Allure.Lifecycle.TmsUrl = "https://tms.example/browse/{0}";
        }
    }

    [TestContainer, Owner("qa team"), Feature("Cart"), Link("Spec", "https://docs.example/cart")]
    public class CartTests : StepDefinition
    {
        /// <summary>
        /// A 1x1 red PNG.
        /// </summary>
        private static readonly byte[] Screen = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

        [TestTitle("Adds an item to the cart")]
        [Severity(SeverityLevel.Critical), Tag("smoke"), Story("Add item"), Tms("Case", "CART-1"), Issue("Bug", "CART-7")]
        public void AddsItem()
        {
            var cart = new List<string>();
            Log("The cart is empty");
            Step("Add a book", () => cart.Add("book"));
            var count = Step("Count the items", () => cart.Count);
            // No step is running at this point, so the text goes onto the test's own attachments.
            AddTextAttachment("Cart", string.Join(", ", cart), ".txt");
            AddScreenDiff(Screen, Screen, Screen);
            Assert.That(count, Is.EqualTo(1));
        }

        [TestTitle("Keeps the quantity"), TestCase(3)]
        public void KeepsQuantity(int quantity)
        {
            Assert.That(Step("Repeat the item", () => new string('x', quantity)), Has.Length.EqualTo(quantity));
        }
    }
}
