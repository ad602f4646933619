namespace Sitecore.Support.Modules.Staging
{
  using Sitecore.Configuration;
  using Sitecore.Data;
  using Sitecore.Data.Engines;
  using Sitecore.Data.Engines.DataCommands;
  using Sitecore.Data.Events;
  using Sitecore.Data.Items;
  using Sitecore.Diagnostics;
  using Sitecore.Events.Hooks;
  using Sitecore.Modules.Staging;
  using Sitecore.SecurityModel;
  using Sitecore.Sites;
  using System.Web.Hosting;
  using Log = Sitecore.Modules.Staging.Log;
  using LogType = Sitecore.Modules.Staging.LogType;

  public class InitializeEngines : IHook
  {
    #region Private methods
    /// <summary>
    /// Handles the ConfigChanged event of the ConfigWatcher control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="ConfigChangedEventArgs"/> instance containing the event data.</param>
    private void ConfigWatcher_ConfigChanged(object sender, ConfigChangedEventArgs e)
    {
      Log.Add(LogType.Info, "Shutting down the application due to configuration change", new object[0]);
      // The handlers below are bound only once, during Initialize, so a restart is what makes a
      // changed staging setup take effect.
      HostingEnvironment.InitiateShutdown();
    }

    /// <summary>
    /// Handles the CreatedItem event of the DataEngine control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="ExecutedEventArgs{T}"/> instance containing the event data.</param>
    private void DataEngineCreatedItem(object sender, ExecutedEventArgs<CreateItemCommand> e)
    {
      // The entry is keyed by the parent, e.g. parent ID X gives "#X".
      var entry = new HistoryEntry(HistoryCategory.Item, HistoryAction.Created, e.Command.Result, e.Command.Destination.ID, "#" + e.Command.Destination.ID);
      // Template parts and standard values items get the key "#*" instead of one tied to their
      // parent.
      if (e.Command.Result.Database.Engines.TemplateEngine.IsTemplatePart(e.Command.Result) || IsStandardValue(e.Command.Result))
      {
        entry = new HistoryEntry(HistoryCategory.Item, HistoryAction.Created, e.Command.Result, e.Command.Destination.ID, "#*");
      }

      // The entry goes to the history of the database the item was created in, the one whose
      // engine raised the event.
      e.Command.Destination.Database.Engines.HistoryEngine.Storage.AddEntry(entry);
    }

    /// <summary>
    /// Handles the DeletedItem event of the DataEngine control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="ExecutedEventArgs{T}"/> instance containing the event data.</param>
    private void DataEngineDeletedItem(object sender, ExecutedEventArgs<DeleteItemCommand> e)
    {
      var entry = new HistoryEntry(HistoryCategory.Item, HistoryAction.Deleted, e.Command.Item, e.Command.ParentId, "#" + e.Command.ParentId);
      if (e.Command.Item.Database.Engines.TemplateEngine.IsTemplatePart(e.Command.Item) || IsStandardValue(e.Command.Item))
      {
        entry = new HistoryEntry(HistoryCategory.Item, HistoryAction.Deleted, e.Command.Item, e.Command.ParentId, "#*");
      }

      e.Command.Item.Database.Engines.HistoryEngine.Storage.AddEntry(entry);
    }

    /// <summary>
    /// Handles the MovedItem event of the DataEngine control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="ExecutedEventArgs{T}"/> instance containing the event data.</param>
    private void DataEngineMovedItem(object sender, ExecutedEventArgs<MoveItemCommand> e)
    {
      // Key holds both parents, e.g. old parent A and new parent B give "#A#B".
      var id = "#" + e.Command.OldParentId + "#" + e.Command.Destination.ID;
      var entry = new HistoryEntry(HistoryCategory.Item, HistoryAction.Moved, e.Command.Item, e.Command.OldParentId, id);
      if (e.Command.Item.Database.Engines.TemplateEngine.IsTemplatePart(e.Command.Item) || IsStandardValue(e.Command.Item))
      {
        entry = new HistoryEntry(HistoryCategory.Item, HistoryAction.Moved, e.Command.Item, e.Command.OldParentId, "#*");
      }

      e.Command.Item.Database.Engines.HistoryEngine.Storage.AddEntry(entry);
    }

    /// <summary>
    /// Handles the SavedItem event of the DataEngine control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="ExecutedEventArgs{T}"/> instance containing the event data.</param>
    private void DataEngineSavedItem(object sender, ExecutedEventArgs<SaveItemCommand> e)
    {
      // A plain item save is never recorded; only saves of template parts or standard values items
      // make an entry.
      if (e.Command.Item.Database.Engines.TemplateEngine.IsTemplatePart(e.Command.Item) || IsStandardValue(e.Command.Item))
      {
        var entry = new HistoryEntry(HistoryCategory.Item, HistoryAction.Saved, e.Command.Item, e.Command.Item.ParentID, "#*");
        e.Command.Item.Database.Engines.HistoryEngine.Storage.AddEntry(entry);
      }
    }

    #endregion

    #region IHook Members

    /// <summary>
    /// Initializes this instance.
    /// </summary>
    public void Initialize()
    {
      // Subscribed before the checks below, so a configuration change restarts the application
      // even when no server gets hooked.
      ConfigWatcher.ConfigChanged += ConfigWatcher_ConfigChanged;

      // Reads the staging items regardless of the current user's rights.
      using (new SecurityDisabler())
      {
        // Staging servers are read from the shell site's content database; any missing step logs a
        // warning and leaves all target databases unhooked.
        var site = Factory.GetSite("shell");
        if (site == null)
        {
          Log.Add(LogType.Warning, "Couldn't get shell site.", new object[0]);
          return;
        }

        var sourceDatabase = site.ContentDatabase;
        if (sourceDatabase == null)
        {
          Log.Add(LogType.Warning, "Couldn't get source database.", new object[0]);
          return;
        }

        var stagingNode = sourceDatabase.Items["/sitecore/system/staging"];
        if (stagingNode == null)
        {
          Log.Add(LogType.Warning, "Could not find /sitecore/system/staging", new object[0]);
          return;
        }

        if (!stagingNode.HasChildren)
        {
          Log.Add(LogType.Warning, "Staging node has no children", new object[0]);
          return;
        }

        foreach (Item item in stagingNode.Children)
        {
          // Children of other templates are skipped; the template name match ignores case.
          if (string.Compare(item.TemplateName, "StagingServer", true) == 0)
          {
            var staging = new StagingServer(item);

            var targetDatabase = Factory.GetDatabase(staging.PublishTarget);
            if (targetDatabase == null)
            {
              Log.Add(LogType.Warning, "Couldn't get target database.", new object[0]);
              // One bad publish target only skips that server; the others are still hooked.
              continue;
            }

            Log.Add(LogType.Info, "DataEngine initialized for '{0}'", new object[] { staging.PublishTarget });
            // Nothing here stops two servers with the same publish target from adding the handlers
            // twice, which would record each change twice.
            targetDatabase.Engines.DataEngine.MovedItem += DataEngineMovedItem;
            targetDatabase.Engines.DataEngine.DeletedItem += DataEngineDeletedItem;
            targetDatabase.Engines.DataEngine.CreatedItem += DataEngineCreatedItem;
            targetDatabase.Engines.DataEngine.SavedItem += DataEngineSavedItem;
          }
        }
      }
    }

    #endregion

    #region Private Helper Methods

    /// <summary>
    /// Compares the item name only, ignoring case, so any item named "__Standard Values" counts.
    /// </summary>
    private static bool IsStandardValue(Item item)
    {
      return string.Compare(item.Name, "__Standard Values", true) == 0;
    }

    #endregion
  }
}
