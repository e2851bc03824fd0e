/*
 * These tests cover FeelRepo's stored ride ratings and StravaClient's token and callback checks.
 */
namespace FtpBuilder.Tests;

public class FeelAndStravaTests
{
    [Fact]
    public void ARatingIsTrimmedDescribedAndKeptOnDisk()
    {
        var dir = Repo.TempDir();
        var feels = new FeelRepo(dir);
        feels.Set("ride-1", 7, "  Knee hurt a bit  ");
        // An effort rating of 11 is not kept as a rating, but the entry is still stored.
        feels.Set("ride-2", 11, "Odd");

        var reloaded = new FeelRepo(dir);
        Assert.Equal((7, "Knee hurt a bit"), (reloaded.Of("ride-1")!.Rpe, reloaded.Of("ride-1")!.Note));
        Assert.Null(reloaded.Of("ride-2")!.Rpe);
        Assert.Null(reloaded.Of("unrated"));
        Assert.Equal("7/10 – Very hard", FeelRepo.Describe(7));
    }

    [Fact]
    public void AClearedRatingStaysAsATombstoneAndTheLaterEditWins()
    {
        var dir = Repo.TempDir();
        var feels = new FeelRepo(dir);
        feels.Set("y", 5, "");
        // A null rating with a blank note clears the entry. It is kept on disk with its edit time,
        // while Of returns null.
        feels.Set("y", null, "  ");
        Assert.Null(feels.Of("y"));
        var cleared = new FeelRepo(dir).All["y"];
        Assert.True(cleared.IsEmpty && cleared.Updated > 0);

        // The same edit time or an older one loses; a newer one is taken with its own time.
        Assert.False(feels.Apply("y", new Feel(8, "", cleared.Updated)));
        Assert.True(feels.Apply("y", new Feel(8, "Newer", cleared.Updated + 1)));
        Assert.False(feels.Apply("y", new Feel(3, "Older", cleared.Updated)));
        Assert.Equal(new Feel(8, "Newer", cleared.Updated + 1), new FeelRepo(dir).Of("y"));

        feels.Clear();
        Assert.Empty(new FeelRepo(dir).All);
    }

    [Fact]
    public void OnlyARefusalDropsTheOldTokenAndOnlyAMatchingAnswerIsAccepted()
    {
        Exception Status(int status) => new InvalidOperationException("x") { Data = { ["status"] = status } };
        // Only statuses 409 and 400 count as a refusal; any other status, or no status at all,
        // keeps the token.
        Assert.True(StravaClient.OldTokenRefused(Status(409)) && StravaClient.OldTokenRefused(Status(400)));
        Assert.False(StravaClient.OldTokenRefused(Status(404)) || StravaClient.OldTokenRefused(Status(503))
            || StravaClient.OldTokenRefused(new InvalidOperationException()));

        // The callback is accepted only when both pairs match.
        Assert.True(StravaClient.AcceptCallback(3, 3, "state", "state"));
        Assert.False(StravaClient.AcceptCallback(3, 4, "state", "state"));
        Assert.False(StravaClient.AcceptCallback(3, 3, "state", "other"));
    }
}
