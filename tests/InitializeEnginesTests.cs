/*
 * Tests the staging hook InitializeEngines against the in-memory host. Each test registers master
 * and web, runs Initialize, changes items and compares the history entries as action plus key. In
 * the expected keys, '#' is followed by a parent id, or the key is '#*' for template parts and
 * standard values. The last test runs the hook in a separate AppDomain and expects a configuration
 * change to unload it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Engines;
using Sitecore.Data.Items;
using Sitecore.Sites;
using Sitecore.Support.Modules.Staging;
using Xunit;

public class InitializeEnginesTests
{
  private readonly StringWriter log = new StringWriter();
  private readonly Database master = new Database();
  private readonly Database web = new Database();
  private readonly Item staging;

  public InitializeEnginesTests()
  {
    // Console is process-wide, so redirecting it lets each test read the warnings the stub log
    // prints. xUnit builds a new instance for each test, so each test gets its own writer.
    Console.SetOut(log);
    // Factory's dictionaries are static and would otherwise keep databases and sites from earlier
    // tests.
    Factory.Sites.Clear();
    Factory.Databases.Clear();
    Factory.Databases["master"] = master;
    Factory.Databases["web"] = web;
    Factory.Sites["shell"] = new SiteContext { ContentDatabase = master };
    var data = master.Engines.DataEngine;
    staging = data.CreateItem("staging", "Folder", data.CreateItem("system", "Folder", master.Root));
  }

  private HistoryStorage History => web.Engines.HistoryEngine.Storage;

  private void Server(string template, string target) => master.Engines.DataEngine.CreateItem(template, template, staging)["Publish Target"] = target;

  private string[] Entries() => History.Select(entry => entry.Action + " " + entry.Key).ToArray();

  private DataEngine Start(out Item page, out Item part, out Item values)
  {
    Server("StagingServer", "web");
    new InitializeEngines().Initialize();
    var engine = web.Engines.DataEngine;
    page = engine.CreateItem("Page", "Page", web.Root);
    part = engine.CreateItem("Title", "Template field", page);
    // Its template is Page, so only its name, written in capitals here, can make the hook key it
    // as standard values.
    values = engine.CreateItem("__STANDARD VALUES", "Page", page);
    return engine;
  }

  [Fact]
  public void HooksThePublishTargetOfEachStagingServer()
  {
    // Web gets exactly one entry, so the lower-case template still counts as a staging server. The
    // Folder item is skipped, leaving other empty, and the missing target only logs a warning.
    var other = Factory.Databases["other"] = new Database();
    Server("StagingServer", "missing");
    Server("stagingserver", "web");
    Server("Folder", "other");
    new InitializeEngines().Initialize();
    web.Engines.DataEngine.CreateItem("Page", "Page", web.Root);
    other.Engines.DataEngine.CreateItem("Page", "Page", other.Root);
    Assert.Single(History);
    Assert.Empty(other.Engines.HistoryEngine.Storage);
    Assert.Contains("Warning: Couldn't get target database.", log.ToString());
  }

  [Theory]
  [InlineData(0, "Couldn't get shell site.")]
  [InlineData(1, "Couldn't get source database.")]
  [InlineData(2, "Could not find")]
  [InlineData(3, "Staging node has no children")]
  public void AMissingStepLogsItsWarningAndHooksNothing(int step, string warning)
  {
    // Each case breaks one lookup in turn: the shell site, its content database, then the staging
    // node. Case 3 leaves the node in place but adds no server under it.
    switch (step)
    {
      case 0: Factory.Sites.Clear(); break;
      case 1: Factory.Sites["shell"].ContentDatabase = null; break;
      case 2: master.Engines.DataEngine.DeleteItem(staging); break;
    }

    // In step 2 the server is added under the detached staging item, which the path lookup from
    // the root can no longer reach.
    if (step < 3)
    {
      Server("StagingServer", "web");
    }

    new InitializeEngines().Initialize();
    web.Engines.DataEngine.CreateItem("Page", "Page", web.Root);
    Assert.Empty(History);
    Assert.Contains("Warning: " + warning, log.ToString());
  }

  [Fact]
  public void CreatedItemsAreKeyedByTheirParent()
  {
    Start(out _, out _, out _);
    // Page sits under the root, so its key is the root's id. The field and the standard values
    // under page get '#*' instead of page's id.
    Assert.Equal(new[] { "Created #" + web.Root.ID, "Created #*", "Created #*" }, Entries());
  }

  [Fact]
  public void DeletedItemsAreKeyedByTheirOldParent()
  {
    var engine = Start(out var page, out var part, out var values);
    History.Clear();
    engine.DeleteItem(part);
    engine.DeleteItem(values);
    engine.DeleteItem(page);
    // Page is deleted after its children, and its key is still the root it was removed from.
    Assert.Equal(new[] { "Deleted #*", "Deleted #*", "Deleted #" + web.Root.ID }, Entries());
  }

  [Fact]
  public void MovedItemsAreKeyedByBothParents()
  {
    var engine = Start(out var page, out var part, out _);
    var folder = engine.CreateItem("Folder", "Folder", web.Root);
    History.Clear();
    engine.MoveItem(page, folder);
    engine.MoveItem(part, folder);
    // Page's key joins its old and its new parent ids, while the moved template field is keyed
    // only as '#*'.
    Assert.Equal(new[] { "Moved #" + web.Root.ID + "#" + folder.ID, "Moved #*" }, Entries());
  }

  [Fact]
  public void OnlyTemplatePartsAndStandardValuesAreSaved()
  {
    var engine = Start(out var page, out var part, out var values);
    History.Clear();
    engine.SaveItem(page);
    engine.SaveItem(part);
    engine.SaveItem(values);
    // Saving page adds no entry; only the field and the standard values are recorded.
    Assert.Equal(new[] { "Saved #*", "Saved #*" }, Entries());
  }

  [Fact]
  public void AConfigurationChangeUnloadsTheSite()
  {
    // The hook and the configuration change run in a domain of their own, so the unload the test
    // expects hits only that domain.
    var domain = AppDomain.CreateDomain("site", null, AppDomain.CurrentDomain.SetupInformation);
    ((Site)domain.CreateInstanceAndUnwrap(typeof(Site).Assembly.FullName, "Site")).Start();
    Assert.Throws<AppDomainUnloadedException>(() =>
    {
      // Allows about five seconds for the unload; if GetData never throws, Assert.Throws fails.
      for (var i = 0; i < 50; i++, Thread.Sleep(100))
      {
        domain.GetData("site");
      }
    });
  }
}

public class Site : MarshalByRefObject
{
  /// <summary>
  /// Called through a proxy, so it runs in the site domain, and the hook is initialised there
  /// before the configuration change is raised.
  /// </summary>
  public void Start()
  {
    new InitializeEngines().Initialize();
    ConfigWatcher.RaiseConfigChanged();
  }
}
