using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// A transaction that only reads: objects are opened for read, and Dispose ends it without
	/// committing.
	/// </summary>
	public class ReadOnlyTransaction : IDisposable
	{
		private Transaction m_trans;

		public ReadOnlyTransaction(Database db)
		{
			m_trans = db.TransactionManager.StartTransaction();
		}

		public Transaction Transaction
		{
			get { return m_trans; }
		}

		public DBObject GetObject(ObjectId id)
		{
			return m_trans.GetObject(id, OpenMode.ForRead);
		}

		public DBObject GetObject(ObjectId id, bool openErased)
		{
			return m_trans.GetObject(id, OpenMode.ForRead, openErased);
		}

		public void Dispose()
		{
			m_trans.Dispose();
		}
	}
}
