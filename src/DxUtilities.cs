using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using Autodesk.AutoCAD.DatabaseServices;
namespace Autodesk.AutoCAD.DataExtraction
{
	public interface ICeDataProvider
	{
		/// <summary>
		/// Writes the extracted data to s and returns the xref files met along the way in
		/// xRefFiles.
		/// </summary>
		void ExtractData(out Stream s, string filename, Stream stream, out ArrayList xRefFiles);
	}
	public interface ICeCacheEngine
	{
		/// <summary>
		/// Returns a stream to previously stored data.  You'll have to determine whether this data 
		/// is stale or not (call IsCacheUpToDate)
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="stream"></param>
		/// <returns></returns>
		Stream GetData(string filename, Stream stream, TypeDescription td, bool ignoreCache);
		Stream GetData(string filename, Stream stream, TypeDescription td);

		Stream GetData(string filename, Stream stream);

		/// <summary>
		/// Returns whether the specified filename/stream has cached data associated
		/// with it or not.
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="stream"></param>
		/// <returns></returns>
		bool IsCacheUpToDate(string filename, Stream stream, out List<string> staleFiles);
	}
	///
	/// Interface that any DAL needs to implement to be ready for Custom Action
	/// serialization.
	///
	public interface IDxDALSerializable
	{
		bool LoadFrom(DataSet ds);
		bool SaveTo(DataSet ds);
	}
	///
	/// Interface for data access layer object type implementation used by the 
	/// extraction engine/package to load/save the data to/from a DxExtractionSettings
	/// format.
	///
	public interface IDxDataAccessLayer
	{
		IDxExtractionSettings LoadData(object o);
		void SaveData(IDxExtractionSettings es, object o);
	}
	public interface IDxDataManager
	{
        /// <summary>
        /// Loads settings either from a file or from a drawing object.
        /// </summary>
        IDxExtractionSettings LoadData(string filename);
        IDxExtractionSettings LoadData(ObjectId id);
	}
}
