/*
 * Tests InstallIdentity on a data directory of the test's own: the ID lasts across instances, and
 * a corrupt install.json is replaced.
 */
using Zenlenex.Updates;

namespace Zenlenex.Tests;

public sealed class InstallIdentityTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void TwoInstancesOnOneFolderGiveTheSameValidId()
    {
        var id = new InstallIdentity(_dir).InstallId;

        Assert.True(InstallIdentity.IsValid(id));
        Assert.Equal(id, new InstallIdentity(_dir).InstallId);
    }

    [Fact]
    public void CorruptFileIsReplacedByAFreshValidId()
    {
        File.WriteAllText(Path.Combine(_dir, "install.json"), "{ not json");

        var id = new InstallIdentity(_dir).InstallId;

        Assert.True(InstallIdentity.IsValid(id));
        Assert.Equal(id, new InstallIdentity(_dir).InstallId);
    }
}
