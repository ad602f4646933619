// Stand-in for the CMS host and its staging module: a plain in-memory model of the parts the hook
// calls, not the host itself.
using System;
using System.Collections.Generic;
using Sitecore.Data;
using Sitecore.Data.Engines;
using Sitecore.Data.Engines.DataCommands;
using Sitecore.Data.Events;
using Sitecore.Data.Items;
using Sitecore.Sites;

namespace Sitecore.Configuration
{
  public static class Factory
  {
    public static readonly Dictionary<string, SiteContext> Sites = new Dictionary<string, SiteContext>();
    public static readonly Dictionary<string, Database> Databases = new Dictionary<string, Database>();

    public static SiteContext GetSite(string name) => Sites.TryGetValue(name, out var site) ? site : null;

    /// <summary>
    /// An unknown name gives null in this stub, whereas Sitecore's one-argument Factory.GetDatabase
    /// throws for a database that is not configured.
    /// </summary>
    public static Database GetDatabase(string name) => Databases.TryGetValue(name, out var database) ? database : null;
  }

  public class ConfigChangedEventArgs : EventArgs { }

  public static class ConfigWatcher
  {
    public static event EventHandler<ConfigChangedEventArgs> ConfigChanged;

    public static void RaiseConfigChanged() => ConfigChanged?.Invoke(null, new ConfigChangedEventArgs());
  }
}

namespace Sitecore.Sites
{
  public class SiteContext
  {
    public Database ContentDatabase { get; set; }
  }
}

namespace Sitecore.Data
{
  public class Database
  {
    public Database()
    {
      Root = new Item("sitecore", null, this, null);
    }

    public Item Root { get; }
    public DatabaseEngines Engines { get; } = new DatabaseEngines();
    public Database Items => this;

    /// <summary>
    /// Names are matched case-sensitively here, the root's included, whereas Sitecore resolves item
    /// paths without regard to case.
    /// </summary>
    public Item this[string path]
    {
      get
      {
        var names = path.Trim('/').Split('/');
        var item = names[0] == Root.Name ? Root : null;
        for (var i = 1; i < names.Length && item != null; i++)
        {
          item = item.Children.Find(child => child.Name == names[i]);
        }

        return item;
      }
    }
  }
}

namespace Sitecore.Data.Items
{
  public class Item
  {
    private readonly Dictionary<string, string> fields = new Dictionary<string, string>();

    public Item(string name, string templateName, Database database, Item parent)
    {
      Name = name;
      TemplateName = templateName;
      Database = database;
      Parent = parent;
      parent?.Children.Add(this);
    }

    public Guid ID { get; } = Guid.NewGuid();
    public string Name { get; }
    public string TemplateName { get; }
    public Database Database { get; }
    public Item Parent { get; set; }
    public Guid ParentID => Parent.ID;
    public List<Item> Children { get; } = new List<Item>();
    public bool HasChildren => Children.Count > 0;

    public string this[string field]
    {
      get => fields.TryGetValue(field, out var value) ? value : string.Empty;
      set => fields[field] = value;
    }
  }
}

namespace Sitecore.Data.Events
{
  public class ExecutedEventArgs<T> : EventArgs
  {
    public ExecutedEventArgs(T command)
    {
      Command = command;
    }

    public T Command { get; }
  }
}

namespace Sitecore.Data.Engines.DataCommands
{
  public class CreateItemCommand
  {
    public Item Destination { get; set; }
    public Item Result { get; set; }
  }

  public class DeleteItemCommand
  {
    public Item Item { get; set; }
    public Guid ParentId { get; set; }
  }

  public class MoveItemCommand
  {
    public Item Item { get; set; }
    public Guid OldParentId { get; set; }
    public Item Destination { get; set; }
  }

  public class SaveItemCommand
  {
    public Item Item { get; set; }
  }
}

namespace Sitecore.Data.Engines
{
  public class DatabaseEngines
  {
    public DataEngine DataEngine { get; } = new DataEngine();
    public HistoryEngine HistoryEngine { get; } = new HistoryEngine();
    public TemplateEngine TemplateEngine { get; } = new TemplateEngine();
  }

  public class DataEngine
  {
    public event EventHandler<ExecutedEventArgs<CreateItemCommand>> CreatedItem;
    public event EventHandler<ExecutedEventArgs<DeleteItemCommand>> DeletedItem;
    public event EventHandler<ExecutedEventArgs<MoveItemCommand>> MovedItem;
    public event EventHandler<ExecutedEventArgs<SaveItemCommand>> SavedItem;

    public Item CreateItem(string name, string templateName, Item destination)
    {
      var item = new Item(name, templateName, destination.Database, destination);
      Raise(CreatedItem, new CreateItemCommand { Destination = destination, Result = item });
      return item;
    }

    public void DeleteItem(Item item)
    {
      item.Parent.Children.Remove(item);
      Raise(DeletedItem, new DeleteItemCommand { Item = item, ParentId = item.ParentID });
    }

    public void MoveItem(Item item, Item destination)
    {
      var command = new MoveItemCommand { Item = item, OldParentId = item.ParentID, Destination = destination };
      item.Parent.Children.Remove(item);
      destination.Children.Add(item);
      item.Parent = destination;
      Raise(MovedItem, command);
    }

    public void SaveItem(Item item) => Raise(SavedItem, new SaveItemCommand { Item = item });

    private void Raise<T>(EventHandler<ExecutedEventArgs<T>> handler, T command) => handler?.Invoke(this, new ExecutedEventArgs<T>(command));
  }

  public class HistoryEngine
  {
    public HistoryStorage Storage { get; } = new HistoryStorage();
  }

  public class HistoryStorage : List<HistoryEntry>
  {
    /// <summary>
    /// Entries are kept only in an in-memory list here, whereas Sitecore's history storage persists
    /// them in the database.
    /// </summary>
    public void AddEntry(HistoryEntry entry) => Add(entry);
  }

  public enum HistoryCategory { Item }

  public enum HistoryAction { Created, Deleted, Moved, Saved }

  public class HistoryEntry
  {
    public HistoryEntry(HistoryCategory category, HistoryAction action, Item item, Guid parentId, string key)
    {
      Action = action;
      Item = item;
      Key = key;
    }

    public HistoryAction Action { get; }
    public Item Item { get; }
    public string Key { get; }
  }

  public class TemplateEngine
  {
    public bool IsTemplatePart(Item item) => Array.IndexOf(new[] { "Template", "Template section", "Template field" }, item.TemplateName) >= 0;
  }
}

namespace Sitecore.Events.Hooks
{
  public interface IHook
  {
    void Initialize();
  }
}

namespace Sitecore.SecurityModel
{
  public class SecurityDisabler : IDisposable
  {
    /// <summary>
    /// Empty here; Sitecore's SecurityDisabler switches security checks off for its lifetime and
    /// restores the previous state on Dispose.
    /// </summary>
    public void Dispose() { }
  }
}

namespace Sitecore.Diagnostics
{
  public static class Log
  {
    public static void Write(string message) => Console.WriteLine(message);
  }
}

namespace Sitecore.Modules.Staging
{
  public enum LogType { Info, Warning }

  public static class Log
  {
    public static void Add(LogType type, string format, object[] parameters) => Diagnostics.Log.Write(type + ": " + string.Format(format, parameters));
  }

  public class StagingServer
  {
    public StagingServer(Item item)
    {
      PublishTarget = item["Publish Target"];
    }

    public string PublishTarget { get; }
  }
}
