using System;
using System.Runtime.InteropServices;
using System.Collections;

using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Table = Autodesk.AutoCAD.DatabaseServices.Table;

namespace Autodesk.AutoCAD.DataExtraction
{
  /// <summary>
  /// This class is used as base for file/database-level extraction data.
  /// It represents the database-level data kept by DataExctraction.
  /// This data is tied to the database , thus to the drawing file.
  /// It stores stuff such as:
  ///   - table monitor map
  ///   - file-level settings such as notification state
  /// </summary>	
  public class DxDocument : IEnabled, IDisposable
  {
    bool m_bEnabled = true;
    internal event DxNotifyEventHandler StatusChanged;

    Document m_doc;
    Hashtable m_tableMonitorMap = new Hashtable(); // map from table to table monitor
    int m_nPendingExtractions = 0;
    bool m_bNotified;
    bool m_bShowNotification = true;

    /// <summary>
    /// Constructor:
    /// It checks each table entity in the database.
    /// 1, create DxTableMonitor for each table
    /// 2, initially extract data of each monitor
    /// 3, attach the table watcher if any tables were found
    /// </summary>
    /// <param name="doc">The database (file) for which this new DxDatabase will get extraction data</param>
    internal DxDocument(Document doc) 
    {
      m_doc = doc;

      m_idleHandler = new IdleNotificationDelegate(onIdle);
      m_tableWatcherHandler = new BlockGraphDelegate(TableListModified);

      ObjectIdCollection ids = new ObjectIdCollection();
      // A positive return means the native enumeration succeeded; an empty result leaves the
      // watcher detached.
      if (acdxGetAcDbTableIds(m_doc.UnmanagedObject, ids.UnmanagedObject) > 0)
      {
        if (ids.Count == 0)
          return;
        int nDxTableCount = 0;
        foreach (ObjectId tableId in ids)
        {
          if (!Util.IsValidObjectId(tableId))
            continue;
          // Plain tables are skipped; only extraction tables with notification enabled are
          // monitored.
          if (!DxTableWrapper.IsDxTable(tableId))
            continue;
          DxTableWrapper dxt = DxTableWrapper.Create(tableId);
          if (dxt == null || !dxt.IsNotificationEnabled)
            continue;
          nDxTableCount++;

          // create a DxTableMonitor
          if (LookupTableMonitor(tableId) == null)
          {
            DxTableMonitor monitor = DxTableMonitor.Create(dxt, this);
            DebugUtil.Assert(monitor != null, "AcDx: Failed to create DxTableMonitor");
            DebugUtil.Assert(!m_tableMonitorMap.Contains(monitor), "AcDx Assert");
            // Keyed by the table's id so LookupTableMonitor and TableListModified can find a
            // monitor by ObjectId.
            m_tableMonitorMap.Add(monitor.Table, monitor);
            // Extract the data
            monitor.SourceEntityModified();
          }
        }
        // The watcher is attached only when at least one qualifying table exists, avoiding native
        // callbacks for drawings without any.
        if (nDxTableCount > 0)
          AttachTableWatcher(true);
      }
    }

    /// <summary>
    /// This tells whether the database level data is disabled
    /// </summary>
    public bool Enabled
    {
      get 
      {
        return m_bEnabled; 
      }
      set 
      {
        if (m_bEnabled != value)
        {
          m_bEnabled = value;
        }
        // we have to look up every time to verify the initial state of the drawing is right.
        AttachTableWatcher(m_bEnabled);
      }
    }

    /// <summary>
    /// Destructor - Dispose the table monitors and detach the notifications
    /// </summary>
    public void Dispose()
    {
      DebugUtil.Assert(m_nPendingExtractions == 0, String.Format("Warning: {0} extractions are pending", m_nPendingExtractions));

      Clear();
      // Detaches the table watcher; the monitors have already been cleared so no lookup is done.
      Enabled = false;

      // Can't release if timer is not detached, even if user disables it.
      DebugUtil.Assert(!m_bIdleHandlerAttached);
      // If the timer is still attached, the native side still holds the callback delegates.
      if (m_bIdleHandlerAttached == true)
        AttachTimer(false);
    }


