/*
 * Tests SubscriptionPeriodPolicy, which stores a plan's purchased terms as JSON with Snapshot and
 * later resolves them against current options. Price, bonus ballots and limits come from the
 * snapshot, while model id, AI cost envelope and exam call count come from current options. A
 * snapshot that fails validation makes Resolve throw InvalidDataException. ExtendedSnapshot merges
 * an existing subscription's terms with the plan being bought.
 */
using Xunit;
using System.Text.Json;
using ZENVEVAN.Core.Models.Subscriptions;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Core.Subscriptions;

namespace ZenveVan.Tests.Core;

public class SubscriptionPeriodPolicyTests
{
    /// <summary>
    /// Only the routing fields are changed, each to a value distinct from the snapshot's, so every
    /// assertion shows which source a value came from.
    /// </summary>
    private static SubscriptionOptions Current()
    {
        var options = new SubscriptionOptions();
        options.Student.ModelId = "gpt-5.4-mini";
        options.Student.AiCostEnvelopeRub = 80m;
        options.Student.ExamMaxAiCalls = 6;
        return options;
    }

    // Условия, по которым план был куплен (текущий Student: 299 ₽, Mentor 150, Exam 25).
    private static SubscriptionPlanOptions Purchased() => new()
    {
        PlanId = "student", PriceRub = 199m, MonthlyBonusBallots = 5,
        ModelId = "old-model", AiCostEnvelopeRub = 10m, ExamMaxAiCalls = 1,
        Limits = new() { ["Mentor"] = 500, ["Exam"] = 10 },
    };

    [Fact]
    public void ResolveKeepsPaidTermsButTakesCurrentRouting()
    {
        var plan = SubscriptionPeriodPolicy.Resolve("student", SubscriptionPeriodPolicy.Snapshot(Purchased()), Current())!;

        Assert.Equal(199m, plan.PriceRub);
        Assert.Equal(5, plan.MonthlyBonusBallots);
        Assert.Equal(500, plan.GetLimit("mentor")); // ключи лимитов без учёта регистра и после JSON
        Assert.Equal("gpt-5.4-mini", plan.ModelId);
        Assert.Equal(80m, plan.AiCostEnvelopeRub);
        Assert.Equal(6, plan.ExamMaxAiCalls);
    }

    /// <summary>
    /// Each row breaks one field of an otherwise valid snapshot: a plan id that differs from the
    /// requested one, a negative price, or a Mentor limit of 100001.
    /// </summary>
    [Theory]
    [InlineData("student_plus", 199, 500)]
    [InlineData("student", -1, 500)]
    [InlineData("student", 199, 100_001)]
    public void TamperedSnapshotIsRejected(string planId, int price, int mentorLimit)
    {
        var snapshot = Purchased();
        snapshot.PlanId = planId;
        snapshot.PriceRub = price;
        snapshot.Limits["Mentor"] = mentorLimit;
        Assert.Throws<InvalidDataException>(() =>
            SubscriptionPeriodPolicy.Resolve("student", SubscriptionPeriodPolicy.Snapshot(snapshot), Current()));
    }

    /// <summary>
    /// Each limit takes the larger of the two sources: Mentor 500 from the existing snapshot beats
    /// 150, and Exam 25 from the new plan beats 10. The price comes from the plan being bought.
    /// </summary>
    [Fact]
    public void ExtensionKeepsTheLargerLimit()
    {
        var options = Current();
        var existing = new UserSubscription { PlanId = "student", PeriodPolicyJson = SubscriptionPeriodPolicy.Snapshot(Purchased()) };

        var extended = JsonSerializer.Deserialize<SubscriptionPlanOptions>(
            SubscriptionPeriodPolicy.ExtendedSnapshot(existing, options.Student, options))!;

        Assert.Equal(500, extended.GetLimit("Mentor")); // больше у действующей подписки
        Assert.Equal(25, extended.GetLimit("Exam"));    // больше у покупаемого плана
        Assert.Equal(299m, extended.PriceRub);
    }
}
