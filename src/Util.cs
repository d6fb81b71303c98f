/*
 * Static helpers for data extraction: string matching and tokenizing, handle and ObjectId
 * resolution across host drawings and xrefs, lookup of open documents for a Database, block name
 * resolution, and rewriting of relocated DXE settings files. Handle strings go through
 * StringToObjectId, which splits 'xref|entity' forms, resolves each part with StringToHandle and
 * HandleToObjectId, and recurses into the xref database. Unknown handles, missing xref blocks and
 * missing table keys yield ObjectId.Null or false, while other AutoCAD errors are rethrown. No
 * state is kept between calls.
 */
using System ;
using System.IO ;
using System.Collections ;
using Autodesk.AutoCAD.DatabaseServices ;
using Autodesk.AutoCAD.Internal ;
using Autodesk.AutoCAD.ApplicationServices ;
using Autodesk.AutoCAD.Runtime ;
using System.Xml;
using Exception=System.Exception;
using System.Collections.Generic;
namespace Autodesk.AutoCAD.DataExtraction
{
	public class Util
	{
		#region General Utilities

		/// <summary>
		/// Case-insensitive membership test. foreach casts every element to string, so a non-string
		/// element throws InvalidCastException, and an empty list returns false.
		/// </summary>
		public static bool ExistsInStringArray ( ArrayList array, string sText )
		{
			foreach ( string s in array )
				if ( string.Compare ( s, sText, true ) == 0 )
					return true ;
			return false ;
		}

		/// <summary>
		/// Splits on any character in DelimiterSet, collapsing runs of delimiters, skipping leading
		/// ones, trimming each token and dropping tokens left empty. For example, "  a,,b c " with
		/// delimiters ", " yields a, b and c, and empty or all-delimiter input yields an empty
		/// list.
		/// </summary>
		public static ArrayList ConvertStringToTokens ( string InputString, string DelimiterSet )
		{

			int TokenLength ;
			string Token = "" ;

			bool IgnorePoundComment      = false ;
			bool IgnoreSemicolonComment  = false ;

			ArrayList List = new ArrayList ();

			TokenLength = InputString.Length ;
			bool foundFirstTokenChar = false ;
			bool startedToken = false;
			for ( int InputStringIndex = 0 ; InputStringIndex < TokenLength ; InputStringIndex ++ )
			{
				// Runs once, advancing past leading delimiters; if the input holds nothing else,
				// the loop ends with no tokens.
				if(!foundFirstTokenChar)
				{
					foundFirstTokenChar = true;
					for ( ; InputStringIndex<TokenLength ; InputStringIndex ++ )
					{
						if(DelimiterSet.IndexOf(InputString[InputStringIndex]) < 0)
							break;
					}
					if(InputStringIndex >= TokenLength)
						break;
				}
				if ( ( IgnorePoundComment ) || ( IgnoreSemicolonComment) )
					Token = Token + InputString [ InputStringIndex ] ;
				else if ( DelimiterSet.IndexOf ( InputString [ InputStringIndex ] ) >= 0 )
				{
					// Emit the pending token only if characters were collected since the last
					// delimiter.
					if(startedToken)
					{
						Token = Token.Trim();
						if ( Token.Length > 0 )
						{
							List.Add ( Token ) ;
							Token = "" ;
						}
						startedToken = false;
					}
					// Step past this delimiter and skip the rest of its run; stepping back one on
					// the first non-delimiter lets the outer loop's increment land on it.
					InputStringIndex ++ ;
					for ( ; InputStringIndex< TokenLength ; InputStringIndex ++ )
					{
						if ( DelimiterSet.IndexOf ( InputString [ InputStringIndex ] ) < 0)
						{                            
							InputStringIndex-- ;
							break;
						}
					}
					if ( InputStringIndex < TokenLength )    
						continue;
					else 
						break;
				}
				else
					Token = Token + InputString [ InputStringIndex ] ;
				startedToken = true;
			}

			// Flushes the final token when the input does not end with a delimiter.
			if ( Token.Length > 0 || IgnorePoundComment || IgnoreSemicolonComment || startedToken)
			{
				Token = Token.Trim();
				if ( Token.Length > 0 )
				{
					List.Add ( Token ) ;
					Token = "" ;
				}
			}

			return ( List );
		}
		#endregion

