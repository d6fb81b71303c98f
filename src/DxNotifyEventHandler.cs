/*
 * Declares another delegate type that takes a sender object and plain EventArgs.
 */
using System;

namespace Autodesk.AutoCAD.DataExtraction
{
	public delegate void DxNotifyEventHandler(object sender, EventArgs e);
}
