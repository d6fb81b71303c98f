using System;
using System.Collections;

using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.DataExtraction
{
  /// <summary>
  /// This exception class is used when acdx fails to perform a task.
  /// </summary>
  [Serializable]
  internal class DataExtractionException : ApplicationException
  {
    public DataExtractionException(string msg) : base(msg) { }
  }

  /// <summary>
  /// This class is the root object of DataExtraction
  /// It represents the application-level data kept by DataExctraction.
  /// It is a singleton. DoNotCreate by user directly, use App()
  /// 
  /// Applicaiton-level data includes:
  ///   all file-level DX data
  /// </summary>
  public class DxApplication : IEnabled, IDisposable
  {
    #region Public Methods

    /// <summary>
    /// Fires when a data object is created. This event occurs when a new document is created
    /// or an existing document is opened.
    /// </summary>
    public event DxDocumentChangedEventHandler DocChanged;

    /// <summary>
    /// Fires when a data object is being destroyed. This event occurs when a document is
    /// closing or being destroyed. This is your last chance to do anything with a DxDocument.
    /// </summary>
    public event DxDocumentChangedEventHandler DocClosing;

    /// <summary>
    /// Enable all notifications.
    /// See also 'IsEnabled'
    /// </summary>
    public bool Enabled 
    {
      get 
      {
        if (m_bEnabled == true)
          return true;
        return false;
      }
      
 
      set 
      {
        // Guards against subscribing the same handlers twice; a second += would make every
        // document event fire its handler twice.
        if (m_bEnabled == value)
          return;
        m_bEnabled = value;
        if (m_bEnabled)
        {
          Application.DocumentManager.DocumentCreated += 
            new DocumentCollectionEventHandler(DocumentCreated);
          Application.DocumentManager.DocumentToBeDestroyed += 
            new DocumentCollectionEventHandler(DocumentToBeDestroyed);
          Application.DocumentManager.DocumentActivated += 
            new DocumentCollectionEventHandler(DocumentActivated);
          Application.DocumentManager.DocumentCreationCanceled += 
            new DocumentCollectionEventHandler(DocumentCreationCanceled);
        }
        else
        {
          // Removal with a new delegate works because delegates compare equal on target and
          // method, so this unhooks the instance added above.
          Application.DocumentManager.DocumentCreated -= 
            new DocumentCollectionEventHandler(DocumentCreated);
          Application.DocumentManager.DocumentToBeDestroyed -= 
            new DocumentCollectionEventHandler(DocumentToBeDestroyed);
          Application.DocumentManager.DocumentActivated -= 
            new DocumentCollectionEventHandler(DocumentActivated);
          Application.DocumentManager.DocumentCreationCanceled -= 
            new DocumentCollectionEventHandler(DocumentCreationCanceled);
        }
      }
    }

    /// <summary>
    /// Destructor
    /// </summary>
    public void Dispose()
    {
      DebugUtil.Assert(m_docMap.Count == 0, "AcDx: DxApplication DocMap is not empty");
      if ( m_docMap.Count != 0 )
        DeleteAllDocDataObjects();
      // This turns the singleton's document hooks off; when this instance is the singleton, its
      // own handlers stop receiving events.
      m_app.Enabled = false;
    }

    /// <summary>
    /// Return reference to the application-level data object. 
    /// Data is created if none exists.
    /// </summary>
    /// <returns>the Singleton Application Object</returns>
    static public DxApplication App()
    {
      if ( m_app == null )
      {
        // The instance is stored before CreateAllDocDataObjects runs, so any nested App() call
        // during creation returns this object instead of building a second one.
        m_app = new DxApplication();
        // AcDxNotify.arx supplies the native table enumeration, watcher and timer entry points, so
        // it is loaded before any DxDocument is built.
        if ( !SystemObjects.ServiceDictionary.Contains("AcDxNotify"))
          SystemObjects.DynamicLinker.LoadModule("AcDxNotify.arx", false, false);
        m_app.CreateAllDocDataObjects();
        // Document events are hooked only after every open drawing already has its data, so a
        // DocumentActivated firing during startup finds an existing entry.
        m_app.Enabled = true;
      }
      return m_app;
    }

    /// <summary>
    /// Get active document's extraction data
    /// It always creates data if not yet one.
    /// </summary>
    /// <returns>DxDocument object corresponding to the active drawing</returns>    
    static public DxDocument CurrentDocument()
    {
      return CurrentDocument(true);
    }

    /// <summary>
    /// Get active document's extraction data
    /// </summary>
    /// <param name="bCreate">whether to create data when it's not yet created</param>
    /// <returns>DxDocument object corresponding to the active drawing</returns>    
    static public DxDocument CurrentDocument(bool bCreate)
    {
      if ( App() == null )
        return null;
      return App().GetDocData(Application.DocumentManager.MdiActiveDocument, bCreate);
    }

    /// <summary>
    /// Return a reference to extraction data associated with a file/database
    /// Create if not found.
    /// </summary>
    /// <param name="doc">The document to be associated with</param>
    /// <returns>DxDocument object corresponding to the document</returns>    
    virtual public DxDocument GetDocData(Document doc)
    {
      return GetDocData(doc, true);
    }


    /// <summary>
    /// Return or create a refernce to extraction data associated with a file/database
    /// </summary>
    /// <param name="doc">The document/drawing to retrieve docdata for</param>
    /// <param name="bCreate">Whether to create new doc data if none exists</param>
    /// <returns>DxDocument object corresponding to the document</returns>    
    virtual public DxDocument GetDocData(Document doc, bool bCreate)
    {
      if ( doc == null )
        return null;
      // Documents are keyed by reference, so each open drawing maps to exactly one DxDocument.
      if (m_docMap.Contains(doc))
        return m_docMap[doc] as DxDocument;

      // A document with no database yet gets no data; a later call with bCreate true after the
      // database exists creates it.
      if ( !bCreate || doc.Database == null )
        return null;

      DxDocument dxdoc = new DxDocument(doc);
      if (dxdoc == null)
      {
        DebugUtil.Assert(false, "AcDx: Failed to create DxDocument");
        return null;
      }
      m_docMap.Add(doc, dxdoc);
      
      // Table changes inside the drawing are forwarded out through DocChanged by
      // DocumentStatusChanged.
      dxdoc.StatusChanged += new DxNotifyEventHandler(DocumentStatusChanged);
    
      return dxdoc;
    }

    /// <summary>
    /// Delete the extraction data object of a file/database
    /// </summary>
    /// <param name="doc">The document/drawing to delete docdata for</param>
    /// <returns>true if DxDocument was deleted, false otherwise</returns>    
    virtual public bool DeleteDocData(Document doc)
    {
      if (doc == null)
        return false;
      if (!m_docMap.Contains(doc))
        return false;
      DxDocument dxdoc = m_docMap[doc] as DxDocument;
      // The entry is removed before Dispose so no lookup during disposal can return a
      // half-torn-down object.
      m_docMap.Remove(doc);
      dxdoc.Dispose();
      return true;
    }

    /// <summary>
    /// This creates extraction data object for each opened file/database
    /// It is called by Startup and also by subclasses
    /// </summary>
    virtual protected void CreateAllDocDataObjects()
    {
      foreach (Document doc in Application.DocumentManager)
      {
        GetDocData(doc);
      }
    }

    /// <summary>
    /// Clean up all DxApplication data
    /// Called by subclass
    /// </summary>
    virtual protected void DeleteAllDocDataObjects()
    {
      DxDocument dxdoc;
      // Disposing does not change the map during enumeration; the map is only cleared after the
      // loop.
      foreach (Document doc in m_docMap.Keys)
      {
        dxdoc = m_docMap[doc] as DxDocument;
        dxdoc.Dispose();
      }
      m_docMap.Clear();
    }

    /// <summary>
    /// A placeholder for future. 
    /// </summary>
    virtual protected void CheckDocDataList() 
    {
    }

    /// <summary>
    /// This event handler is called when a new document is created.
    /// It's called by the native code.
    /// </summary>
    /// <param name="sender">Event causing object</param>
    /// <param name="e">Arguments</param>
    virtual protected void DocumentCreated(object sender, DocumentCollectionEventArgs e) 
    {
      Document doc = e.Document;
      // Creates the data eagerly for a new or opened drawing so later lookups with bCreate false
      // succeed.
      DxDocument dxdoc = GetDocData( doc ); 
      DebugUtil.Assert(dxdoc != null, "AcDx: No DxDocument is associated with the active doc");

      CheckDocDataList();
    } 

    /// <summary>
    /// This event handler is called before destroying a document.
    /// </summary>
    /// <param name="sender">Event causing object</param>
    /// <param name="e">Arguments</param>
    virtual protected void DocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e) 
    {
      Document doc = e.Document;
      // bCreate is false so closing a drawing never builds data just to delete it.
      DxDocument dxdoc = GetDocData( doc, false ); 
      if ( dxdoc  != null )
      {
        if (DocClosing != null)
        {
          // Listeners get the DxDocument while it is still intact; DeleteDocData disposes it right
          // after.
          DocClosing(dxdoc, new EventArgs());
        }

        // delete database's associated extraction data
        DeleteDocData(doc);
      }
    } 

    /// <summary>
    /// This event handler is called when a document is activated.
    /// </summary>
    /// <param name="sender">Event causing object</param>
    /// <param name="e">Arguments</param>
    virtual protected void DocumentActivated(object sender, DocumentCollectionEventArgs e) 
    {
      Document doc = e.Document;
      // Activation creates data if none exists, so a drawing missed at creation is picked up here.
      DxDocument dxdoc = GetDocData(doc);

      DebugUtil.Assert(dxdoc != null, "AcDx: No DxDocument is associated with the active doc");
      if ((dxdoc != null) && (DocChanged != null))
      {
        DocChanged(dxdoc, new EventArgs() );
      }
    }

    /// <summary>
    /// Called by the native code when a drawing creation is cancelled.
    /// </summary>
    /// <param name="sender">Event causing object</param>
    /// <param name="e">Arguments</param>
    virtual protected void DocumentCreationCanceled(object sender, DocumentCollectionEventArgs e)
    {
      Document doc = e.Document;
      // Creation was abandoned, so any data made in DocumentCreated is removed; a document with no
      // entry returns false.
      DeleteDocData(doc);
    }

    /// <summary>
    /// Returns whether the document is a currently opened drawing.
    /// </summary>
    /// <param name="doc">The document</param>
    /// <returns> Whether the drawing is opened</returns>
    virtual public bool IsDocOpen(Document doc)
    {
      foreach (Document pdoc in Application.DocumentManager)
      {
        if ( doc == pdoc)
          return true;
      }
      return false;
    }

    void DocumentStatusChanged(Object sender, EventArgs e)
    {
      // Status changes are relayed under the DocChanged event, so subscribers cannot tell a table
      // change from a document activation except by the sender.
      DebugUtil.Assert(DocChanged != null);
      if (DocChanged != null)
        DocChanged(sender, e);
    }

    #endregion 

    #region data members

    bool m_bEnabled;
    Hashtable m_docMap = new Hashtable(); // That's global map from file to DxDocument
    static DxApplication m_app = null;

    #endregion data members
    
    /// <summary>
    /// Internal Constructor to prevent users from instantiating directly
    /// </summary>
    protected DxApplication() 
    {
    }
    
  } // class DxApplication
} // namespace Autodesk.AutoCAD.DataExtraction