		#region AutoCAD helpers

		public static bool IsValidObjectId(ObjectId id)
		{
			return IsValidObjectId(id, false);
		}

		/// <summary>
		/// With bErasedOk true, erased and effectively erased ids also count as valid; null or
		/// invalid ids never do.
		/// </summary>
		public static bool IsValidObjectId(ObjectId id, bool bErasedOk)
		{
			return (!id.IsNull
				&& id.IsValid 
				&& (bErasedOk || !id.IsErased)
				&& (bErasedOk || !id.IsEffectivelyErased));
		}
		/// <summary>
		/// Convert a string to Handle
		/// </summary>
		public static Handle StringToHandle(string strHandle)
		{
			// Parses hexadecimal text, e.g. "1A" gives handle 26; non-hex text throws
			// FormatException.
			long id = Convert.ToInt64(strHandle, 16);
			return new Handle(id);
		}
		/// <summary>
		/// Convert a string to ObjectId.
		/// </summary>
		public static ObjectId StringToObjectId(Database db, string hand)
		{
			// The part before the first bar is resolved in db, and the rest is resolved
			// recursively in that block's xref database, so longer chains such as "a|b|c" also
			// resolve. Any missing step returns ObjectId.Null.
			string HandleString = hand;
			int index = HandleString.IndexOf("|");
			if (index >= 0)
			{
				// 'XREFBLOCKHANDLE|XREFENTITYHANDLE'.
				string XRefBlockHandle = HandleString.Substring(0, index);
				HandleString = HandleString.Substring(index + 1);
				ObjectId XRefBlockId = StringToObjectId(db, XRefBlockHandle);
				if (XRefBlockId.IsNull)
					return ObjectId.Null;

				Database xrefDb = null;
				using (ReadOnlyTransaction trans = new ReadOnlyTransaction(db))
				{
					BlockTableRecord block = trans.GetObject(XRefBlockId) as BlockTableRecord;
					if (block == null)
						return ObjectId.Null;

					if (!block.IsFromExternalReference)
						return ObjectId.Null;

					xrefDb = block.GetXrefDatabase(false);
					if (xrefDb == null)
						return ObjectId.Null;
				}
				// Convert the string in the xref drawing.
				return StringToObjectId(xrefDb, HandleString);
			}

			// Regular string oid handle.
			Handle handle = StringToHandle(HandleString);
			return HandleToObjectId(db, handle);
		}
		/// <summary>
		/// Convert Handle to ObjectId.  Return ObjectId.Null if the handle is unknown.
		/// </summary>
		public static ObjectId HandleToObjectId(Database db, Handle h)
		{
			// Only UnknownHandle becomes ObjectId.Null; any other AutoCAD error propagates to the
			// caller.
			ObjectId id = ObjectId.Null;
			try
			{
				id = db.GetObjectId(false, h, 0);
			}
			catch (Autodesk.AutoCAD.Runtime.Exception e)
			{
				if (e.ErrorStatus != ErrorStatus.UnknownHandle)
					throw e;
			} 
			return id;
		}

		/// <summary>
		/// Scans the host block table for the xref block whose loaded database is the same object
		/// as the one owning blockRefId, returning ObjectId.Null when no xref matches.
		/// </summary>
		public static ObjectId GetOwnerXrefBtrId(ObjectId blockRefId, Database hostDb)
		{
			BlockTable bt = null;
			BlockTableRecord btr = null;
			using (ReadOnlyTransaction trans = new ReadOnlyTransaction(hostDb))
			{
				DebugUtil.Assert(hostDb != blockRefId.Database);

				bt = trans.GetObject(hostDb.BlockTableId) as BlockTable;
				foreach(ObjectId idBtr in bt)
				{
					btr = trans.GetObject(idBtr) as BlockTableRecord;
					if (btr.IsFromExternalReference && btr.GetXrefDatabase(false) == blockRefId.Database)
						return idBtr;
				}
			}

			return ObjectId.Null;
		}

