/*
 * Checks Ui's display strings for licences and prices. Licence builds a record whose defaults are
 * an active, usable, monthly personal subscription with one seat and the OWNER role. Each case
 * changes only the fields it tests. The cases cover plan names, end labels, payment lines, who may
 * pay once, and money formatting.
 */
namespace ObneMex.Tests;

/// <summary>Ui's string rules, which the products page shows.</summary>
public class UiTests
{
    static HubLicence Licence(string plan = "PERSONAL", string interval = "MONTHLY", string status = "ACTIVE",
        bool usable = true, bool subscription = true, bool prepaid = false, string role = "OWNER", int seats = 1) =>
        new("l1", "K", plan, interval, seats, status, DateTimeOffset.UnixEpoch, role, usable, subscription, [], 3,
            Prepaid: prepaid);

    [Fact]
    public void PlanNamesAndEndLabels()
    {
        Assert.Equal("Free trial", Ui.PlanName(Licence(plan: "TRIAL")));
        Assert.Equal("Personal, monthly", Ui.PlanName(Licence()));
        Assert.Equal("Enterprise (5 people), yearly", Ui.PlanName(Licence(plan: "ENTERPRISE", interval: "YEARLY", seats: 5)));
        // Interval NONE is shown as granted instead of a billing period.
        Assert.Equal("Personal (granted)", Ui.PlanName(Licence(interval: "NONE")));

        // Expected end labels: unusable gives Ended, an active subscription Renews, a prepaid
        // one-time licence Paid until, and a cancelled one Ends.
        Assert.Equal("Ended", Ui.EndLabel(Licence(usable: false)));
        Assert.Equal("Renews", Ui.EndLabel(Licence()));
        Assert.Equal("Paid until", Ui.EndLabel(Licence(subscription: false, prepaid: true)));
        Assert.Equal("Ends", Ui.EndLabel(Licence(status: "CANCELLED")));
    }

    [Fact]
    public void PaymentAndWhoMayPayOnce()
    {
        Assert.Equal("Pay once (Mobile Money, card or bank)", Ui.Payment(Licence(subscription: false, prepaid: true)));
        Assert.Equal("Card, renews automatically", Ui.Payment(Licence()));
        // A cancelled subscription has no payment line, only an empty string.
        Assert.Equal("", Ui.Payment(Licence(status: "CANCELLED")));

        Assert.True(Ui.CanPayOnce(Licence(subscription: false, prepaid: true)));
        // Paying once is allowed for a prepaid licence or a cancelled one. It is refused for an
        // active subscription, a member, a trial, a granted licence or a suspended one.
        Assert.True(Ui.CanPayOnce(Licence(status: "CANCELLED")));
        Assert.False(Ui.CanPayOnce(Licence()));
        Assert.False(Ui.CanPayOnce(Licence(subscription: false, role: "MEMBER")));
        Assert.False(Ui.CanPayOnce(Licence(plan: "TRIAL", subscription: false)));
        Assert.False(Ui.CanPayOnce(Licence(interval: "NONE", subscription: false)));
        Assert.False(Ui.CanPayOnce(Licence(status: "SUSPENDED", subscription: false)));
    }

    [Fact]
    public void MoneyIsInMinorUnits()
    {
        // Amounts are in minor units: 129900 shows as 1,299 with zero cents dropped, and 1950 as
        // 19.5. MONTHLY adds "/ month", while ONCE adds no suffix.
        Assert.Equal("USD 1,299 / month", Ui.Money(new Price("USD", 129900), "MONTHLY"));
        Assert.Equal("GHS 19.5", Ui.Money(new Price("GHS", 1950), "ONCE"));
        // A null price shows an en dash.
        Assert.Equal("–", Ui.Money(null!, "MONTHLY"));
        Assert.Equal("year", Ui.Period("YEARLY"));
    }
}
