// Does the CMS host's part: sets up the stand-in host, starts the registered hooks, changes items in
// web and then the configuration. The site runs in an AppDomain of its own, as a web application does.
using System;
using System.Threading;
using System.Xml;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Events.Hooks;
using Sitecore.Sites;

public class Program : MarshalByRefObject
{
  public static void Main()
  {
    // The site domain copies the current setup information, so it loads the same assemblies from
    // the same base directory.
    var site = AppDomain.CreateDomain("site", null, AppDomain.CurrentDomain.SetupInformation);
    ((Program)site.CreateInstanceAndUnwrap(typeof(Program).Assembly.FullName, "Program")).Run();
    // Polls at most 50 times with 100 ms between tries, about five seconds. GetData on an unloaded
    // domain throws AppDomainUnloadedException, and that is how unloading is noticed.
    for (var i = 0; i < 50; i++, Thread.Sleep(100))
    {
      try
      {
        site.GetData("site");
      }
      catch (AppDomainUnloadedException)
      {
        Console.WriteLine("The site was unloaded.");
        return;
      }
    }

    Console.WriteLine("The site is still loaded.");
  }

  public void Run()
  {
    var master = new Database();
    var web = new Database();
    Factory.Databases["master"] = master;
    Factory.Databases["web"] = web;
    Factory.Sites["shell"] = new SiteContext { ContentDatabase = master };
    var data = master.Engines.DataEngine;
    // Builds /sitecore/system/staging in master, the content database of the shell site. It holds
    // one server aimed at a registered database and one aimed at a name that is not registered.
    var staging = data.CreateItem("staging", "Folder", data.CreateItem("system", "Folder", master.Root));
    data.CreateItem("Web", "StagingServer", staging)["Publish Target"] = "web";
    data.CreateItem("Missing", "StagingServer", staging)["Publish Target"] = "missing";

    var config = new XmlDocument();
    // Type.GetType with throwOnError set to true throws when a hook's type name can't be resolved,
    // rather than returning null.
    config.Load(AppDomain.CurrentDomain.BaseDirectory + "App_Config/Include/Staging.config");
    foreach (XmlElement hook in config.SelectNodes("//hooks/hook"))
    {
      ((IHook)Activator.CreateInstance(Type.GetType(hook.GetAttribute("type"), true))).Initialize();
    }

    var engine = web.Engines.DataEngine;
    var folder = engine.CreateItem("Folder", "Folder", web.Root);
    var page = engine.CreateItem("Page", "Page", web.Root);
    var field = engine.CreateItem("Title", "Template field", web.Root);
    var values = engine.CreateItem("__Standard Values", "Page", web.Root);
    engine.SaveItem(page);
    engine.SaveItem(values);
    engine.MoveItem(page, folder);
    engine.MoveItem(field, folder);
    engine.DeleteItem(page);
    engine.DeleteItem(values);
    // Prints whatever the hooks recorded in web's history for the item changes above.
    foreach (var entry in web.Engines.HistoryEngine.Storage)
    {
      Console.WriteLine("{0} {1} {2}", entry.Action, entry.Item.Name, entry.Key);
    }

    // Raised last, after the history is printed; Main then waits to see whether this unloads the
    // site domain.
    ConfigWatcher.RaiseConfigChanged();
  }
}
