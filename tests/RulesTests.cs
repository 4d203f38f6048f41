/*
 * Tests the rules beneath the UI tests: product states from the schedule, the offline cache kept
 * on the device, a throwing network callback, and permissions derived from ownership and shares.
 * The schedule test builds its tasks in memory. The cache and permission tests configure the
 * player and load AppData before using AppData.current.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/** The rules the jobs rest on: the 4D product states, the offline cache kept on the device, the permissions. */
public class RulesTests : AppTest
{
    [Fact]
    public void ScheduleGivesTheStateOfAProductAtADate()
    {
        AppSchedule schedule = new AppSchedule();
        schedule.Tasks.Add(new AppTask { ID = "T1", Start = new DateTime(2026, 3, 2, 8, 0, 0), End = new DateTime(2026, 3, 6, 17, 0, 0), Products = new List<int> { 1, 2 } });
        schedule.Tasks.Add(new AppTask { ID = "T2", Start = new DateTime(2026, 3, 9), End = new DateTime(2026, 3, 13), Products = new List<int> { 2 } });
        // Called once all tasks are added and before any query.
        schedule.ReloadCache();

        // Product 3 is in no task and is Visible at any date; a task's products are Hidden before
        // its start and InProgress through its last day.
        Assert.Equal(SimulationStatus.Visible, schedule.GetProductStatus(3, new DateTime(2026, 1, 1)));
        Assert.Equal(SimulationStatus.Hidden, schedule.GetProductStatus(1, new DateTime(2026, 3, 1)));
        Assert.Equal(SimulationStatus.InProgress, schedule.GetProductStatus(1, new DateTime(2026, 3, 6)));
        Assert.Equal(SimulationStatus.Visible, schedule.GetProductStatus(1, new DateTime(2026, 3, 7)));
        // Product 2 stays Hidden between its two tasks and becomes Visible only after the later
        // one ends.
        Assert.Equal(SimulationStatus.Hidden, schedule.GetProductStatus(2, new DateTime(2026, 3, 7)));
        Assert.Equal(SimulationStatus.Visible, schedule.GetProductStatus(2, new DateTime(2026, 3, 14)));
        // The first and last dates come back as days without their times of day.
        Assert.Equal(new DateTime(2026, 3, 2), schedule.GetFirstDate());
        Assert.Equal(new DateTime(2026, 3, 13), schedule.GetLastDate());
        // On the second task's start day, only that task is active.
        Assert.Equal(new[] { "T2" }, schedule.GetActiveTasks(new DateTime(2026, 3, 9)).ConvertAll(t => t.ID));
    }

    [Fact]
    public void OfflineCacheSurvivesSaveAndLoad()
    {
        Player.Configure(Root);
        AppData.Load();
        AppData.current.User = new AppUser { EMail = "anna@example.com" };
        // The cache starts empty, and the additions below reach the saved data through repeated
        // GetOfflineCache calls.
        Assert.False(AppData.GetOfflineCache("p1").HasContent());
        AppData.GetOfflineCache("p1").Topics.Add(new Topic { ID = "t1", Name = "Crack", PosX = 1.5 });
        AppData.GetOfflineCache("p1").Reports.Add(new AppReport { CreatedBy = "anna@example.com" });
        AppData.current.Save();

        // After reloading, the topic, the report, the user and exactly one cache for the one
        // project remain.
        AppData.Load();
        AppOfflineCache cache = AppData.GetOfflineCache("p1");
        Assert.True(cache.HasContent());
        Assert.Equal("Crack", cache.Topics[0].Name);
        // PosX becomes the x value of the marker position.
        Assert.Equal(1.5, cache.Topics[0].GetMarkerPos().x);
        Assert.Single(cache.Reports);
        Assert.Single(AppData.current.OfflineCaches);
        Assert.Equal("anna@example.com", AppData.current.User.EMail);
    }

    [Fact]
    public void ANetworkCallbackThatThrowsRunsOnce()
    {
        StartApp();
        int calls = 0;
        // The error callback throws; one frame after its first run, the count shows it ran only
        // once.
        NetworkScript.current.SendRequest<AppUser>("Login", new AppUser(), null, error => { calls++; throw new InvalidOperationException(error); });
        Until(() => calls > 0);
        Player.Frame();
        Assert.Equal(1, calls);
    }

    [Fact]
    public void PermissionsOfOwnerSharedUserAndStranger()
    {
        Player.Configure(Root);
        AppData.Load();
        AppProject project = new AppProject { ID = "p1", OwnerEMail = "Anna@Example.com" };
        project.Shares.Add(new AppProjectShare { EMail = "ben@example.com", PhotosPermission = Permission.Read, UserRole = Role.Contractor });

        AppData.current.User = new AppUser { EMail = "Anna@Example.com" };
        // The owner gets write access to settings and BCF and the owner role without any share.
        AppProjectShare owner = AppData.GetProjectPermissions(project);
        Assert.Equal(Permission.Write, owner.SettingsPermission);
        Assert.Equal(Permission.Write, owner.BcfPermission);
        Assert.Equal(Role.OwnerOrSupervision, owner.UserRole);

        AppData.current.User = new AppUser { EMail = "ben@example.com" };
        AppProjectShare shared = AppData.GetProjectPermissions(project);
        Assert.Equal(Permission.Read, shared.PhotosPermission);
        // Permissions the share leaves unset come back as None.
        Assert.Equal(Permission.None, shared.ModelPermission);
        Assert.Equal(Role.Contractor, shared.UserRole);

        AppData.current.User = new AppUser { EMail = "eve@example.com" };
        // An account that is neither owner nor shared gets None.
        AppProjectShare stranger = AppData.GetProjectPermissions(project);
        Assert.Equal(Permission.None, stranger.PhotosPermission);
        Assert.Equal(Permission.None, stranger.ReportsPermission);
    }
}