		/// <summary>
		/// True only for a live, non-erased id equal to its own database's model space id.
		/// </summary>
		public static bool IsModelSpaceId(ObjectId btrId)
		{
			return (IsValidObjectId(btrId) && btrId == Util.ModelSpaceId(btrId.Database));
		}

		public static ObjectId ModelSpaceId(Database db)
		{
			DebugUtil.Assert(db != null);
			// Builds without assertions reach this check, so a null db yields ObjectId.Null.
			if (db != null)
				return SymbolUtilityServices.GetBlockModelSpaceId(db);
			return ObjectId.Null;
		}

		public static string GetDatabaseFilename ( Database db )
		{
			// Prefers the name of an open document backed by the same file, falling back to the
			// database's own filename.
			string filename = null ;

			// First find opened Document and return its name.
			foreach ( Document doc in Application.DocumentManager )
			{
				if ( Utils.AreFilesSame ( doc.Database.Filename, db.Filename ) )
				{
					filename = doc.Name ;
					break ;
				}
			}

			// If we can't find a document corresponding to this Database, we return the
			// Database's filename instead.
			if ( filename == null )
			{
				filename = db.Filename ;

				// If this is an XRef slide we'll extract out the actual drawing name
				// from its name.  We don't want to display it as ".sv$" files.
				if ( filename.EndsWith ( ".sv$" ) )
					filename = db.OriginalFileName ;
			}
			return filename ;
		}

		public static Document GetDatabaseDoc ( Database db )
		{
			// Returns the first open document whose database file matches db's, or null when none
			// does.
			foreach ( Document doc in Application.DocumentManager )
			{
				if ( Utils.AreFilesSame ( doc.Database.Filename, db.Filename ) )
					return doc ;
			}
			return null ;
		}

		public static Handle GetDynamicBlockHandleFromAnonymousBlock(Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr)
		{
			// Only anonymous block records carry the link; named records return the null handle.
			if (!btr.IsAnonymous)
			{
				return ObjectId.Null.Handle;
			}
			// Returns the first extended-data handle stored under this application name, parsed as
			// hex; without that xdata or a handle entry, the null handle is returned.
			ResultBuffer rb = btr.GetXDataForApplication("AcDbBlockRepBTag");
			if(rb == null)
			{
				return ObjectId.Null.Handle;
			}
			ResultBufferEnumerator rbi = rb.GetEnumerator();
			while(rbi.MoveNext())
			{
				TypedValue tv = rbi.Current;
				if(tv.TypeCode == (int)DxfCode.ExtendedDataHandle)
				{
					string s = tv.Value as string;
					return Util.StringToHandle(s);
				}
			}
			return ObjectId.Null.Handle;
		}
		/// <summary>
		/// Returns a hashtable containing all open drawings indexed by name.
		/// </summary>
		/// <returns></returns>
		public static Hashtable GetOpenDrawings()
		{
			// Documents whose database has no filename are skipped. Keys are lower-cased document
			// names, so names differing only in case collapse and the later document wins.
			Hashtable h = new Hashtable();
			foreach(Document doc in Application.DocumentManager)
			{
				if (doc.Database == null || doc.Database.Filename == null ||doc.Database.Filename.Length == 0)
					continue;
				string name = doc.Name.ToLower();
				h[name] = doc.Database;
			}
			return h;
		}

		public static bool TryGetAt(out ObjectId id, SymbolTable tbl, string name)
		{
			// Only KeyNotFound becomes false with id left null; other errors propagate.
			id = ObjectId.Null;
			try
			{
				id = tbl[name];
				return true;
			}
			catch ( Autodesk.AutoCAD.Runtime.Exception ex )
			{	 
				if ( ex.ErrorStatus != ErrorStatus.KeyNotFound )
					throw ex ;
			}
			return false;
		}