    /// <summary>
    /// Get the CAD document object associated with this DxDocument
    /// </summary>
    public Document Document
    {
      get 
      {
        return m_doc;
      }
    }


    #region Properties 
    /// <summary>
    /// Number of extractions waiting to be processed.
    /// The idle timer is attached while there are pending extractions.
    /// </summary>
    internal int PendingExtractions
    {
      get
      {
        return m_nPendingExtractions;
      }

      set
      {
        // Negative counts are clamped to 0, so over-decrementing cannot leave the timer stuck on.
        int nValue = (value < 0) ? 0 : value;
        if ( m_nPendingExtractions == nValue )
          return;

        m_nPendingExtractions = nValue;

        // If there are pending extractions start idle monitor
        if (m_bIdleHandlerAttached != (m_nPendingExtractions > 0) )
        {
          AttachTimer(m_nPendingExtractions > 0);
        }
      }
    }


    /// <summary>
    /// Can be used to quickly determine whether there are any DxTables in this document
    /// </summary>
    public bool HasTables
    {
      get 
      {
        foreach ( DxTableMonitor tm in m_tableMonitorMap.Values )
        {
          if ( !tm.IsDeleted && tm.DxTable.IsNotificationEnabled)
            return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Tells whether this document was already notified 
    /// </summary>
    public bool WasNotified
    {
      get 
      {
        return m_bNotified; 
      }
      set 
      {
        m_bNotified = value;
      }
    }

    /// <summary>
    /// Currently used to turn XRef warning notification off / on
    /// </summary>
    public bool ShowNotification
    {
      get 
      {
        return m_bShowNotification; 
      }
      set
      {
        m_bShowNotification = value;
      }
    }

    /// <summary>
    /// Tells whether this DxDocument is monitoring its source entities
    /// </summary>
    public bool IsActive 
    {
      get 
      {
        return m_bTableWatcherAttached;
      }
    }

    /// <summary>
    /// Check whether there are any tables that are marked as dirty
    /// </summary>
    /// <returns>true if dirty, false otherwise</returns>
    public bool IsDirty()
    {
      return IsDirty(true);
    }

    /// <summary>
    /// Check whether there are any tables that are marked as dirty
    /// </summary>
    /// <param name="bIncludeAutoUpdate">If set to false then don't consider auto updated tables/blocks</param>
    /// <returns>true if dirty, false otherwise</returns>
    public bool IsDirty(bool bIncludeAutoUpdate)
    {
      return DirtyList(bIncludeAutoUpdate).Count > 0;
    }

    /// <summary>
    /// Get a list of tables currently being extracted
    /// </summary>
    /// <param name="bIncludeAutoUpdate">Whether to include tables that are auto-updated</param>
    /// <returns>List of dirty tables</returns>
    public ArrayList DirtyList(bool bIncludeAutoUpdate)
    {
      ArrayList dirtyList = new ArrayList();
      foreach ( DxTableMonitor tm in m_tableMonitorMap.Values )
      {
        if ( !tm.IsDirty || tm.IsDeleted )
          continue;

        if ( (!tm.Enabled) && (!tm.PartiallyEnabled) )
          continue;

        if ( !tm.DxTable.IsNotificationEnabled || !tm.DxTable.IsNotificationActive )
          continue;

        if ( bIncludeAutoUpdate || !tm.DxTable.AutoUpdate )
        {
          dirtyList.Add(tm);
        }
      }
      return dirtyList;
    }

    #endregion Properties

    /// <summary>
    /// Attach the graph watcher to monitor changes to local tables.
    /// </summary>
    /// <param name="bAttach">Whether to attach or detach.</param>
    /// <returns></returns>
    private bool AttachTableWatcher(bool bAttach)
    {
      // On attach the block records are looked up; a null result, meaning no tables, leaves the
      // watcher detached.
      return AttachTableWatcher(bAttach, (bAttach) ? LookupDxTableBlockRecordIds() : null);
    }

    /// <summary>
    /// Attach the graph watcher to monitor changes to local tables.
    /// </summary>
    /// <param name="bAttach">Whether to attach or detach.</param>
    /// <param name="dxTableIds">List of DxTable IDs</param>
    /// <returns></returns>
    private bool AttachTableWatcher(bool bAttach, ObjectIdCollection dxTableIds)
    {
      if (bAttach == m_bTableWatcherAttached)
      {
        return true;
      }

      try
      {
        if (bAttach)
        {
          if (dxTableIds != null && dxTableIds.Count > 0)
          {
            // The flag is set before the native call so a callback during attachment sees the
            // watcher as attached.
            m_bTableWatcherAttached = true;
            acdxBlockReferenceMonitorAttach(m_doc.UnmanagedObject, dxTableIds.UnmanagedObject, m_tableWatcherHandler);

            return true;
          }
        }
        else
        {
          if (m_bTableWatcherAttached)
          {
            m_bTableWatcherAttached = false;
            acdxBlockReferenceMonitorDetach(m_doc.UnmanagedObject, m_tableWatcherHandler);
          }

          return true;
        }
      }
      catch (Exception e)
      {
        DebugUtil.Assert(false, "AcDx Exception:\n" + e.Message + "\n", e.StackTrace);
      }

      return false;
    }

    /// <summary>
    /// Attaches timer notification mechanism
    /// </summary>
    /// <param name="bAttach"></param>
    /// <returns>true if successful, false otherwise</returns>
    public bool AttachTimer(bool bAttach)
    {
      m_bIdleHandlerAttached = bAttach;
      // The same native call both attaches and detaches, selected by the last argument; the
      // interval is 30000 ms.
      acdxDocTimerAttach(m_doc.UnmanagedObject, m_idleHandler, m_nTimerInterval, m_bIdleHandlerAttached);
      return true;
    }

    /// <summary>
    /// Add a DxTableMonitor to the document list for a specific DxTable
    /// </summary>
    /// <param name="tm">DxTableMonitor object</param>
    public void Add(DxTableMonitor tm)
    {
      if (m_tableMonitorMap.Contains(tm.Table))
        return;

      m_tableMonitorMap.Add(tm.Table, tm);
      // The watched record list is fixed at attach time, so the watcher is detached and reattached
      // to pick up the new table's block record.
      if (m_bTableWatcherAttached)
        AttachTableWatcher(false);

      AttachTableWatcher(true);
      if (StatusChanged != null)
        StatusChanged(this, new EventArgs());
    }

    /// <summary>
    /// Remove a table monitor from the DataExtraction document
    /// </summary>
    /// <param name="tm">DxTableMonitor object</param>
    public void Remove(DxTableMonitor tm)
    {
      if (!m_tableMonitorMap.Contains(tm.Table))
        return;
      m_tableMonitorMap.Remove(tm.Table);

      // Detach and reattach rebuild the watched list without the removed table; if no tables
      // remain, the watcher stays detached.
      if (m_bTableWatcherAttached)
        AttachTableWatcher(false);

      AttachTableWatcher(true);
      if (StatusChanged != null)
        StatusChanged(this, new EventArgs());
    }

    /// <summary>
    /// Lookup monitor based on the associated tableId
    /// </summary>
    /// <param name="tableId">The objectId of the DxTable</param>
    /// <returns>DxTableMonitor if there is one for the given DxTable in the local document, null otherwise</returns>
    public DxTableMonitor LookupTableMonitor(ObjectId tableId)
    {
      // Keys are ObjectIds, so a wrapper or monitor passed here would never match.
      if (!m_tableMonitorMap.Contains(tableId))
        return null;

      return m_tableMonitorMap[tableId] as DxTableMonitor;
    }

    /// <summary>
    /// Create a list of block table record IDs to be watched for the local table monitors.
    /// These are a union of the block table records of the erased tables in the main DB, and the
    /// block table records that contain references of monitored tables.
    /// </summary>
    /// <returns>ObjectIdList of table IDs.  Returns null if nothing was found (too expensive to iterate every time)</returns>
    private ObjectIdCollection LookupDxTableBlockRecordIds()
    {
      ObjectIdCollection ids = new ObjectIdCollection();

      Database mainDb = m_doc.Database;
      using (ReadOnlyTransaction trans = new ReadOnlyTransaction(mainDb))
      {
        // Get the erased DxTable block ref IDs in the Document database
        foreach (DxTableMonitor tm in m_tableMonitorMap.Values)
        {
          // Erased tables are still watched through their block record so an undo that restores
          // them is noticed.
          if (!tm.IsDeleted)
            continue;
          ObjectId tableBlockRefId = tm.DxTable.Table;
          if (tableBlockRefId.IsValid)
          {
            DebugUtil.Assert(tm.DxTable.Table.IsErased, "AcDx: Expected table ID to be erased");
            // The second argument opens the object even though it is erased.
            using (Table tableBlockRef = (Table) trans.GetObject(tm.DxTable.Table, true))
            {
              DebugUtil.Assert(tableBlockRef != null);
              if (tableBlockRef != null)
                ids.Add(tableBlockRef.BlockTableRecord);
            }
          }
        }

        // Get the block table records that contain table references
        try
        {
          ObjectIdCollection dxTableBlockRecordIds = new ObjectIdCollection();
          if (acdxGetBlockRecordIdsOfAcDbTables(m_doc.UnmanagedObject, dxTableBlockRecordIds.UnmanagedObject) > 0)
          {
            foreach (ObjectId dxTableBlockRecordId in dxTableBlockRecordIds)
            {
              using (BlockTableRecord btr = (BlockTableRecord) trans.GetObject(dxTableBlockRecordId))
              {
                if (btr == null)
                  continue;
                ObjectIdCollection insertedIds = btr.GetBlockReferenceIds(true, true);
                foreach (ObjectId insertedId in insertedIds)
                {
                  if (DxTableWrapper.IsDxTable(insertedId))
                  {
                    DxTableMonitor tm = LookupTableMonitor(insertedId);
                    if (tm != null)
                    {
                      DxTableWrapper dxt = tm.DxTable;
                      if (dxt == null)
                      {
                        DebugUtil.Assert(false, "AcDx: Failed to create DxTableWrapper");
                        continue;
                      }
                      if (dxt.IsNotificationEnabled)
                      {
                        ids.Add(dxTableBlockRecordId);
                        // One monitored table with notification enabled is enough to watch this
                        // record, so the rest of its references are not checked.
                        break;
                      }
                    }
                  }
                }
              }
            }
          }
          else
          {
            DebugUtil.Assert(false, "AcDx: Failed to get list of table block ref IDs from AcDxNotify");
          }
        }
        catch (Exception e)
        {
          DebugUtil.Assert(false, "AcDx Exception:\n" + e.Message + "\n", e.StackTrace);
        }
      }

      // Returning null for an empty set keeps callers from attaching a watcher with nothing to
      // watch.
      if (ids.Count > 0)
        return ids;

      return null;
    } // LookupDxTableBlockRecordIds

    /// <summary>
    /// Period processing
    /// </summary>
    protected void onIdle()
    {
      // The timer keeps firing until the count returns to 0; this skips work on ticks with nothing
      // pending.
      if (m_nPendingExtractions == 0) // nothing to do...
        return;

      try
      {
        // Process all tables that are not dirty, since the dirty ones need user intervention.
        DxTableMonitor.ExtractionStatus nExtractionStatus;
        foreach ( DxTableMonitor mon in m_tableMonitorMap.Values )
        {
          // Dirty tables are left for the user to resolve; extracting them here would discard that
          // state.
          if (mon.IsDeleted || mon.IsDirty )
            continue;

          nExtractionStatus = mon.ExtractData();  
          switch (nExtractionStatus)
          {
            case DxTableMonitor.ExtractionStatus.esNone:
              continue;
            case DxTableMonitor.ExtractionStatus.esFinished:
              continue;
            case DxTableMonitor.ExtractionStatus.esError:
              continue; // Still pending: retried on the next tick.
            case DxTableMonitor.ExtractionStatus.esInterrupted:
              // Returning skips the dirty check and the notification; the remaining monitors are
              // retried on the next tick.
              return; // Somebody wants to show a dialog box. Leave the monitors until the user closes it. 
            default:
              // Should never be here
              DebugUtil.Assert(false, "Unexpected return value from DxTableMonitor.ExtractData()");
              break;
          } //switch
        } // foreach

        // There are only dirty tables left. Notify the user...
        if (this.IsDirty())
        {
          if (StatusChanged != null)
            StatusChanged(this, new EventArgs());
        }
        else
        {
          // We are here if the last table that was extracted did not have any unidentified entities
          // which we are tracking here in this dirty/not dirty mechanism
          WasNotified = false;
        }


      }
      catch (Exception e)
      {
        DebugUtil.Assert(false, "AcDx Exception:\n" + e.Message + "\n", e.StackTrace);
      }
    }


    /// <summary>
    /// Update DxTableMonitor list when the drawing table records change
    /// </summary>
    public void TableListModified()
    {
      try
      {
        // First, update the table monitor list
        ObjectIdCollection ids = new ObjectIdCollection();
        if (acdxGetAcDbTableIds(m_doc.UnmanagedObject, ids.UnmanagedObject) > 0)
        {
          bool bDxTableAdded = false;

          // See if any have been erased
          foreach (ObjectId id in m_tableMonitorMap.Keys)
          {
            // if a table id doesn't appear in the list then it has been erased
            if ( !ids.Contains(id) ) 
            {
              DxTableMonitor tm = LookupTableMonitor(id);
              // mark as deleted
              tm.IsDeleted = true;
            }
          }

          // Check for added tables
          foreach (ObjectId id in ids)
          {
            if ( DxTableWrapper.IsDxTable(id) )
            {
              DxTableMonitor tm = LookupTableMonitor(id);
              if ( tm == null )
              {
                DxTableWrapper dxt = DxTableWrapper.Create(id);
                DebugUtil.Assert(dxt != null, "AcDx: Failed to create DxTableWrapper");

                if ( (dxt != null) &&  dxt.IsNotificationEnabled )
                {
                  tm = DxTableMonitor.Create(id, this);
                  // New monitors are created without an immediate extraction, unlike those found
                  // in the constructor.
                  m_tableMonitorMap.Add(id, tm);
                  bDxTableAdded = true;
                }
              }
              else
              {
                // If it exists in our list then either it is deleted and 
                // we need to unmark it, or it was modified which we do not 
                // care about
                if (tm.IsDeleted)
                {
                  // A restored table may have missed changes while erased, so its data is
                  // extracted again.
                  tm.IsDeleted = false;
                  tm.SourceEntityModified();
                }
                else
                  tm.DxTable.ReadDxData();
              }
            }
          }

          // If we added any new DxTableWrapper objects, refresh the internal list (i.e. acdx regapp and acdb block references)
          if (bDxTableAdded)
          {
            // Only additions rebuild the watched block records; erased tables stay in the watched
            // set through their monitors.
            if (m_bTableWatcherAttached)
              AttachTableWatcher(false);
            AttachTableWatcher(true);
          }

          // Listeners are notified after every successful enumeration, even when nothing changed.
          if (StatusChanged != null)
          {
            StatusChanged(this, new EventArgs());
          }
        }
        else
        {
          DebugUtil.Assert(false, "AcDx: Failed to get list of table IDs from AcDxNotify");
        }
      }
      catch (Exception e)
      {
        DebugUtil.Assert(false, "AcDx Exception:\n" + e.Message + "\n", e.StackTrace);
      }
    }

    /// <summary>
    /// Reset the document, i.e. flush all data
    /// </summary>
    public void Reset()
    {
      // Toggle to "restore" monitoring
      Enabled = !Enabled;
      // Two toggles detach and reattach the table watcher, rebuilding the watched records from the
      // current monitors.
      Enabled = !Enabled;
    }

    #region Protected Methods

    /// <summary>
    /// Dispose all TableMonitors
    /// </summary>
    protected void Clear()
    {
      foreach (DxTableMonitor mon in m_tableMonitorMap.Values)
      {
        // Monitors are disposed before the map is cleared so none is left running without an
        // owner.
        mon.Dispose();
      }
      m_tableMonitorMap.Clear();
    } // Clear

    #endregion Protected Methods

    /// <summary>
    /// Fires the StatusChanged event to notify the DXT of events related to the table monitors.
    /// </summary>
    public void OnChanged()
    {
      if (StatusChanged != null)
        StatusChanged(this, new EventArgs());
    }

    /// <summary>
    /// Refresh all DxTableMonitors in this document to account for
    /// changes in the DxTable's AutoUpdate and/or IsDisable configurations
    /// </summary>
    public void RefreshTableMonitors()
    {
      foreach ( DxTableMonitor tm in m_tableMonitorMap.Values )
      {
        // Deleted tables and tables with notification off or inactive are skipped; a partially
        // enabled monitor still refreshes.
        if ( ( tm.Enabled || tm.PartiallyEnabled ) &&
              !tm.IsDeleted &&
              tm.DxTable.IsNotificationEnabled &&
              tm.DxTable.IsNotificationActive )
        {
          tm.SourceEntityModified();
          continue;
        }
      }
    }


    #region Native

    // Doc Monitor for Main Database

    /// <summary>
    /// Signature for the delegate to be called from the unmanaged C++ code when the watched block references change
    /// </summary>
    private delegate void BlockGraphDelegate();
    /// <summary>
    /// Signature for the delegate to be called from the unmanaged C++ code on timer interval
    /// </summary>
    private delegate void IdleNotificationDelegate();

    [DllImport("AcDxNotify.arx")]
    static extern private int acdxBlockReferenceMonitorAttach(IntPtr pDoc, IntPtr pObjIdArray, BlockGraphDelegate pFunc);

    [DllImport("AcDxNotify.arx")]
    static extern private int acdxBlockReferenceMonitorDetach(IntPtr pDoc, BlockGraphDelegate pFunc);

    [DllImport("AcDxNotify.arx")]
    static extern private int acdxGetAcDbTableIds(IntPtr pDoc, IntPtr pObjIdArray);

    [DllImport("AcDxNotify.arx")]
    static extern private int acdxGetBlockRecordIdsOfAcDbTables(IntPtr pDoc, IntPtr pObjIdArray);

    [DllImport("AcDxNotify.arx")]
    static extern private int acdxDocTimerAttach(IntPtr pDoc, IdleNotificationDelegate pFunc, int interval, bool bAttach);

    /// <summary>
    /// The delegates are kept in fields so the garbage collector does not free them while native
    /// code still holds the callbacks.
    /// </summary>
    private BlockGraphDelegate m_tableWatcherHandler = null;
    private bool m_bTableWatcherAttached = false;

    // Idle handling
    private IdleNotificationDelegate m_idleHandler = null;
    private bool m_bIdleHandlerAttached = false;
    /// <summary>
    /// Shared by every document; the timer fires every 30 seconds while extractions are pending.
    /// </summary>
    static private int m_nTimerInterval = 30000; // 30 seconds

    #endregion // Native

  } // class DxDocument
} // namespace Autodesk.AutoCAD.DataExtraction
