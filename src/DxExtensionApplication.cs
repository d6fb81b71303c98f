using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(Autodesk.AutoCAD.DataExtraction.DxExtensionApplication))]

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// The class the host creates when it loads the data extraction module.
	/// </summary>
	public class DxExtensionApplication : IExtensionApplication
	{
		/// <summary>
		/// Registers the extraction properties with the host's type manager and starts the
		/// application object, which watches the open drawings.
		/// </summary>
		public void Initialize()
		{
			BlockAttributePropertyProvider.Init();
			DynamicBlockPropertyProvider.Init();
			MLeaderBlockAttributePropertyProvider.Init();
			EntityHyperlinkPropertyDescriptor.Init();
			ObjectTypeNamePropertyDescriptor.Init();
			ObjectTypeGlobalNamePropertyDescriptor.Init();
			DxApplication.App();
		}

		public void Terminate()
		{
			DxApplication.App().Dispose();
		}
	}
}