		public static string GetHumanReadableBlockName ( BlockReference blockref )
		{
			// Opens a ReadOnlyTransaction on the reference's own database for the lookup and
			// disposes it on return.
			using ( ReadOnlyTransaction trans = new ReadOnlyTransaction ( blockref.Database ) )
			{
				return GetHumanReadableBlockName ( blockref, trans.Transaction ) ;                
			}
		}

		public static string GetHumanReadableBlockName ( BlockReference blockref, Transaction trans )
		{
			// Dynamic block references resolve through their dynamic definition record, so the
			// name is that of the defining block rather than of the record the reference points at
			// directly.
			ObjectId blockrefId = blockref.IsDynamicBlock 
				? blockref.DynamicBlockTableRecord : blockref.BlockTableRecord ;
			

			BlockTableRecord blockRecord = trans.GetObject ( blockrefId, OpenMode.ForRead ) 
				as BlockTableRecord ;
			return blockRecord.Name ;                
		}


		#endregion   //  "AutoCAD helpers"

		#region Xml string manipulation - static methods

		/// <summary>
		/// Returns whether this filename is a DXE or not.
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static bool IsDxeFile(string filename)
		{
			// The extension comparison ignores case.
			if (string.Compare(Path.GetExtension(filename), DxExtractionSettings.Extension(), true) == 0)
				return true;
			return false;
		}

		static public void AdjustDxFileReference( string folder, Dictionary<string,string> namepairs  )
		{
			// namepairs maps each original file path to the subfolder under folder where its copy
			// now lives; e.g. folder "out" with "p\a.dxe" mapped to "s1" opens "out\s1\a.dxe".
			// Every drawing path the DXE references must also be a key, or the lookup throws
			// KeyNotFoundException.
			foreach ( string from in namepairs.Keys )
			{
				if ( IsDxeFile ( from ) )
				{
					string to = Path.Combine ( Path.Combine ( folder, namepairs [ from ] ), Path.GetFileName ( from ) ) ;
					DxExtractionSettings settings = null ;
					try
					{
                        settings = DxExtractionSettings.FromFile(to) as DxExtractionSettings;
					}
					catch ( System.Exception )
					{
						// A copy that cannot be loaded is skipped, and the remaining pairs are
						// still processed.
						continue ;
					}
					if (settings != null)
					{
						foreach ( IDxFileReference file in settings.DrawingDataExtractor.Settings.DrawingList.Files )
						{
							string oldRef = file.ToString () ;
							// Each drawing reference moves to its own mapped subfolder, e.g.
							// "p\b.dwg" mapped to "s2" becomes "out\s2\b.dwg", set relative to the
							// DXE copy's directory.
							string newFolder = namepairs [ oldRef ] ;
							string newRef = Path.Combine ( Path.Combine ( folder, newFolder ), Path.GetFileName ( oldRef ) ) ;
							file.Set ( Path.GetDirectoryName ( to ), newRef ) ;
						}
						foreach ( IDxFolder folders in settings.DrawingDataExtractor.Settings.DrawingList.Folders )
						{
							// A folder entry takes the subfolder of the first key whose directory
							// matches it, ignoring case; unmatched folder entries keep their old
							// value.
							foreach (string oldRef in namepairs.Keys)
							{
								// Could be a problem if two different dwg files would use the same
								// subfolder...
								if (string.Compare ( Path.GetDirectoryName ( oldRef ), folders.Folder.ToString (), true ) == 0)
								{
									string newFolder = namepairs [ oldRef ] ;
									string newRef = Path.Combine ( folder, newFolder ) ;
									folders.Folder.Set ( Path.GetDirectoryName ( to ), newRef ) ;
									break ;
								}
							}
						}
						// Writes the changes back to the file named by the settings' Filename.
						settings.Save ( settings.Filename ) ;
					}
				}

			}
		}
		#endregion  //  "Xml string manipulation - static methods"

        public static bool IsStringValid(string s)
        {
            // Whitespace-only strings count as valid; only null and empty fail.
            return ((s != null) && (s.Length > 0));
        }

	}
}
