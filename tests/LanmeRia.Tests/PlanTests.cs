using System.Text;
using LanmeRia.Core;

namespace LanmeRia.Tests;

public class PlanTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public void A_good_plan_posted_through_the_desk_raises_the_seats()
    {
        using var plans = new TestPlans();
        var seats = new StudioSeats();
        var desk = new PlanDesk(new PlanChecker(plans.Root), seats.SetPlan, () => Now, _ => { });

        Assert.Equal("""{"ok":true,"devices":2}""", desk.Post("phone-1", plans.Jws("app.lanmeria.duo.monthly", Now.AddDays(30))));
        Assert.Equal(2, seats.Update(["phone-1"], false, false, [], new HashSet<string>(), Now));
        Assert.Equal(["phone-1"], seats.CurrentSubscribers);

        desk.Post("phone-2", plans.Jws("app.lanmeria.studio.yearly", Now.AddDays(300)));
        Assert.Equal(StudioControl.MaxDevices, seats.Update(["phone-1", "phone-2"], false, false, [], new HashSet<string>(), Now));
    }

    [Fact]
    public void Plans_without_a_chain_to_the_root_a_good_signature_time_or_product_are_refused()
    {
        using var plans = new TestPlans();
        using var other = new TestPlans();
        var good = plans.Jws("app.lanmeria.duo.monthly", Now.AddDays(30));
        var parts = good.Split('.');
        var tampered = parts[0] + "." + TestPlans.Base64Url(Encoding.UTF8.GetBytes(
            $$"""{"productId":"app.lanmeria.studio.yearly","expiresDate":{{Now.AddDays(30).ToUnixTimeMilliseconds()}},"originalTransactionId":"2000000123"}""")) + "." + parts[2];

        Assert.NotNull(new PlanChecker(plans.Root).Verify(good, Now));
        Assert.Null(new PlanChecker(other.Root).Verify(good, Now));
        Assert.Null(new PlanChecker(plans.Root).Verify(tampered, Now));
        Assert.Null(new PlanChecker(plans.Root).Verify(plans.Jws("app.lanmeria.duo.monthly", Now.AddMinutes(-1)), Now));
        Assert.Null(new PlanChecker(plans.Root).Verify(plans.Jws("app.lanmeria.stickers", Now.AddDays(30)), Now));
        Assert.Null(new PlanChecker(plans.Root).Verify("not a jws", Now));
        Assert.Null(new PlanChecker(null).Verify(good, Now));
    }

    [Fact]
    public async Task Without_the_bundled_root_a_posted_plan_keeps_one_seat()
    {
        using var plans = new TestPlans();
        await using var host = await TestHost.StartAsync();
        var (token, _) = await host.PairAsync("phone-1");
        var reply = await host.SendAsync(HttpMethod.Post, host.Commands("/plan"), token,
            Encoding.ASCII.GetBytes(plans.Jws("app.lanmeria.duo.monthly", Now.AddDays(30))));
        Assert.Equal("""{"ok":false}""", reply.Body);
        host.Runtime.UpdateSeats();
        Assert.Equal(1, host.Runtime.Seats.Current);
    }
}
