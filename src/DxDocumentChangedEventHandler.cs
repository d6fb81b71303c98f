/*
 * Declares a delegate type with the standard sender and EventArgs signature.
 */
using System;

namespace Autodesk.AutoCAD.DataExtraction
{
	public delegate void DxDocumentChangedEventHandler(object sender, EventArgs e);
}
